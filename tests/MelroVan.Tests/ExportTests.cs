/*
 * End-to-end tests of exports and of each user's report state, sent through the server's HTTP
 * endpoints. Each test creates its own Sales report with ReportSetup, posts the same fields the
 * parameter page posts, and checks the returned file or JSON. The fields are built by the two Form
 * overloads; PostFormAsync first swaps the region's display text for its option value. The tests
 * cover Excel and CSV exports, saved reports and who may change them, file-name templates, columns
 * a user hid, table layouts and user charts. SubReportId reads the database directly through a
 * scope of the server's services, and SavedTitleAsync finds a saved report in the report tree.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelroVan.Tests
{
    /// <summary>
    /// Exports, saved reports, personal columns and layouts and charts, as a signed-in user.
    /// </summary>
    [Collection("Server")]
    public class ExportTests
    {
        /// <summary>
        /// This is the query of a second sub-report. Totals per region are North 30 + 10 = 40 and
        /// South 20.
        /// </summary>
        private const string TotalsQuery = "select Region, sum(Amount) as Total from Sales group by Region order by Region";

        private readonly ServerFixture server;

        public ExportTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task ExcelExportHasASheetPerSubReportWithTheMatchingRows()
        {
            var admin = await server.SignInAsync();
            // With TotalsQuery the report gets a second sub-report, and the export is expected to
            // name its sheet "Sales 2".
            var reportId = await ReportSetup.CreateSalesReportAsync(admin, TotalsQuery);

            // North with a minimum of 15 leaves only North 30 in the first sub-report. The totals
            // query has no parameters, so both of its rows remain.
            var response = await PostFormAsync(admin, "/ReportGenerator/ExportToExcel", reportId, "North", "15");

            // The fileDownload=true cookie comes back on the export response.
            Assert.Contains(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith("fileDownload=true"));
            using (var document = SpreadsheetDocument.Open(new MemoryStream(await response.Content.ReadAsByteArrayAsync()), false))
            {
                var workbook = document.WorkbookPart;
                // The sheets are sorted by name, so the assertions do not depend on their order in
                // the workbook.
                var sheets = workbook.Workbook.Descendants<Sheet>().OrderBy(s => s.Name.Value).ToList();
                Assert.Equal(new[] { "Sales", "Sales 2" }, sheets.Select(s => s.Name.Value));
                // Each row is flattened to the text of its cells joined with commas, so that a
                // header row reads "Region,Amount".
                var rows = sheets.Select(s => ((WorksheetPart)workbook.GetPartById(s.Id)).Worksheet.Descendants<Row>()
                    .Select(r => string.Join(",", r.Elements<Cell>().Select(c => c.CellValue.Text))).ToList()).ToList();
                Assert.Equal(new[] { "Region,Amount", "North,30" }, rows[0]);
                Assert.Equal(new[] { "Region,Total", "North,40", "South,20" }, rows[1]);
            }
        }

        [Fact]
        public async Task ExcelExportHidesTheHiddenColumnAfterAColumnTheUserHid()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var config = JObject.Parse(await admin.GetStringAsync("/ReportDesigner/GetReportConfiguration?reportId=" + reportId));
            // The designer hides Amount, and the user then hides Region at 295. Region drops out
            // of the export, Amount moves to column 1, and the designer's hidden flag has to
            // follow it there.
            config["SubReports"][0]["OutputColumns"] = new JArray(JObject.FromObject(new { Name = "Amount", IsHidden = true }));
            await ReportSetup.Send(admin, "/ReportDesigner/SaveReport", config);
            await admin.PostAsync("/ReportGenerator/HideColumn", Form(("reportId", reportId.ToString()), ("subReportId", SubReportId(reportId).ToString()), ("columnName", "Region")));

            var response = await PostFormAsync(admin, "/ReportGenerator/ExportToExcel", reportId, "North", "");

            using (var document = SpreadsheetDocument.Open(new MemoryStream(await response.Content.ReadAsByteArrayAsync()), false))
            {
                // Single at both levels: the export has one worksheet and one column definition.
                var column = document.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Column>().Single();
                // Min and Max of 1 mean the definition covers only the first column, and Hidden
                // must be set.
                Assert.Equal((1u, 1u, true), (column.Min.Value, column.Max.Value, column.Hidden.Value));
            }
        }

        [Fact]
        public async Task CsvExportOfOneSubReportIsAFileAndOfTwoAZip()
        {
            var admin = await server.SignInAsync();
            var single = await ReportSetup.CreateSalesReportAsync(admin);
            var twoSubReports = await ReportSetup.CreateSalesReportAsync(admin, TotalsQuery);

            // The single-sub-report report is exported as a plain CSV file, and the report with
            // two sub-reports as a zip holding one CSV for each.
            var csv = await PostFormAsync(admin, "/ReportGenerator/ExportToCsv", single, "North", "");
            var zip = await PostFormAsync(admin, "/ReportGenerator/ExportToCsv", twoSubReports, "South", "");

            Assert.Equal("text/csv", csv.Content.Headers.ContentType.MediaType);
            // TrimStart removes a leading byte-order mark. Lines end with CRLF, and with no
            // minimum both North rows are there, 10 before 30.
            Assert.Equal("Region,Amount\r\nNorth,10\r\nNorth,30\r\n", (await csv.Content.ReadAsStringAsync()).TrimStart('\uFEFF'));
            Assert.Equal("application/zip", zip.Content.Headers.ContentType.MediaType);
            using (var archive = new ZipArchive(await zip.Content.ReadAsStreamAsync()))
            {
                Assert.Equal(new[] { "Sales 2.csv", "Sales.csv" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
                // The South filter applies only to the Sales sub-report; the totals entry still
                // has both regions.
                Assert.Equal("Region,Amount\r\nSouth,20\r\n", ReadEntry(archive.GetEntry("Sales.csv")));
                Assert.Equal("Region,Total\r\nNorth,40\r\nSouth,20\r\n", ReadEntry(archive.GetEntry("Sales 2.csv")));
            }
        }

        [Fact]
        public async Task CsvExportWithAnOptionalParameterNotPostedHasTheRowsOfNoValue()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var north = await ReportSetup.RegionOptionAsync(admin, reportId, "North");

            // Unlike Form(reportId, ...), the MinAmount field is left out entirely here, and the
            // result must match an empty minimum: both North rows.
            var csv = await admin.PostAsync("/ReportGenerator/ExportToCsv", Form(("ReportId", reportId.ToString()), ("GeneratorId", "1"), ("Parameters[Region].value", north)));

            Assert.Equal("Region,Amount\r\nNorth,10\r\nNorth,30\r\n", (await csv.Content.ReadAsStringAsync()).TrimStart('\uFEFF'));
        }

        [Fact]
        public async Task CsvExportOfAReportOnAnOdbcDataSourceHasOnlyTheMatchingRows()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var name = "ODBC " + reportId;
            // The connection string names the SQLite3 ODBC driver and a file path directly, so no
            // DSN is needed; the prefix is stripped to leave the path.
            await ReportSetup.Send(admin, "/api/DataSources", new { Name = name, Provider = "ODBC", IsAdvancedMode = true, Value = "Driver=SQLite3;Database=" + TestData.CreateSalesDatabase().Substring("Data Source=".Length) });
            var config = JObject.Parse(await admin.GetStringAsync("/ReportDesigner/GetReportConfiguration?reportId=" + reportId));
            config["SubReports"][0]["ConnectionStringId"] = JArray.Parse(await admin.GetStringAsync("/api/DataSources")).Single(d => (string)d["name"] == name)["id"];
            await ReportSetup.Send(admin, "/ReportDesigner/SaveReport", config);

            var csv = await PostFormAsync(admin, "/ReportGenerator/ExportToCsv", reportId, "North", "15");

            // The ODBC path must apply the parameters too: North with a minimum of 15 leaves only
            // 30.
            Assert.Equal("Region,Amount\r\nNorth,30\r\n", (await csv.Content.ReadAsStringAsync()).TrimStart('\uFEFF'));
        }

        [Fact]
        public async Task ExportIsRefusedByTheLicenceFilterForAUserOtherThanAdmin()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            // The new user is created by the admin and signed in on a separate client.
            var exporter = await server.SignInNewUserAsync(admin, "exporter" + reportId);

            var response = await exporter.PostAsync("/ReportGenerator/ExportToCsv", Form(reportId));

            // The licence filter turns the export down with status 500 and a message in the body.
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("The license is missing.", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SavedReportKeepsItsValuesInTheTreeAndIsRenamedAndDeleted()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var south = await ReportSetup.RegionOptionAsync(admin, reportId, "South");

            // Saving posts the parameter values along with ReportTitle, and the JSON reply carries
            // the new saved report's id as userReportId.
            var saved = JObject.Parse(await (await admin.PostAsync("/ReportGenerator/SaveReport", Form(reportId, south, "12", ("ReportTitle", "South sales")))).Content.ReadAsStringAsync());
            var savedId = (long)saved["userReportId"];
            // Opening the parameter page with the saved id shows South selected and 12 filled in.
            var form = await admin.GetStringAsync("/ReportGenerator/GetReportParameters?reportId=" + savedId);
            Assert.Matches("<option selected=\"selected\" value=\"[^\"]+\">South</option>", form);
            Assert.Contains("name=\"Parameters[MinAmount].value\" type=\"text\" value=\"12\"", form);
            Assert.Equal("South sales", await SavedTitleAsync(admin, reportId, savedId));

            await admin.PostAsync("/ReportGenerator/SetReportTitle", Form(("savedReportId", savedId.ToString()), ("title", "Southern sales")));
            Assert.Equal("Southern sales", await SavedTitleAsync(admin, reportId, savedId));
            // ${Param.Region} is filled with the parameter's display text, so posting South's
            // option value gives the file name "Sales of South.csv".
            await admin.PostAsync("/ReportGenerator/SetReportFileName", Form(("savedReportId", savedId.ToString()), ("fileName", "Sales of ${Param.Region}")));
            var export = await admin.PostAsync("/ReportGenerator/ExportToCsv", Form(savedId, south));
            Assert.Equal("Sales of South.csv", export.Content.Headers.ContentDisposition.FileName);

            await admin.PostAsync("/ReportGenerator/DeleteSavedReport", Form(("savedReportId", savedId.ToString())));
            // Once deleted, the saved report is gone from the tree, so the lookup gives null.
            Assert.Null(await SavedTitleAsync(admin, reportId, savedId));
        }

        [Fact]
        public async Task SavedReportOfAnotherUserIsNeitherRenamedNorDeleted()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var saved = JObject.Parse(await (await admin.PostAsync("/ReportGenerator/SaveReport", Form(reportId, "", "", ("ReportTitle", "Admin sales")))).Content.ReadAsStringAsync());
            // The field is built once as a tuple so it can be passed straight to Form at 401 and
            // 403.
            var savedId = ("savedReportId", ((long)saved["userReportId"]).ToString());
            var other = await server.SignInNewUserAsync(admin, "other" + reportId);

            var renamed = JObject.Parse(await (await other.PostAsync("/ReportGenerator/SetReportTitle", Form(savedId, ("title", "Other sales")))).Content.ReadAsStringAsync());
            // Saving again over the admin's saved id, as another user, has to fail as well.
            var resaved = JObject.Parse(await (await other.PostAsync("/ReportGenerator/SaveReport", Form((long)saved["userReportId"], "", "", ("ReportTitle", "Other sales")))).Content.ReadAsStringAsync());
            var deleted = JObject.Parse(await (await other.PostAsync("/ReportGenerator/DeleteSavedReport", Form(savedId))).Content.ReadAsStringAsync());

            Assert.Equal("fail", (string)renamed["status"]);
            Assert.Equal("fail", (string)resaved["status"]);
            Assert.False((bool)deleted["success"]);
            // The other user's attempts leave the admin's title unchanged.
            Assert.Equal("Admin sales", await SavedTitleAsync(admin, reportId, (long)saved["userReportId"]));
        }

        [Fact]
        public async Task ExportFileNameTakesTheCurrentUser()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var north = await ReportSetup.RegionOptionAsync(admin, reportId, "North");
            var saved = JObject.Parse(await (await admin.PostAsync("/ReportGenerator/SaveReport", Form(reportId, north, "", ("ReportTitle", "My sales")))).Content.ReadAsStringAsync());
            // Casting the JSON number to string gives the id's text for the form field.
            await admin.PostAsync("/ReportGenerator/SetReportFileName", Form(("savedReportId", (string)saved["userReportId"]), ("fileName", "Sales of ${Param.CURRENT_USER}")));

            var export = await admin.PostAsync("/ReportGenerator/ExportToCsv", Form((long)saved["userReportId"], north));

            // ${Param.CURRENT_USER} becomes the name of the signed-in user.
            Assert.Equal("Sales of admin.csv", export.Content.Headers.ContentDisposition.FileName);
        }

        [Fact]
        public async Task HiddenColumnStaysHiddenForTheUserUntilTheReportIsReset()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var subReportId = SubReportId(reportId);

            // A hidden column belongs to this user and this sub-report; ResetUserReport at 434
            // brings it back.
            await admin.PostAsync("/ReportGenerator/HideColumn", Form(("reportId", reportId.ToString()), ("subReportId", subReportId.ToString()), ("columnName", "Amount")));
            var hidden = await (await PostFormAsync(admin, "/ReportGenerator/ExportToCsv", reportId, "North", "")).Content.ReadAsStringAsync();
            await admin.PostAsync("/ReportGenerator/ResetUserReport", Form(("reportId", reportId.ToString())));
            var shown = await (await PostFormAsync(admin, "/ReportGenerator/ExportToCsv", reportId, "North", "")).Content.ReadAsStringAsync();

            // With Amount hidden, only the Region column is left in the CSV.
            Assert.Equal("Region\r\nNorth\r\nNorth\r\n", hidden.TrimStart('\uFEFF'));
            Assert.StartsWith("Region,Amount\r\n", shown.TrimStart('\uFEFF'));
        }

        [Fact]
        public async Task SavedReportTakesTheUserHiddenColumns()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var north = await ReportSetup.RegionOptionAsync(admin, reportId, "North");
            await admin.PostAsync("/ReportGenerator/HideColumn", Form(("reportId", reportId.ToString()), ("subReportId", SubReportId(reportId).ToString()), ("columnName", "Amount")));

            // The saved report is taken while Amount is hidden, so exporting the saved report
            // keeps Amount hidden.
            var saved = await admin.PostAsync("/ReportGenerator/SaveReport", Form(reportId, north, "", ("ReportTitle", "North regions")));
            var savedId = (long)JObject.Parse(await saved.Content.ReadAsStringAsync())["userReportId"];
            var export = await admin.PostAsync("/ReportGenerator/ExportToCsv", Form(savedId, north));

            Assert.Equal("Region\r\nNorth\r\nNorth\r\n", (await export.Content.ReadAsStringAsync()).TrimStart('\uFEFF'));
        }

        [Fact]
        public async Task UserTableAndLayoutAreReadBack()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var subReportId = SubReportId(reportId);

            // Table and layout data are stored as plain strings and must come back unchanged under
            // "result".
            await admin.PostAsync("/ReportGenerator/SaveUserTable", Form(("subReportId", subReportId.ToString()), ("tableData", "{\"order\":[1]}")));
            await admin.PostAsync("/ReportGenerator/SaveUserLayout", Form(("subReportId", subReportId.ToString()), ("layoutData", "{\"tab\":0}")));

            Assert.Equal("{\"order\":[1]}", (string)JObject.Parse(await admin.GetStringAsync("/ReportGenerator/GetUserTable?subReportId=" + subReportId))["result"]);
            Assert.Equal("{\"tab\":0}", (string)JObject.Parse(await admin.GetStringAsync("/ReportGenerator/GetUserLayout?subReportId=" + subReportId))["result"]);
        }

        [Fact]
        public async Task UserChartOverridesTheReportChartUntilDeleted()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var subReportId = SubReportId(reportId);
            var ids = new[] { ("reportId", reportId.ToString()), ("subReportId", subReportId.ToString()) };
            var chartUrl = $"/Chart/GetUserChart?reportId={reportId}&subReportId={subReportId}";

            // The chart page itself has to load before the chart calls are made.
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/Chart/Index")).StatusCode);
            // SaveChart sets the report's chart, bar, and SaveUserChart sets this user's chart,
            // pie. GetUserChart prefers the user's chart and says so through hasUserChart; after
            // DeleteUserChart it falls back to bar.
            await admin.PostAsync("/Chart/SaveChart", Form(ids.Append(("chartData", "{\"type\":\"bar\"}")).ToArray()));
            await admin.PostAsync("/Chart/SaveUserChart", Form(ids.Append(("chartData", "{\"type\":\"pie\"}")).ToArray()));
            var userChart = JObject.Parse(await admin.GetStringAsync(chartUrl));
            await admin.PostAsync("/Chart/DeleteUserChart", Form(ids));
            var reportChart = JObject.Parse(await admin.GetStringAsync(chartUrl));

            Assert.Equal("{\"type\":\"pie\"}", (string)userChart["chartData"]);
            Assert.True((bool)userChart["hasUserChart"]);
            Assert.Equal("{\"type\":\"bar\"}", (string)reportChart["chartData"]);
            Assert.False((bool)reportChart["hasUserChart"]);
        }

        [Fact]
        public async Task ReportChartShowsForAUserWhoKeptOnlyATableLayout()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var subReportId = SubReportId(reportId);

            // The user saves only a table layout and no chart, and that per-user state must not
            // hide the report's bar chart.
            await admin.PostAsync("/Chart/SaveChart", Form(("reportId", reportId.ToString()), ("subReportId", subReportId.ToString()), ("chartData", "{\"type\":\"bar\"}")));
            await admin.PostAsync("/ReportGenerator/SaveUserTable", Form(("subReportId", subReportId.ToString()), ("tableData", "{\"order\":[1]}")));
            var chart = JObject.Parse(await admin.GetStringAsync($"/Chart/GetUserChart?reportId={reportId}&subReportId={subReportId}"));

            Assert.Equal("{\"type\":\"bar\"}", (string)chart["chartData"]);
            Assert.False((bool)chart["hasUserChart"]);
        }

        /// <summary>
        /// Each tuple becomes one url-encoded form field, in the given order, and duplicate names
        /// are kept.
        /// </summary>
        private static FormUrlEncodedContent Form(params (string, string)[] fields)
        {
            return new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));
        }

        /// <summary>
        /// The field names are the ones the parameter page posts, with GeneratorId fixed at "1".
        /// Empty defaults post blank values, and any extra fields are added at the end.
        /// </summary>
        private static FormUrlEncodedContent Form(long reportId, string region = "", string minAmount = "", params (string, string)[] more)
        {
            return Form(new[] { ("ReportId", reportId.ToString()), ("GeneratorId", "1"), ("Parameters[Region].value", region), ("Parameters[MinAmount].value", minAmount) }.Concat(more).ToArray());
        }

        /// <summary>
        /// region is display text such as "North" and is turned into the option value before
        /// posting; any status other than 200 fails the test at once.
        /// </summary>
        private static async Task<HttpResponseMessage> PostFormAsync(HttpClient browser, string url, long reportId, string region, string minAmount)
        {
            var response = await browser.PostAsync(url, Form(reportId, await ReportSetup.RegionOptionAsync(browser, reportId, region), minAmount));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response;
        }

        /// <summary>
        /// The id is read from the database through a scoped unit of work. Single expects a report
        /// with exactly one sub-report, so calling this on a report that has two would throw.
        /// </summary>
        private long SubReportId(long reportId)
        {
            using (var scope = server.Services.CreateScope())
            {
                return scope.ServiceProvider.GetRequiredService<IUnitOfWork>().Repository.Get<SubReport>(s => s.ReportId == reportId).Single().Id;
            }
        }

        /// <summary>
        /// The tree is fetched with saved reports included, and every JSON object in it is searched
        /// for a ReportId equal to the saved id; the result is null when none is found.
        /// </summary>
        private static async Task<string> SavedTitleAsync(HttpClient browser, long reportId, long savedId)
        {
            var tree = JObject.Parse(await browser.GetStringAsync("/ReportTree/GetReportTree?permission=Run&includeSavedReports=true"));
            return (string)tree.Descendants().OfType<JObject>().FirstOrDefault(n => (long?)n["ReportId"] == savedId)?["Title"];
        }

        /// <summary>
        /// The entry is read as text, and a leading byte-order mark is removed so it compares like
        /// the plain CSV.
        /// </summary>
        private static string ReadEntry(ZipArchiveEntry entry)
        {
            using (var reader = new StreamReader(entry.Open()))
            {
                return reader.ReadToEnd().TrimStart('\uFEFF');
            }
        }
    }
}
