/*
 * Declares the text builders an executor uses to turn report SQL and row edits into
 * provider-specific statements; it only builds strings, and running them is the executor's part.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace MelroVan.Interfaces
{
    /// <summary>
    /// Builds the provider-specific SQL text that an <see cref="ISqlScriptExecutor"/> runs.
    /// </summary>
    public interface ISqlScriptPreparer
    {
        string Provider { get; }

        string InsertParameterValues(string sqlScript, ILookup<string, DbParameter> parameters, string sqlComment);

        /// <summary>
        /// Takes one field type, while ISqlScriptExecutor.UpdateColumnValue takes a dictionary of
        /// field types.
        /// </summary>
        string GetColumnValueUpdateScript(string tableName, string columnName, string pkColumnName, string pkValue, string newValue, string fieldType);

        string GetRowDeleteScript(string tableName, string pkColumnName, string pkValue);

        string GetRowInsertScript(string tableName, IEnumerable<string> columnNames, IEnumerable<string> columnValues, IDictionary<string, string> fieldTypes);

        string GetRowUpdateScript(string tableName, string pkColumnName, string pkColumnValue, IDictionary<string, string> updateColumnsData, IDictionary<string, string> fieldTypes);

        string WrapSql(string sql);
    }
}
