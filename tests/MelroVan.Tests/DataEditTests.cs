/*
 * Exercises data editing and file import on a report over a fresh SQLite Sales table.
 * CreateEditableReportAsync saves the report through the designer. GetReportHtmlAsync renders it
 * so tests can pull the data-pk and data-name keys out of the HTML. PostAsync or ImportAsync then
 * send those keys back to the DataUpdate and DataImport endpoints. Results are checked straight in
 * the database with ReadSales and in the audit log with LastAudit. Every test starts from its own
 * database holding North 30, South 20 and North 10 in key order.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MelroVan.BL.Reports;
using MelroVan.Controllers;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Infrastructure;
using MelroVan.ViewModels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelroVan.Tests
{
    /// <summary>
    /// Editing the rows of a report's table and importing files into it, as a signed-in user.
    /// </summary>
    [Collection("Server")]
    public class DataEditTests
    {
        private readonly ServerFixture server;

        public DataEditTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task InlineEditChangesACellThroughTheReportsHtml()
        {
            var admin = await server.SignInAsync();
            var report = await CreateEditableReportAsync(admin, inlineEdit: true);
            var html = await GetReportHtmlAsync(report.Id);
            // The regex finds the Amount cell showing 30, which is row 1, and captures its key
            // string and field name.
            var cell = Regex.Match(html, "<a data-pk=\"([^\"]+)\" data-name=\"([^\"]+:Amount)\"[^>]*>30</a>");

            // name, pk and newValue join the reportId and subReportId that PostAsync always adds.
            var result = await PostAsync(admin, "/DataUpdate/UpdateColumnValue", report, ("name", cell.Groups[2].Value), ("pk", cell.Groups[1].Value), ("newValue", "35"));

            Assert.True((bool)result["success"], (string)result["message"]);
            Assert.Equal(new[] { "North 35", "South 20", "North 10" }, ReadSales(report.ConnectionString));
            // The audit entry records the event, the new value and one affected row.
            Assert.Equal(("UpdateColumnValue", "35", 1L), LastAudit(report.SubReportId));
        }

        [Fact]
        public async Task PopupEditUpdatesTheRowOfItsEditButton()
        {
            var admin = await server.SignInAsync();
            var report = await CreateEditableReportAsync(admin, inlineEdit: false);
            var html = await GetReportHtmlAsync(report.Id);
            // Each row's edit button carries its data-pk. Index 1 is the second row in key order,
            // South 20.
            var pk = Regex.Matches(html, "data-pk=\"([^\"]+)\"[^>]*class=\"row-edit ").Select(m => m.Groups[1].Value).ToArray();
            // Popup mode renders a row template per sub-report whose fields are named
            // table:column.
            Assert.Contains($"<div id=\"edit-row-template-{report.SubReportId}\"", html);
            Assert.Contains("name=\"Sales:Amount\"", html);

            // Field values are posted as fieldData[table:column] entries.
            var result = await PostAsync(admin, "/DataUpdate/UpsertRowValues", report, ("pkValue", pk[1]), ("fieldData[Sales:Region]", "East"), ("fieldData[Sales:Amount]", "25"));

            Assert.True((bool)result["success"], (string)result["message"]);
            Assert.Equal(new[] { "North 30", "East 25", "North 10" }, ReadSales(report.ConnectionString));
            Assert.Equal("UpsertRowValues", LastAudit(report.SubReportId).Item1);
        }

        [Fact]
        public async Task PopupEditOfASavedReportUpdatesTheRowOfTheReport()
        {
            var admin = await server.SignInAsync();
            var report = await CreateEditableReportAsync(admin, inlineEdit: false);
            // Saving as a user report gives a new id. The edit is then posted against that id,
            // keeping the original sub-report id.
            var saved = await PostAsync(admin, "/ReportGenerator/SaveReport", report, ("GeneratorId", "1"), ("ReportTitle", "My sales"));
            var savedReport = new EditableReport { Id = (long)saved["userReportId"], SubReportId = report.SubReportId };

            // The key is given directly in table:field:value form, here for Id 2.
            var result = await PostAsync(admin, "/DataUpdate/UpsertRowValues", savedReport, ("pkValue", "Sales:Id:2"), ("fieldData[Sales:Region]", "East"), ("fieldData[Sales:Amount]", "25"));

            Assert.True((bool)result["success"], (string)result["message"]);
            Assert.Equal(new[] { "North 30", "East 25", "North 10" }, ReadSales(report.ConnectionString));
            using (var scope = server.Services.CreateScope())
            {
                // Saving the user report must leave the designed report with its single
                // sub-report.
                Assert.Single(scope.ServiceProvider.GetRequiredService<IUnitOfWork>().Repository.GetReport(report.Id).SubReports);
            }
        }

        [Fact]
        public async Task RowIsAddedFromTheInsertRowAndDeletedByItsButton()
        {
            var admin = await server.SignInAsync();
            var report = await CreateEditableReportAsync(admin, inlineEdit: true);
            var html = await GetReportHtmlAsync(report.Id);
            // The insert template row is matched lazily up to its first closing tr.
            var insertRow = Regex.Match(html, $"<tr class=\"report-insert-row-template-{report.SubReportId}\".*?</tr>").Value;
            // names holds the insert row's data-name values in page order; the first two receive
            // Region and Amount below.
            var names = Regex.Matches(insertRow, "data-name=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToArray();

            var inserted = await PostAsync(admin, "/DataUpdate/CreateRow", report, (names[0], "West"), (names[1], "40"));
            Assert.Equal("1 row inserted", (string)inserted["message"]);
            // LastAudit is read twice here, each time in its own scope.
            Assert.Equal(("CreateRow", 1L), (LastAudit(report.SubReportId).Item1, LastAudit(report.SubReportId).Item3));
            // The HTML was fetched before the insert, so the first delete button still belongs to
            // row 1, North 30.
            var delete = Regex.Match(html, "data-pk=\"([^\"]+)\" data-name=\"([^\"]+)\"[^>]*class=\"row-delete ");
            var deleted = await PostAsync(admin, "/DataUpdate/DeleteRow", report, ("name", delete.Groups[2].Value), ("pkValue", delete.Groups[1].Value));

            Assert.Equal("1 record deleted", (string)deleted["message"]);
            // Row 1 is gone, and the inserted West 40 follows the other two in key order.
            Assert.Equal(new[] { "South 20", "North 10", "West 40" }, ReadSales(report.ConnectionString));
            Assert.Equal(("DeleteRow", 1L), (LastAudit(report.SubReportId).Item1, LastAudit(report.SubReportId).Item3));
        }

        [Fact]
        public async Task RowIsAddedWithTheValueOfAMultiValueField()
        {
            var admin = await server.SignInAsync();
            var report = await CreateEditableReportAsync(admin, inlineEdit: true);

            // The Region key carries a [] suffix as a multi-value field would; its single value is
            // still stored.
            var inserted = await PostAsync(admin, "/DataUpdate/CreateRow", report, ("Sales:Region[]", "West"), ("Sales:Amount", "40"));

            Assert.Equal("1 row inserted", (string)inserted["message"]);
            Assert.Equal("West 40", ReadSales(report.ConnectionString).Last());
        }

        [Fact]
        public async Task UserWithoutDataEditIsRefused()
        {
            var admin = await server.SignInAsync();
            var report = await CreateEditableReportAsync(admin, inlineEdit: true);
            // The viewer's names embed the report id to stay unique on the shared server; this
            // test gives the user no role or permission.
            var user = new { UserName = "viewer" + report.Id, Email = $"viewer{report.Id}@example.org", Password = "Viewer#2026" };
            await admin.PostAsync("/api/Users", new StringContent(JsonConvert.SerializeObject(user), Encoding.UTF8, "application/json"));
            var viewer = await server.SignInAsync(user.UserName, user.Password);

            // The form is posted directly instead of through PostAsync, so the status code can be
            // checked.
            var response = await viewer.PostAsync("/DataUpdate/UpdateColumnValue", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["reportId"] = report.Id.ToString(), ["subReportId"] = report.SubReportId.ToString(), ["name"] = "Sales:Amount", ["pk"] = "Sales:Id:1", ["newValue"] = "99"
            }));

            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            // Row 1 still reads North 30 after the refusal.
            Assert.Equal("North 30", ReadSales(report.ConnectionString)[0]);
        }

        [Fact]
        public async Task CsvImportInsertsNewRowsAndUpdatesRowsByKey()
        {
            var admin = await server.SignInAsync();
            var report = await CreateEditableReportAsync(admin, inlineEdit: true);
            var fields = JArray.Parse(await admin.GetStringAsync("/DataImport/GetImportFields?reportId=" + report.Id));
            // The import fields are the report's importable columns, Id included, in display
            // order.
            Assert.Equal(new[] { "Id", "Region", "Amount" }, ((JObject)fields.Single()["importFields"]).Properties().Select(p => p.Name));

            // Row 2 exists, so it is updated to 25. The row with an empty Id has no key, so it is
            // inserted and ends up last as East 50.
            var result = await ImportAsync(admin, report, "sales.csv", Encoding.UTF8.GetBytes("Id,Region,Amount\n2,South,25\n,East,50\n"));

            Assert.Equal((1L, 1L, 0), ((long)result["rowsInserted"], (long)result["rowsUpdated"], result["errors"].Count()));
            Assert.Equal(new[] { "North 30", "South 25", "North 10", "East 50" }, ReadSales(report.ConnectionString));
        }

        [Fact]
        public async Task ExcelImportReadsTheSheetOfTheSubReport()
        {
            var admin = await server.SignInAsync();
            var report = await CreateEditableReportAsync(admin, inlineEdit: true);

            // The sheet takes the sub-report title Sales. Id 3 is updated to 15 and the keyless
            // row is inserted.
            var result = await ImportAsync(admin, report, "sales.xlsx", Workbook("Sales", new[] { "Id", "Region", "Amount" }, new[] { "3", "North", "15" }, new[] { "", "East", "50" }));

            Assert.Equal((1L, 1L, 0), ((long)result["rowsInserted"], (long)result["rowsUpdated"], result["errors"].Count()));
            Assert.Equal(new[] { "North 30", "South 20", "North 15", "East 50" }, ReadSales(report.ConnectionString));
        }

        [Fact]
        public async Task FileWithoutAColumnOfTheReportIsReportedRowByRow()
        {
            var admin = await server.SignInAsync();
            var report = await CreateEditableReportAsync(admin, inlineEdit: true);

            // Zone is not a report column, so the single row has no data to write and is expected
            // to be skipped.
            var result = await ImportAsync(admin, report, "sales.csv", Encoding.UTF8.GetBytes("Id,Zone\n1,West\n"));

            Assert.Equal(1L, (long)result["rowsSkipped"]);
            // Errors come back as serialised tuples, with the message in item2.
            Assert.Equal("No data found", (string)result["errors"].Single()["item2"]);
            Assert.Equal("North 30", ReadSales(report.ConnectionString)[0]);
        }

        private static async Task<JObject> ImportAsync(HttpClient browser, EditableReport report, string fileName, byte[] file)
        {
            // With insertOnly false, rows whose key exists are updated, as the CSV and Excel tests
            // expect.
            var form = new MultipartFormDataContent
            {
                { new StringContent(report.SubReportId.ToString()), "subReportId" },
                { new StringContent("false"), "insertOnly" },
                { new StringContent("true"), "continueOnError" },
                { new ByteArrayContent(file), "file", fileName }
            };
            // reportId travels in the query string, subReportId in the form body.
            var response = await browser.PostAsync("/DataImport/ImportData?reportId=" + report.Id, form);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// An .xlsx workbook of one sheet, the first row its header.
        /// </summary>
        private static byte[] Workbook(string sheetName, params string[][] rows)
        {
            var stream = new MemoryStream();
            using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                var workbook = document.AddWorkbookPart();
                workbook.Workbook = new Workbook(new Sheets());
                var worksheet = workbook.AddNewPart<WorksheetPart>();
                // Cell references are the letter 'A' plus the column index and a 1-based row
                // number, so this covers up to 26 columns. Every value is written as a plain
                // string cell.
                worksheet.Worksheet = new Worksheet(new SheetData(rows.Select((row, r) => new Row(row.Select((value, c) =>
                    new Cell { CellReference = (char)('A' + c) + (r + 1).ToString(), DataType = CellValues.String, CellValue = new CellValue(value) })))));
                // The sheet is linked to its worksheet part by relationship id and given the
                // requested name.
                workbook.Workbook.Sheets.Append(new Sheet { Id = workbook.GetIdOfPart(worksheet), SheetId = 1, Name = sheetName });
            }
            // The bytes are read after the document is disposed, once the package has been written
            // to the stream.
            return stream.ToArray();
        }

        private static async Task<JObject> PostAsync(HttpClient browser, string url, EditableReport report, params (string, string)[] fields)
        {
            // reportId and subReportId are set first. A field with the same key replaces them,
            // since the dictionary indexer overwrites.
            var form = new Dictionary<string, string> { ["reportId"] = report.Id.ToString(), ["subReportId"] = report.SubReportId.ToString() };
            foreach (var (key, value) in fields)
            {
                form[key] = value;
            }
            var response = await browser.PostAsync(url, new FormUrlEncodedContent(form));
            // Each endpoint used here is expected to reply with JSON; any other reply makes
            // JObject.Parse throw.
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        private (string, string, long?) LastAudit(long subReportId)
        {
            using (var scope = server.Services.CreateScope())
            {
                // The entry with the highest Id is the latest event; Last throws if the sub-report
                // has none.
                var log = scope.ServiceProvider.GetRequiredService<IUnitOfWork>().Repository.Get<DataAuditLog>(a => a.SubReportId == subReportId).OrderBy(a => a.Id).Last();
                return (log.EventType, log.NewValue, log.RowsAffected);
            }
        }

        private static string[] ReadSales(string connectionString)
        {
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // Each row becomes "Region Amount", e.g. "North 30", ordered by Id to match the
                // expected arrays.
                command.CommandText = "select Region || ' ' || Amount from Sales order by Id";
                var rows = new List<string>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(reader.GetString(0));
                    }
                }
                return rows.ToArray();
            }
        }

        /// <summary>
        /// Runs the report as GetReport does after the licence filter and returns its table.
        /// </summary>
        private async Task<string> GetReportHtmlAsync(long reportId)
        {
            using (var scope = server.CreateAdminRequestScope())
            {
                // The controller is built from the scope's services. Its HttpContext is the admin
                // request held by the accessor.
                var controller = ActivatorUtilities.CreateInstance<ReportGeneratorController>(scope.ServiceProvider);
                controller.ControllerContext = new ControllerContext { HttpContext = scope.ServiceProvider.GetRequiredService<Microsoft.AspNetCore.Http.IHttpContextAccessor>().HttpContext };
                // An empty parameter collection runs the report unfiltered; the id is narrowed to
                // int for the view model.
                var result = await controller.GetReport(new ReportParametersViewModel { ReportId = (int)reportId, GeneratorId = 1, Parameters = new ParameterCollection<ReportParameterViewModel>() });
                var model = (ReportResultViewModel)Assert.IsType<JsonNetResult>(result).Data;
                Assert.Null(model.ErrorMessage);
                // The report has one sub-report, so exactly one output is expected.
                return Assert.Single(model.Report).Html;
            }
        }

        /// <summary>
        /// The ids and connection string the tests need: the report id for posts, the sub-report id
        /// for forms and audit lookups, and the database for ReadSales.
        /// </summary>
        public class EditableReport
        {
            public long Id;
            public long SubReportId;
            public string ConnectionString;
        }

        /// <summary>
        /// A data source over a new Sales table and a report of one sub-report whose rows can be
        /// edited, inserted, deleted and imported by the key Id.
        /// </summary>
        private async Task<EditableReport> CreateEditableReportAsync(HttpClient admin, bool inlineEdit)
        {
            // Each report gets a database of its own, so edits never reach another test's rows.
            var report = new EditableReport { ConnectionString = TestData.CreateSalesDatabase() };
            // The default Guid format keeps the data source name unique on the shared server.
            var name = "Sales " + Guid.NewGuid();
            await SendAsync(admin, "/api/DataSources", new { Name = name, Provider = "Sqlite", IsAdvancedMode = true, Value = report.ConnectionString });
            // The data source id is found by its unique name in the list.
            var dataSourceId = (long)JArray.Parse(await admin.GetStringAsync("/api/DataSources")).Single(d => (string)d["name"] == name)["id"];
            var root = JObject.Parse(await admin.GetStringAsync("/ReportTree/GetReportTree?permission=Run&includeSavedReports=false"));
            // One anonymous object carries the flags shared by Region and Amount; Id gets only the
            // key and import flags.
            var column = new { EditorType = "String", IsEditable = true, IsInsertable = true, IsImportable = true };
            var saved = await SendAsync(admin, "/ReportDesigner/SaveReport", new
            {
                GeneratorId = 1,
                ParentTreeNodeId = (long)root["Id"],
                ReportTitle = "Sales table",
                SubReports = new[]
                {
                    new
                    {
                        SubReportTitle = "Sales", ConnectionStringId = dataSourceId, SqlCommandType = "Text", SqlQuery = "select Id, Region, Amount from Sales order by Id",
                        AllowDataEdit = true, AllowDataDelete = true, AllowDataImport = true, InlineEdit = inlineEdit, ImportTableName = "Sales", ImportPkFieldName = "Id",
                        OutputColumns = new object[]
                        {
                            new { Name = "Id", IsPrimaryKey = true, IsImportable = true, DisplayOrder = 1 },
                            new { Name = "Region", column.EditorType, column.IsEditable, column.IsInsertable, column.IsImportable, DisplayOrder = 2 },
                            new { Name = "Amount", column.EditorType, column.IsEditable, column.IsInsertable, column.IsImportable, DisplayOrder = 3 }
                        }
                    }
                }
            });
            // The designer's reply gives the report id. The sub-report id is read from the
            // repository, and Single fails unless there is exactly one.
            report.Id = (long)saved["id"];
            using (var scope = server.Services.CreateScope())
            {
                report.SubReportId = scope.ServiceProvider.GetRequiredService<IUnitOfWork>().Repository.GetReport(report.Id).SubReports.Single().Id;
            }
            return report;
        }

        private static async Task<JObject> SendAsync(HttpClient client, string url, object body)
        {
            // Posts the body as UTF-8 JSON and parses the JSON reply.
            var response = await client.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }
    }
}
