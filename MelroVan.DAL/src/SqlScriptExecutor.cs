/*
 * Base class for running SQL scripts through an ADO.NET provider, with the factory, script
 * preparer and connection-string format supplied by subclasses. PrepareScript executes the
 * prepared script and keeps the open data reader in an instance field. It returns one metadata
 * object per result column. GetData must be called afterwards to stream the rows from that reader,
 * and closing the reader also closes its connection. The row update, insert and delete methods
 * each open their own connection, execute one non-query statement built by the preparer, and close
 * the connection in a finally block.
 */
using MelroVan.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;

namespace MelroVan.DAL
{
    public abstract class SqlScriptExecutor : ISqlScriptExecutor
    {
        /// <summary>
        /// Created on first use by EnsureFactory; every method that needs a connection or parameter
        /// calls EnsureFactory first.
        /// </summary>
        protected DbProviderFactory Factory = null;
        /// <summary>
        /// Applied to every command in CreateCommand; ADO.NET counts CommandTimeout in seconds, so
        /// this is five minutes.
        /// </summary>
        protected int CommandTimeout = 300;

        public abstract string Provider { get; }
        public abstract ISqlScriptPreparer ScriptPreparer { get; }
        /// <summary>
        /// Added to each column's zero-based position in PrepareScript; subclasses set 1 to count
        /// from 1.
        /// </summary>
        public int OrdinalIndexShift { get; set; } = 0;

        protected abstract DbProviderFactory GetFactory();

        /// <summary>
        /// Returns an unattached parameter from the provider factory, for callers to fill in and
        /// pass to PrepareScript.
        /// </summary>
        public DbParameter CreateParameter()
        {
            this.EnsureFactory();
            return this.Factory.CreateParameter();
        }

        private void EnsureFactory()
        {
            if (this.Factory == null)
            {
                this.Factory = this.GetFactory();
            }
        }

        /// <summary>
        /// Opens and closes a connection only to confirm it can be opened; any failure surfaces as
        /// the provider's exception.
        /// </summary>
        public virtual void TestConnection(string connectionString)
        {
            this.EnsureFactory();
            DbConnection connection = this.Factory.CreateConnection();
            connection.ConnectionString = connectionString;
            connection.Open();
            connection.Close();
        }

        /// <summary>
        /// The parameters to add to the command for the prepared SQL, which an override may rewrite.
        /// </summary>
        protected virtual DbParameter[] BindParameters(ref string sql, ILookup<string, DbParameter> parameters)
            => parameters.SelectMany(x => parameters[x.Key]).ToArray();

        public abstract Dictionary<string, string> ParseConnectionString(string value);

        public abstract string BuidConnecionString(Dictionary<string, string> parsedValues);

        /// <summary>
        /// Shared between PrepareScript, which sets it, and GetData, which reads and closes it; a
        /// second PrepareScript replaces the reader from the first.
        /// </summary>
        IDataReader reader;

