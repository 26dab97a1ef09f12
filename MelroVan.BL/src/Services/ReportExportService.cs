/*
 * Exports a report's extracted data either as an Excel document or as CSV. Both paths validate the
 * report first and then pull the data through the SQL extractor. For CSV, a report with exactly
 * one sub-report becomes one CSV file written straight to the caller's stream. Any other count
 * becomes a zip archive with one CSV entry per sub-report. Each CSV has a header row and then one
 * line per data row, and the number of data rows written is returned.
 */
using Microsoft.Extensions.Configuration;
using MelroVan.BL.Helpers;
using MelroVan.BL.Reports;
using MelroVan.DAL.Models;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CsvHelper.Configuration;
using CsvHelper;
using System.IO;

namespace MelroVan.BL.Services
{
    public class ReportExportService : IReportExportService
    {
        private readonly ISqlReportDataExtractor extractor;
        private readonly IConfigurationRoot configuration;

        /// <summary>
        /// Both dependencies are held for the service's lifetime; the configuration is read on
        /// every CSV write for the delimiter and is passed on to the column mapper and the Excel
        /// generator.
        /// </summary>
        public ReportExportService(ISqlReportDataExtractor extractor, IConfigurationRoot configuration) {
            this.extractor = extractor;
            this.configuration = configuration;
        }

        public async Task<long> ExportToExcel(Report report, IEnumerable<IReportParameterForGeneration> parameters, Stream outputStream, IEnumerable<UserColumn> userColumns)
        {
            report.ValidateForGeneration();

            var dataToExport = await extractor.ExtractData(parameters, report);

            var exporter = new ConstantSpaceExcelDocumentGenerator();

            // The Excel generator is given the whole set of sub-report data plus the
            // configuration, and its result is returned unchanged.
            return exporter.CreateExcelDocument(dataToExport, outputStream, userColumns, configuration);
        }

        public async Task<long> ExportToCsv(Report report, IEnumerable<IReportParameterForGeneration> parameters, Stream outputStream, IEnumerable<UserColumn> userColumns)
        {
            report.ValidateForGeneration();

            var dataToExport = await extractor.ExtractData(parameters, report);

            // A single sub-report skips the archive, so the caller gets a plain CSV rather than a
            // one-entry zip.
            if (report.SubReports.Count == 1)
            {
                return CreateCsv(dataToExport.First(), outputStream, userColumns);
            }
            else
            {
                var n = 0;
                // The archive is opened with leaveOpen set to true, so disposing it writes the zip
                // directory but leaves the caller's stream open.
                using (var zipArchive = new ZipArchive(outputStream, ZipArchiveMode.Create, true, Encoding.UTF8))
                {
                    foreach (var subReportData in dataToExport.OrderBy(x => x.DisplayOrder))
                    {
                        // Sub-reports that carry an error message get no entry at all, so the
                        // archive can hold fewer files than there are sub-reports.
                        if (string.IsNullOrEmpty(subReportData.ErrorMessage))
                        {
                            using (var entryStream = zipArchive.CreateEntry($"{subReportData.Title}.csv", CompressionLevel.Optimal).Open())
                            {
                                // The returned count is the sum of rows across all entries, for
                                // example 10 and 5 rows give 15.
                                n += CreateCsv(subReportData, entryStream, userColumns);
                                entryStream.Close();
                            }
                        }
                    }
                }

                return n;
            }
        }

        private int CreateCsv(SubReportData subReportData, Stream outputStream, IEnumerable<UserColumn> userColumns) {
            // Write the file as UTF8
            var streamWriter = new StreamWriter(outputStream, System.Text.Encoding.UTF8);
            // The delimiter comes from configuration and falls back to a comma when the setting is
            // absent.
            var csv = new CsvWriter(streamWriter, new CsvHelper.Configuration.Configuration() {
                Delimiter = configuration.GetSetting(SettingKeys.CsvDelimiter) ?? ","
            });

            // Only the user's column preferences for this sub-report reach the mapper; a null list
            // stays null here.
            var csvUserColumns = userColumns?.Where(x => x.SubReportId == subReportData.Id);

            var recordCount = 0;

            var subReportOutputColumnMapping = SubReportOutputColumnMapper.GetSubReportOutputColumnMapping(subReportData.DataColumns, subReportData.OutputColumns, csvUserColumns, configuration);

            foreach (var columnName in subReportData.DataColumns.Keys)
            {
                var outputColumn = subReportOutputColumnMapping[columnName];

                // The header and the data rows must apply the same visibility test in the same key
                // order, or the values would shift under the wrong headings.
                if (!SubReportOutputColumnMapper.IsHiddenForCsvExport(outputColumn) && outputColumn.UserVisible)
                {
                    csv.WriteField((string.IsNullOrWhiteSpace(outputColumn.DisplayName)) ? outputColumn.Name : outputColumn.DisplayName);
                }
            }
            csv.NextRecord();

            foreach (var row in subReportData.Data)
            {
                foreach (var columnName in subReportData.DataColumns)
                {
                    // Row values are reached by the column's ordinal minus the sub-report's shift,
                    // so an ordinal of 3 with a shift of 1 reads row index 2.
                    var value = row[((dynamic)columnName.Value).Ordinal - subReportData.OrdinalIndexShift];
                    var outputColumn = subReportOutputColumnMapping[columnName.Key];

                    if (!SubReportOutputColumnMapper.IsHiddenForCsvExport(outputColumn) && outputColumn.UserVisible)
                    {
                        if (outputColumn != null && !string.IsNullOrWhiteSpace(outputColumn.OutputFormat))
                        {
                            // The stored format is wrapped as a composite format item, so "N2"
                            // becomes "{0:N2}". Because no culture is passed, the current culture
                            // applies: 1234.5 gives "1,234.50" under en-US.
                            var outputFormat = @"{0:" + outputColumn.OutputFormat + "}";
                            csv.WriteField(ReplaceCrLf(string.Format(outputFormat, value)));
                        }
                        else
                        {
                            csv.WriteField(ReplaceCrLf(value.ToString()));
                        }
                    }
                }

                recordCount++;

                csv.NextRecord();
            }
            
            // The writer is never disposed, so this flush is what pushes the buffered text into
            // the output or zip entry stream.
            streamWriter.Flush();

            return recordCount;
        }

        /// <summary>
        /// Turns real carriage returns and line feeds into the two-character text sequences, so a
        /// value such as "a" CR LF "b" stays on one CSV line as a\r\nb.
        /// </summary>
        private static string ReplaceCrLf(string s) {
            return s.Replace("\r", @"\r").Replace("\n", @"\n");
        }
    }
}
