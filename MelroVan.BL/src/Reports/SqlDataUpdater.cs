/*
 * Applies row changes to a report's database: a single-column update, a multi-column row update,
 * an insert or a delete. Each call picks a script executor for the connection's Provider,
 * unprotects the stored connection string, and forwards the table, key and values as given. It
 * returns the executor's integer result.
 */
using System.Collections.Generic;
using MelroVan.DAL.Models;
using MelroVan.DAL.Services;
using MelroVan.Interfaces;

namespace MelroVan.BL.Reports
{
	public class SqlDataUpdater : ISqlDataUpdater
	{
		/// <summary>
		/// Supplies the executor that matches each connection's database provider.
		/// </summary>
		private readonly ISqlScriptExecutorFactory _executorFactory;
		/// <summary>
		/// Turns the stored connection string into a usable one on every call; nothing is cached
		/// between calls.
		/// </summary>
		private readonly IProtectorService _connectionStringService;

		public SqlDataUpdater(ISqlScriptExecutorFactory executorFactory, IProtectorService connectionStringService)
		{
			_executorFactory = executorFactory;
			_connectionStringService = connectionStringService;
		}

		/// <summary>
		/// pkColumnName and pkValue locate the row, and fieldTypes is passed through for the
		/// executor's own use.
		/// </summary>
		public int UpdateColumnValue(ConnectionString connection, string tableName, string columnName, string pkColumnName,
		                             string pkValue,
		                             string newValue, IDictionary<string, string> fieldTypes)
		{
			return
				_executorFactory.GetSqlScriptExecutor(connection.Provider)
				                .UpdateColumnValue(
				                                   _connectionStringService.UnprotectConnectionStringValue(connection), tableName, columnName,
				                                   pkColumnName, pkValue,
				                                   newValue, fieldTypes);
		}

		public int DeleteRow(ConnectionString connection, string tableName, string pkColumnName, string pkValue)
		{
			return _executorFactory.GetSqlScriptExecutor(connection.Provider)
			                       .DeleteRow(_connectionStringService.UnprotectConnectionStringValue(connection), tableName, pkColumnName, pkValue);
		}

		/// <summary>
		/// Column names and values are forwarded as two separate sequences; pairing them is left to
		/// the executor.
		/// </summary>
		public int InsertRow(ConnectionString connection, string tableName, IEnumerable<string> columnNames, IEnumerable<string> columnValues,
		                     IDictionary<string, string> fieldTypes)
		{
			return
				_executorFactory.GetSqlScriptExecutor(connection.Provider)
				                .InsertRow(_connectionStringService.UnprotectConnectionStringValue(connection), tableName, columnNames, columnValues, fieldTypes);
		}
		
		/// <summary>
		/// Both dictionaries are passed to the executor unchanged, together with the key column and
		/// key value.
		/// </summary>
		public int UpdateRow(ConnectionString connection, string tableName,
		                     string pkColumnName, string pkValue,
		                     IDictionary<string, string> columnUpdateValues,
		                     IDictionary<string, string> fieldTypes)
		{
			return
				_executorFactory.GetSqlScriptExecutor(connection.Provider)
				                .UpdateRow(_connectionStringService.UnprotectConnectionStringValue(connection), tableName, pkColumnName, pkValue, columnUpdateValues,
				                           fieldTypes);
		}
	}
}
