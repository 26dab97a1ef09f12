/*
 * Turns edit, delete, insert and upsert requests from report output into calls on the data
 * updater, using the sub-report's stored connection string as the target. Each public method first
 * loads the sub-report through GetSubReport and then splits colon-joined identifiers. Field names
 * arrive as "table:column", and primary keys arrive as three colon-separated parts whose second
 * and third parts are the key column and key value. InsertRow and UpsertRow group incoming fields
 * by table and make one data-updater call per table, adding up the affected row counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelroVan.BL.Reports;
using MelroVan.DAL;
using Microsoft.AspNetCore.Http;
using MelroVan.DAL.Services;

namespace MelroVan.BL.Services
{
    public class DataUpdateService : IDataUpdateService
    {
        private readonly IUnitOfWork _uow;
        private readonly IDataUpdater _dataUpdater;
        private readonly IProtectorService protectorService;

        public DataUpdateService(IUnitOfWork uow, IDataUpdater dataUpdater, IProtectorService protectorService)
        {
            _uow = uow;
            _dataUpdater = dataUpdater;
            this.protectorService = protectorService;
        }

        /// <summary>
        /// editField "Orders:Status" gives table "Orders" and column "Status", and pkValue
        /// "x:Id:42" gives key column "Id" and value "42"; the first pk part is not used. Too few
        /// parts makes the indexing throw IndexOutOfRangeException, and a further colon cuts the
        /// value, so "x:Id:a:b" passes only "a".
        /// </summary>
        public long UpdateColumnValue(long subReportId, string editField, string pkValue, string newValue, IDictionary<string, string> fieldTypes)
        {
            if (string.IsNullOrWhiteSpace(pkValue))
            {
                throw new ApplicationException("The table or primary key is not specified. Please specify the primary key in the Column Editing dialog or in Data Editing section in the report designer.");
            }

            var subReport = GetSubReport(subReportId);

            var pk = pkValue.Split(nameValueSplitter);
            var names = editField.Split(nameValueSplitter);

            return _dataUpdater.UpdateColumnValue(subReport.ConnectionString, names[0], names[1], pk[1], pk[2], newValue, fieldTypes);
        }

        /// <summary>
        /// Splits like UpdateColumnValue but takes only the table from editField, with no blank
        /// check on pkValue.
        /// </summary>
        public long DeleteRow(long subReportId, string editField, string pkValue)
        {
            MelroVan.DAL.Models.SubReport subReport = GetSubReport(subReportId);

            string[] names = editField.Split(nameValueSplitter);
            string[] pk = pkValue.Split(nameValueSplitter);

            return _dataUpdater.DeleteRow(subReport.ConnectionString, names[0], pk[1], pk[2]);
        }

        public long InsertRow(long subReportId, IFormCollection formData)
        {
            var subReport = GetSubReport(subReportId);

            // Keeps form keys whose first colon comes after position 0 and whose value is not
            // blank, so "Orders:Qty" passes but ":Qty" and "Qty" do not.
            var names = from item in formData where item.Key.IndexOfAny(nameValueSplitter) > 0 && !string.IsNullOrWhiteSpace(item.Value) select item.Key;
            var keys = (names as string[]) ?? names.ToArray();

            var tableNames = keys.Select(k => k.Split(nameValueSplitter)[0]).Distinct().ToArray();

            //!!! hack
            if (!tableNames.Any() && formData.ContainsKey("name"))
            {
                tableNames = new[] { (formData["name"]).ToString().Split(nameValueSplitter)[0] };
                keys = new[] { (formData["name"]).ToString() };
            }

            for (int i = 0; i < keys.Length; i++)
            {
                // "Orders:Tags[]" becomes "Orders:Tags"; the value lookup below retries with "[]"
                // appended to reach the original form entry.
                keys[i] = keys[i].Replace("[]", "");
            }

            // Maps "table:field" to each output column's editor type, falling back to the import
            // table and the column name; two columns producing the same key make ToDictionary
            // throw.
            var editTypes = subReport.OutputColumns.ToDictionary(k => (k.EditTableName ?? subReport.ImportTableName) + ":" + (k.EditFieldName ?? k.Name), v => v.EditorType);
            var rowsAffected = 0;
            foreach (var tableName in tableNames)
            {
                // find all columns for current table and clean up the names
                var columns = editTypes.Where(x => x.Key.StartsWith(tableName + ":") && x.Key.Split(nameValueSplitter).Count() >= 2).ToDictionary(k => k.Key.Split(nameValueSplitter)[1], v => v.Value);

                // find all column keys for the current table
                var columnKeys = keys.Where(key => key.StartsWith(tableName + ":")).ToDictionary(k => k.Split(nameValueSplitter)[1], v => { var f = formData.ContainsKey(v) ? formData[v] : formData[v + "[]"]; return string.IsNullOrEmpty(f.ToString()) ? formData["value"] : f; });
                // columnKeys holds each submitted value, replaced by the form's "value" entry when
                // empty; only values of columns whose editor type is "DropDown" go through
                // UnprotectParameter.
                foreach (var col in columns.Keys)
                {
                    if (columns[col] == "DropDown" && columnKeys.ContainsKey(col))
                        columnKeys[col] = protectorService.UnprotectParameter(columnKeys[col]);
                }

                // The whole column-to-editor-type map of the table is passed, not only the columns
                // being inserted.
                rowsAffected += _dataUpdater.InsertRow(subReport.ConnectionString, tableName, columnKeys.Keys, columnKeys.Values.Select(x => x.ToString()), columns);

            }

            return rowsAffected;
        }

        /// <summary>
        /// A blank pkValue means insert for every table; otherwise every table is updated against
        /// the same key column and value from pkValue's second and third parts.
        /// </summary>
        public long UpsertRow(long subReportId, string pkValue, IDictionary<string, string> fieldValues, IDictionary<string, string> fieldTypes)
        {
            MelroVan.DAL.Models.SubReport subReport = GetSubReport(subReportId);

            if (subReport == null)
            {
                throw new ArgumentOutOfRangeException("subReportId");
            }

            bool isNewRow = string.IsNullOrWhiteSpace(pkValue);

            int rowsAffected = 0;

            // A key with no colon forms a group named after the whole key, whose filtered
            // dictionaries below come out empty.
            foreach (var tableName in fieldValues.Keys.Select(k => k.Split(nameValueSplitter)[0]).Distinct())
            {
                // find all values for current table
                var fieldValuesForTable = fieldValues
                    .Where(x => x.Key.StartsWith(tableName + ":") && x.Key.Split(nameValueSplitter).Count() >= 2)
                    .ToDictionary(k => k.Key.Split(nameValueSplitter)[1], v => v.Value);

                // find all types for current table
                var fieldTypesForTable = fieldTypes
                    .Where(x => x.Key.StartsWith(tableName + ":") && x.Key.Split(nameValueSplitter).Count() >= 2)
                    .ToDictionary(k => k.Key.Split(nameValueSplitter)[1], v => v.Value);

                if (isNewRow)
                {
                    // insert
                    rowsAffected += _dataUpdater.InsertRow(subReport.ConnectionString, tableName,
                        fieldValuesForTable.Keys, fieldValuesForTable.Values, fieldTypesForTable);
                }
                else
                {
                    var pk = pkValue.Split(nameValueSplitter);
                    // update
                    rowsAffected += _dataUpdater.UpdateRow(subReport.ConnectionString, tableName,
                                                           pk[1], pk[2], fieldValuesForTable, fieldTypesForTable);
                }
            }

            return rowsAffected;
        }

        private MelroVan.DAL.Models.SubReport GetSubReport(long subReportId)
        {
            // Eager-loads the connection string and output columns the callers read; an unknown id
            // throws ArgumentException instead of returning null.
            var subReport = _uow.Repository.Get<MelroVan.DAL.Models.SubReport>(s => s.Id == subReportId, c => c.ConnectionString, d => d.OutputColumns).FirstOrDefault();
            if (subReport == null)
            {
                throw new ArgumentException(string.Format("Update column value: Invalid SubReportId ({0})", subReportId));
            }
            return subReport;
        }

        private static readonly char[] nameValueSplitter = { ':' };
    }
}
