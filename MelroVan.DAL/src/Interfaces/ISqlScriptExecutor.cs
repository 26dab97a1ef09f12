using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace MelroVan.Interfaces
{
    /// <summary>
    /// Runs report SQL against one kind of data source. One instance holds one open reader between
    /// PrepareScript and GetData, so executors are created per use.
    /// </summary>
    public interface ISqlScriptExecutor
    {
        string Provider { get; }

        ISqlScriptPreparer ScriptPreparer { get; }

        int OrdinalIndexShift { get; set; }

        DbParameter CreateParameter();

        void TestConnection(string connectionString);

        Dictionary<string, string> ParseConnectionString(string value);

        string BuidConnecionString(Dictionary<string, string> parsedValues);

        IOrderedDictionary<string, object> PrepareScript(string connectionString, string sqlScript, ILookup<string, DbParameter> parameters, string sqlComment);

        IEnumerable<object[]> GetData();

        int UpdateColumnValue(string connectionString, string tableName, string columnName, string pkColumnName, string pkValue, string newValue, IDictionary<string, string> fieldTypes);

        int DeleteRow(string connectionString, string tableName, string pkColumnName, string pkValue);

        int InsertRow(string connectionString, string tableName, IEnumerable<string> columnNames, IEnumerable<string> columnValues, IDictionary<string, string> fieldTypes);

        int UpdateRow(string connectionString, string tableName, string pkColumnName, string pkValue, IDictionary<string, string> columnUpdateValues, IDictionary<string, string> fieldTypes);
    }

    /// <summary>
    /// Gives the executor of a data source's provider ("MsSql", "MySql", "ODBC", "Oracle",
    /// "PostgreSQL", "Sqlite").
    /// </summary>
    public interface ISqlScriptExecutorFactory
    {
        ISqlScriptExecutor GetSqlScriptExecutor(string provider);
    }
}
