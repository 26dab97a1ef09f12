/*
 * Turns field names and values into PostgreSQL literals: double-quoted identifiers, single-quoted
 * strings, true/false checkboxes and bare integer primary keys.
 */
namespace MelroVan.DAL
{
    public class PostgreSqlScriptPreparer : SqlScriptPreparer
    {
        public override string Provider { get => "PostgreSQL"; }

        /// <summary>
        /// A name that is already quoted, with only doubled quotes inside, is returned as is:
        /// "a""b" stays the same. Anything else is wrapped and its quotes are doubled: a"b becomes
        /// "a""b".
        /// </summary>
        protected override string QuoteName(string fieldName)
        {
            if (fieldName.Length >= 2 && fieldName.StartsWith("\"") && fieldName.EndsWith("\"") &&
                !fieldName.Substring(1, fieldName.Length - 2).Replace("\"\"", string.Empty).Contains("\""))
            {
                return fieldName;
            }
            return "\"" + fieldName.Replace("\"", "\"\"") + "\"";
        }

        protected override string SqlValue(string value, bool isPrimaryKey)
        {
            // Integer primary keys go out unquoted, for example 42. Anything else, such as abc, is
            // quoted as a plain value.
            if (isPrimaryKey && long.TryParse(value, out _)) { return value; }
            return SqlValue(value);
        }

        protected override string SqlValue(string value, string fieldType = null)
        {
            // For checkboxes, 1, true or yes (any case) gives true; every other value, null
            // included, gives false.
            if (fieldType?.ToLower() == "checkbox")
            {
                return value == "1" ||
                    value?.ToLower() == "true" ||
                    value?.ToLower() == "yes" ? "true" : "false";
            }
            if (string.IsNullOrEmpty(value)) { return "NULL"; }
            // Single quotes are doubled, so O'Brien becomes 'O''Brien'.
            return "'" + value.Replace("'", "''") + "'";
        }
    }
}