        /// <summary>
        /// Builds the final SQL by inserting parameter values, wrapping the result and binding
        /// parameters, in that order. It then executes the SQL and maps the reader's schema table
        /// to an ordered dictionary of column name to metadata object.
        /// </summary>
        public IOrderedDictionary<string, object> PrepareScript(string connectionString, string sqlScript,
            ILookup<string, DbParameter> parameters,
            string sqlComment)
        {
            if (string.IsNullOrEmpty(connectionString)) { throw new ArgumentNullException(connectionString); }
            if (string.IsNullOrEmpty(sqlScript)) { throw new ArgumentNullException(sqlScript); }
            this.EnsureFactory();
            DbConnection connection = this.Factory.CreateConnection();
            // insert parameter values
            string sqlToExecute = this.ScriptPreparer.InsertParameterValues(sqlScript, parameters, sqlComment);
            // add prepare wrap
            sqlToExecute = this.ScriptPreparer.WrapSql(sqlToExecute);
            // Runs after wrapping, so an override sees and may rewrite the exact SQL that will be
            // sent.
            var bound = this.BindParameters(ref sqlToExecute, parameters);
            // COMMAND 1: prepare
            DbCommand command1 = this.CreateCommand(connection, connectionString, sqlToExecute, bound);
            // The connection is not closed here; CloseConnection ties it to the reader, which
            // GetData closes.
            reader = command1.ExecuteReader(CommandBehavior.CloseConnection);
            // get result schema
            var dataTable = reader.GetSchemaTable();
            OrderedDictionary<string, object> result = new OrderedDictionary<string, object>();
            foreach (DataRow item in dataTable.Rows.Cast<DataRow>())
            {
                // A blank column name or the literal NULL falls back to Column plus the schema
                // ordinal, for example Column0.
                string columnName = !string.IsNullOrWhiteSpace(item["ColumnName"].ToString()) && item["ColumnName"].ToString() != "NULL" ?
                    item["ColumnName"].ToString() : $"Column{item["ColumnOrdinal"]}";
                dynamic column = new ExpandoObject();
                column.ResultType = item["DataType"];
                // Ordinal is the column's zero-based position plus the provider shift (MySql.Data
                // counts ColumnOrdinal from 1, the other providers from 0).
                column.Ordinal = dataTable.Rows.IndexOf(item) + this.OrdinalIndexShift;
                if (dataTable.Columns.Contains("BaseCatalogName"))
                {
                    // TrimStart drops the leading dots left by empty parts: empty catalog, schema
                    // public and table users give public.users; all parts empty give an empty
                    // string.
                    column.BaseTableName = $"{item["BaseCatalogName"]}.{item["BaseSchemaName"]}.{item["BaseTableName"]}".TrimStart('.');
                }
                else
                {
                    column.BaseTableName = $"{item["BaseSchemaName"]}.{item["BaseTableName"]}".TrimStart('.');
                }
                // A blank BaseColumnName is stored as an empty string; otherwise the schema value
                // is kept as an object.
                column.BaseColumnName = !string.IsNullOrWhiteSpace(item["BaseColumnName"].ToString()) ? item["BaseColumnName"] : string.Empty;
                // check duplicate keys
                int keyIndex = 1;
                // Suffixes stack on the current name: if Id and Id_1 are both taken, Id becomes
                // Id_1 and then Id_1_2.
                do
                {
                    if (result.ContainsKey(columnName))
                    {
                        columnName = $"{columnName}_{keyIndex}";
                        keyIndex += 1;
                    }
                }
                while (result.ContainsKey(columnName));
                result.Add(columnName, column);
            }
            return result;
        }

        /// <summary>
        /// As an iterator, this method runs nothing until enumeration starts, so a missing
        /// PrepareScript call throws on the first MoveNext.
        /// </summary>
        public IEnumerable<object[]> GetData()
        {
            if (this.reader == null)
            {
                throw new InvalidOperationException("Call to PrepareScript is required before trying to get data");
            }
            // The using block disposes the reader even if the caller stops enumerating early, and
            // that also closes the connection opened by PrepareScript.
            using (this.reader)
            {
                while (this.reader.Read())
                {
                    // A new array is allocated per row, so callers may keep rows after the next
                    // one is read.
                    object[] data = new object[this.reader.FieldCount];
                    this.reader.GetValues(data);
                    yield return data;
                }
                this.reader.Close();
            }
        }

        /// <summary>
        /// The field type is looked up under the key table:column, and Single throws unless exactly
        /// one entry has that key.
        /// </summary>
        public int UpdateColumnValue(string connectionString, string tableName, string columnName, string pkColumnName,
            string pkValue, string newValue, IDictionary<string, string> fieldTypes)
        {
            this.EnsureFactory();
            DbConnection connection = this.Factory.CreateConnection();
            string sql = this.ScriptPreparer.GetColumnValueUpdateScript(tableName, columnName, pkColumnName, pkValue,
                newValue, fieldTypes.Single(x => x.Key == tableName + ":" + columnName).Value);
            DbCommand command = this.CreateCommand(connection, connectionString, sql);
            try
            {
                return command.ExecuteNonQuery();
            }
            catch (Exception x)
            {
                // The message is rethrown without the original exception, after removing that
                // phrase.
                throw new ApplicationException(x.Message.Replace("SQL logic error or missing database", ""));
            }
            finally
            {
                if (connection != null) { connection.Close(); }
            }
        }

