/*
 * Builds one output column description for each data column of a sub-report, keeping the data
 * columns' order. Each data column is matched case-insensitively to a configured output column, or
 * gets a new default one. It then receives its base table and column names, its data type name and
 * a visibility flag from the user's column choices. The date-time format for default columns comes
 * from tenant-aware settings through GetSetting. Two predicates mark row edit and row delete
 * editor columns so exports can leave them out.
 */
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Interfaces;
using MelroVan.BL.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace MelroVan.BL.Reports
{
    public static class SubReportOutputColumnMapper
    {
        public static IOrderedDictionary<string, SubReportOutputColumn> GetSubReportOutputColumnMapping(IOrderedDictionary<string, object> dataColumns, IEnumerable<SubReportOutputColumn> outputColumns, IEnumerable<UserColumn> userColumns, IConfigurationRoot configuration)
        {
            var result = new OrderedDictionary<string, SubReportOutputColumn>(StringComparer.OrdinalIgnoreCase);

            // If there are no output columns available, all columns are used
            outputColumns = outputColumns ?? new List<SubReportOutputColumn>();
            var outputColumnsList = outputColumns as IList<SubReportOutputColumn> ?? outputColumns.ToList(); // Use local variable to avoid multiple enumeration
            var showAllRelevant = userColumns == null || !userColumns.Any(); // Show all columns if there are no user columns specified
            userColumns = (userColumns ?? new List<UserColumn>()).ToList();

            // The date format to use for "date time" columns
            var format = (configuration.GetSetting(SettingKeys.DateFormat) ?? Defaults.DateFormat)
                         + " " + (configuration.GetSetting(SettingKeys.TimeFormat) ?? Defaults.TimeFormat)
                         + ":ss";

            foreach (var dataColumn in dataColumns)
            {
                // A matched column is the caller's own instance, so the assignments below change
                // it in place.
                var outputColumn = outputColumnsList.FirstOrDefault(x => x.Name.Equals(dataColumn.Key, StringComparison.OrdinalIgnoreCase));
                if (outputColumn == null)
                {
                    // Only new default columns get the date-time Excel format; matched columns
                    // keep their own. For example, DateFormat dd.MM.yyyy and TimeFormat HH:mm give
                    // dd.MM.yyyy HH:mm:ss.
                    outputColumn = new SubReportOutputColumn
                    {
                        DisplayName = dataColumn.Key,
                        Name = dataColumn.Key,
                        OutputFormatExcel = ((dynamic)dataColumn.Value).ResultType is Type && ((dynamic)dataColumn.Value).ResultType == typeof(DateTime)
                                ? format
                                : null,
                    };
                }

                // Base names always come from the data column and overwrite any values already on
                // a matched column.
                outputColumn.BaseTableName = ((dynamic)dataColumn.Value).BaseTableName;
                outputColumn.BaseColumnName = ((dynamic)dataColumn.Value).BaseColumnName;

                // Unlike the output column match, this match is case-sensitive.
                var userColumn = userColumns.FirstOrDefault(c => c.ColumnName == dataColumn.Key);
                // The column is visible if no user columns were given at all, if this column has
                // no user entry, or if its entry is marked visible.
                outputColumn.UserVisible = showAllRelevant || userColumn == null || userColumn.IsVisible;
                // Stores the result type's short name, for example "DateTime", or an empty string
                // when ResultType is not a Type.
                outputColumn.DataType = ((dynamic)dataColumn.Value).ResultType is Type ? ((dynamic)dataColumn.Value).ResultType.Name : string.Empty;
                result.Add(dataColumn.Key, outputColumn);
            }

            return result;
        }

        /// <summary>
        /// True when the editor type names RowDelete or RowEdit, ignoring case; a null editor type
        /// gives false.
        /// </summary>
        public static bool IsHiddenForCsvExport(SubReportOutputColumn column)
        {
            return InputEditorControlType.RowDelete.ToString().Equals(column.EditorType, StringComparison.OrdinalIgnoreCase)
                || InputEditorControlType.RowEdit.ToString().Equals(column.EditorType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies the same rule as the CSV check.
        /// </summary>
        public static bool IsHiddenForExcelExport(SubReportOutputColumn column)
        {
            return InputEditorControlType.RowDelete.ToString().Equals(column.EditorType, StringComparison.OrdinalIgnoreCase)
                || InputEditorControlType.RowEdit.ToString().Equals(column.EditorType, StringComparison.OrdinalIgnoreCase);
        }
    }
}
