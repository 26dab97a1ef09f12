/*
 * Declares row-level writes against a table reached through a ConnectionString: changing one
 * column, deleting, inserting and updating a row, each returning an int. Existing rows are named
 * by pkColumnName and pkValue. Every write that carries new values also takes fieldTypes, a
 * string-to-string map.
 */
using System.Collections.Generic;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Reports
{
    public interface IDataUpdater
    {
        int UpdateColumnValue(ConnectionString connection, string tableName, string columnName, string pkColumnName, string pkValue, string newValue, IDictionary<string, string> fieldTypes);
        int DeleteRow(ConnectionString connection, string tableName, string pkColumnName, string pkValue);
        /// <summary>
        /// Takes column names and values as two separate sequences, unlike UpdateRow, which takes a
        /// single map.
        /// </summary>
        int InsertRow(ConnectionString connection, string tableName, IEnumerable<string> columnNames, IEnumerable<string> columnValues, IDictionary<string, string> fieldTypes);
        int UpdateRow(ConnectionString connection, string tableName, string pkColumnName, string pkValue, IDictionary<string, string> columnUpdateValues, IDictionary<string, string> fieldTypes);
    }
}
