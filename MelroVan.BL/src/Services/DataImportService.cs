/*
 * Imports a CSV or Excel file into the table behind one sub-report, and lists which sub-reports
 * accept imports. The report is loaded through the report service and reduced to an import
 * description. The description covers the tab to read, the target table, the primary-key field and
 * the importable columns. ImportData uses it to map each file row to a field-name/value
 * dictionary, normalises date and escape text, then inserts or updates through the data updater.
 * Errors are collected per row in the returned result rather than thrown.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using MelroVan.BL.DataImport;
using MelroVan.BL.Reports;
using MelroVan.DAL.Models;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MelroVan.BL.Services
{
    public class DataImportService : IDataImportService
    {
        private readonly IReportService _reportService;
        private readonly IFileDataProviderFactory _fileDataProviderFactory;
        private readonly IDataUpdater _dataUpdater;
        private readonly log4net.ILog _logger;

        public DataImportService(IReportService reportService,
                                 IFileDataProviderFactory fileDataProviderFactory,
                                 IDataUpdater dataUpdater)
        {
            _reportService = reportService;
            _fileDataProviderFactory = fileDataProviderFactory;
            _dataUpdater = dataUpdater;
            
            // One logger serves the class; row-level and whole-import failures are both written
            // through it.
            _logger = log4net.LogManager.GetLogger(typeof(DataImportService));
        }

        /// <summary>
        /// Selection is lazy: GetSubReportImportInfo runs for each sub-report only when the caller
        /// enumerates the returned sequence.
        /// </summary>
        public async Task<IEnumerable<SubReportImportInfo>> GetImportFields(long reportId)
        {
            var report = await _reportService.LoadReportAsync(reportId);

            return report.SubReports.Where(x => x.AllowDataImport).Select(GetSubReportImportInfo);
        }

        public async Task<SubReportImportResult> ImportData(long reportId, long subReportId, bool insertOnly, bool continueOnError, Stream fileContents)
        {
            var result = new SubReportImportResult();

            try
            {
                var report = await _reportService.LoadReportAsync(reportId);
                // Throws if the sub-report id is not in this report; the outer catch records that
                // under row -1.
                var subReport = report.SubReports.First(x => x.Id == subReportId);
                var subReportImportInfo = GetSubReportImportInfo(subReport);

                //Probe the first four bytes of the input stream to see if it looks like a ZIP archive
                var signature = new byte[4];
                // A stream shorter than four bytes leaves the remaining bytes zero and so falls to
                // CSV. The stream must be seekable, since Seek rewinds it for the provider.
                fileContents.Read(signature, 0, 4);
                fileContents.Seek(0, SeekOrigin.Begin);

                var fileDataProviderType = signature.SequenceEqual(new byte[]{80, 75, 3, 4}) ? FileDataProviderType.Excel : FileDataProviderType.Csv;
                var fileDataProvider = _fileDataProviderFactory.GetFileDataProvider(fileDataProviderType);
        
                var rowIndex = 0;

                // The sub-report title names the tab to read, which matters for the Excel
                // provider.
                foreach (var row in fileDataProvider.GetRowData(fileContents, subReportImportInfo.TabTitle))
                {
                    try
                    {
                        // Incremented before any work, so the first data row is reported as row 1
                        // even if it fails.
                        rowIndex++;

                        var row1 = new Dictionary<string, string>();

                        for (var i = 0; i < subReportImportInfo.ImportFields.Count; i++)
                        {
                            dynamic key = subReportImportInfo.ImportFields[subReportImportInfo.ImportFields.Keys.ElementAt(i)];

                            // The file header is matched against the display name when one is set,
                            // otherwise against the column's own name.
                            var columnName = String.IsNullOrWhiteSpace(key.DisplayName) ? key.Name : key.DisplayName;

                            // Columns missing from the file are skipped silently, so a file may
                            // carry only a subset of the importable fields.
                            if (row.IndexOf(columnName) < 0)
                                    continue;

                            var cell = row[row.IndexOf(columnName)];
                            string value = cell == null ? String.Empty : cell.ToString();
                            
                            //If the value matches a pattern for dates, times, and datetimes, perform some parsing and reformat them
                            string dateTimeFormat = fileDataProviderType == FileDataProviderType.Excel ? key.OutputFormatExcel : key.OutputFormat;
                            // Only formats holding both 'y' and 'M' count as dates, so a format
                            // like "HH:mm" leaves the value untouched. A value that fails to parse
                            // throws and becomes a row error.
                            if (!String.IsNullOrWhiteSpace(dateTimeFormat) && //Check to see if the format string contains one or more date/time characters
                                dateTimeFormat.Contains("y") &&
                                dateTimeFormat.Contains("M") &&
                                !String.IsNullOrWhiteSpace(value))
                            {
                                // Excel cells arrive as serial numbers, parsed with the current
                                // culture; CSV text is parsed against the column's own format.
                                // Both end in one fixed sortable text form.
                                if (fileDataProviderType == FileDataProviderType.Excel)
                                {
                                    //Convert from an Excel serial date
                                    value = DateTime.FromOADate(Double.Parse(value)).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                }
                                else
                                {
                                    //Convert from whatever format we received
                                    value = DateTime.ParseExact(value, dateTimeFormat, null).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                }
                            }

                            if (fileDataProviderType == FileDataProviderType.Csv &&
                                !String.IsNullOrWhiteSpace(value))
                            {
                                // Turns literal backslash-r and backslash-n sequences in CSV text
                                // into real carriage returns and line feeds, after any date
                                // handling.
                                value = value.Replace("\\r", "\r").Replace("\\n", "\n");
                            }

                            row1.Add(key.Name, value);
                        }

                        // Read before removal. A missing primary-key column yields null, which
                        // sends the row down the insert path.
                        var primaryKeyFieldValue = row1.ContainsKey(subReportImportInfo.ImportPkFieldName) ? row1[subReportImportInfo.ImportPkFieldName] : null;

                        //Remove the primary key from the dictionary of fields
                        row1.Remove(subReportImportInfo.ImportPkFieldName);

                        // A row that matched no columns, or only the primary key, is counted as
                        // skipped and logged as an error.
                        if (row1.Count == 0)
                        {
                            result.Errors.Add(Tuple.Create(rowIndex, "No data found"));
                            result.RowsSkipped += 1;
                            continue;
                        }

                        //Load editor types for the output columns, keyed by column name as the row's fields are: the updater looks each field's type up by it
                        var editorTypes = subReport.OutputColumns.ToDictionary(k => k.Name, v => v.EditorType);

                        // A blank key means a new row. With insertOnly set, rows carrying a key
                        // are skipped instead of updated. The counts add whatever the updater
                        // returns.
                        if (String.IsNullOrWhiteSpace(primaryKeyFieldValue))
                        {
                            result.RowsInserted += _dataUpdater.InsertRow(subReport.ConnectionString, subReportImportInfo.ImportTableName, row1.Keys, row1.Values.Select(v => v.ToString()), editorTypes);
                        }
                        else if (insertOnly)
                        {
                            result.RowsSkipped += 1;
                        }
                        else
                        {
                            result.RowsUpdated += _dataUpdater.UpdateRow(subReport.ConnectionString, subReportImportInfo.ImportTableName, subReportImportInfo.ImportPkFieldName, primaryKeyFieldValue, row1, editorTypes);
                        }
                    }
                    catch (Exception ex)
                    {
                        //Something went wrong when processing this line
                        var msg = String.Format("Error processing row {0}: {1}", rowIndex, ex.Message);
                        // Without continueOnError the first failing row stops the loop, and the
                        // counts gathered so far are returned.
                        _logger.Error(msg, ex);
                        result.Errors.Add(Tuple.Create(rowIndex, ex.Message));
                
                        if (!continueOnError)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside a single row's processing, such as loading the report,
                // probing the stream, creating the provider or reading the next row. They are
                // recorded under row -1.
                _logger.Error(ex.Message, ex);
                result.Errors.Add(Tuple.Create(-1, ex.Message));
            }

            return result;
        }

        /// <summary>
        /// Keeps importable columns only, in DisplayOrder, keyed by column name. Each value is an
        /// ExpandoObject that ImportData reads dynamically. Duplicate column names would make
        /// ToDictionary throw.
        /// </summary>
        private SubReportImportInfo GetSubReportImportInfo(SubReport subReport)
        {
            return new SubReportImportInfo
            {
                SubReportId      = subReport.Id,
                TabTitle         = subReport.Title,
                ImportPkFieldName = subReport.ImportPkfieldName,
                ImportTableName   = subReport.ImportTableName,
                ImportFields      = subReport.OutputColumns.Where(c => c.IsImportable).OrderBy(c => c.DisplayOrder).ToDictionary(c => c.Name,
                    c =>
                    {
                        dynamic field = new ExpandoObject();
                        field.Name              = c.Name;
                        field.DisplayName       = c.DisplayName;
                        field.DisplayOrder      = c.DisplayOrder;
                        field.OutputFormat      = c.OutputFormat;
                        field.OutputFormatExcel = c.OutputFormatExcel;
                        return (object)field;
                    })
            };
        }
    }
}
