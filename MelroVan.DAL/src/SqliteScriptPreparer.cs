/*
 * Formats SQLite values: null or empty becomes NULL, and other values are single-quoted with their
 * quotes doubled.
 */
namespace MelroVan.DAL
{
    public class SqliteScriptPreparer : SqlScriptPreparer
    {
        public override string Provider { get => "Sqlite"; }

        protected override string SqlValue(string value, string columnType = null)
        {
            if (string.IsNullOrEmpty(value)) { return "NULL"; }
            return "'" + value.Replace("'", "''") + "'";
        }
    }
}
