/*
 * Formats values and names for MySQL scripts on top of SqlScriptPreparer.
 */
using System;

namespace MelroVan.DAL
{
    public class MySqlScriptPreparer : SqlScriptPreparer
    {
        public override string Provider => "MySql";

        protected override string SqlValue(string value, string fieldType = null)
        {
            // Null and empty strings both become NULL, never ''; otherwise backslashes and single
            // quotes are doubled inside quotes, so O'Brien\x becomes 'O''Brien\\x'.
            if (String.IsNullOrEmpty(value))
            {
                return "NULL";
            }
            else
            {
                return "'" + value.Replace("\\", "\\\\").Replace("'", "''") + "'";
            }
        }

        protected override string QuoteName(string fieldName)
        {
            // A name already in backticks is kept, so id and `id` both yield `id`.
            if (fieldName.StartsWith("`") && fieldName.EndsWith("`"))
            {
                return fieldName;
            }
            else
            {
                return "`" + fieldName + "`";
            }
        }
    }
}