        /// <summary>
        /// Same open, execute and close flow as UpdateColumnValue, using the preparer's delete
        /// script.
        /// </summary>
        public int DeleteRow(string connectionString, string tableName, string pkColumnName, string pkValue)
        {
            this.EnsureFactory();
            DbConnection connection = this.Factory.CreateConnection();
            string sql = this.ScriptPreparer.GetRowDeleteScript(tableName, pkColumnName, pkValue);
            DbCommand command = this.CreateCommand(connection, connectionString, sql);
            try
            {
                return command.ExecuteNonQuery();
            }
            catch (Exception x)
            {
                throw new ApplicationException(x.Message.Replace("SQL logic error or missing database", ""));
            }
            finally
            {
                if (connection != null) { connection.Close(); }
            }
        }

        /// <summary>
        /// The fieldTypes dictionary is passed whole to the preparer to format each value.
        /// </summary>
        public int InsertRow(string connectionString, string tableName, IEnumerable<string> columnNames,
            IEnumerable<string> columnValues, IDictionary<string, string> fieldTypes)
        {
            this.EnsureFactory();
            DbConnection connection = this.Factory.CreateConnection();
            string sql = this.ScriptPreparer.GetRowInsertScript(tableName, columnNames, columnValues, fieldTypes);
            DbCommand command = this.CreateCommand(connection, connectionString, sql);
            try
            {
                return command.ExecuteNonQuery();
            }
            catch (Exception x)
            {
                throw new ApplicationException(x.Message.Replace("SQL logic error or missing database", ""));
            }
            finally
            {
                if (connection != null) { connection.Close(); }
            }
        }
        /// <summary>
        /// Returns the affected row count that the provider reports for the preparer's update
        /// script.
        /// </summary>
        public int UpdateRow(string connectionString, string tableName, string pkColumnName, string pkColumnValue,
            IDictionary<string, string> columnUpdateValues, IDictionary<string, string> fieldTypes)
        {
            this.EnsureFactory();
            DbConnection connection = this.Factory.CreateConnection();
            string sql = this.ScriptPreparer.GetRowUpdateScript(tableName, pkColumnName, pkColumnValue, columnUpdateValues, fieldTypes);
            DbCommand command = this.CreateCommand(connection, connectionString, sql);
            try
            {
                return command.ExecuteNonQuery();
            }
            catch (Exception x)
            {
                throw new ApplicationException(x.Message.Replace("SQL logic error or missing database", ""));
            }
            finally
            {
                if (connection != null) { connection.Close(); }
            }
        }

        /// <summary>
        /// Opens the connection before preparing the command, so the caller owns closing it, either
        /// directly or through the reader.
        /// </summary>
        private DbCommand CreateCommand(DbConnection connection, string connectionString, string sqlScript,
            params DbParameter[] parameters)
        {
            connection.ConnectionString = connectionString;
            connection.Open();
            DbCommand command = connection.CreateCommand();
            command.CommandType = CommandType.Text;
            command.CommandText = sqlScript;
            command.CommandTimeout = this.CommandTimeout;
            AddParameters(command, parameters);
            command.Prepare();
            return command;
        }

        private static void AddParameters(DbCommand command, DbParameter[] parameters)
        {
            // Null or empty arrays add nothing, which covers calls that pass no parameters.
            if (parameters == null || parameters.Length == 0)
            {
                return;
            }
            foreach (DbParameter item in parameters)//adding parameters one by one
            {
                command.Parameters.Add(item);//the list is added to the commands here
            }
        }

    }
}
