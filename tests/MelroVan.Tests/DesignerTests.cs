/*
 * Drives the report server over HTTP, as a signed-in browser does, through the ReportDesigner and
 * ReportTree endpoints. It checks saving, reading, downloading, uploading and versioning of report
 * definitions, the permission checks, and folder moves. Each test signs in through the shared
 * ServerFixture and makes its own report with ReportSetup, then chains calls whose JSON replies
 * feed the next request. The Get, Post and PostForm helpers fail on any non-success status.
 * VersionIds skips HTTP and reads the audit log from the server's own services.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelroVan.Tests
{
    /// <summary>
    /// Designing reports and arranging the report tree, as a signed-in administrator.
    /// </summary>
    [Collection("Server")]
    public class DesignerTests
    {
        /// <summary>
        /// One server and one application database are shared by every test in the "Server"
        /// collection, so each test creates its own reports and uses report ids to keep names
        /// unique.
        /// </summary>
        private readonly ServerFixture server;

        public DesignerTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task ReportIsSavedReadDownloadedUploadedAndVersioned()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            // This is the configuration as ReportSetup saved it: one sub-report "Sales" and the
            // parameters Region and MinAmount.
            var config = JObject.Parse(await Get(admin, "/ReportDesigner/GetReportConfiguration?reportId=" + reportId));
            var sales = (JObject)config["SubReports"][0];
            sales["OutputColumns"] = new JArray(JObject.FromObject(new { Name = "Amount", DisplayName = "Sum" }));
            // The second sub-report reuses the first one's data source, so the saved report has
            // two sub-reports over one connection.
            var totals = JObject.FromObject(new { SubReportTitle = "Totals", ConnectionStringId = (long)sales["ConnectionStringId"], SqlCommandType = "Text", SqlQuery = "select sum(Amount) as Total from Sales" });
            config["SubReports"] = new JArray(sales, totals);
            await Post(admin, "/ReportDesigner/SaveReport", config);

            var saved = JObject.Parse(await Get(admin, "/ReportDesigner/GetReportConfiguration?reportId=" + reportId));
            // Sub-reports keep their order, the new column label is stored, and the parameters
            // from ReportSetup come back unchanged.
            Assert.Equal(new[] { "Sales", "Totals" }, saved["SubReports"].Select(s => (string)s["SubReportTitle"]));
            Assert.Equal("Sum", (string)saved["SubReports"][0]["OutputColumns"][0]["DisplayName"]);
            Assert.Equal(new[] { "Region", "MinAmount" }, saved["Parameters"].Select(p => (string)p["Name"]));
            Assert.Contains("Sales by region", await Get(admin, "/ReportDesigner/GetReportDesigner?reportId=" + reportId));
            // The parent id from the saved configuration is passed on, so a blank report form
            // opens under the same folder.
            Assert.Contains("New Report", await Get(admin, "/ReportDesigner/CreateReport?parentTreeNodeId=" + saved["ParentTreeNodeId"]));

            // The file as another server exports it, where the data source has another id.
            var definition = JObject.Parse(await Get(admin, "/ReportDesigner/DownloadReport?reportId=" + reportId));
            // The real id is kept so the test can check that the upload puts it back in place of
            // 99999 everywhere.
            var dataSourceId = (long)definition["Connections"][0]["Id"];
            definition["Connections"][0]["Id"] = 99999;
            foreach (var subReport in definition["Report"]["SubReports"]) subReport["ConnectionStringId"] = 99999;
            var region = definition["Report"]["ReportParams"][0];
            // Region's PossibleValues is a JSON string in the downloaded file, so its id is
            // replaced as text; for example, "ConnectionStringId":12 becomes
            // "ConnectionStringId":99999.
            region["PossibleValues"] = ((string)region["PossibleValues"]).Replace("\"ConnectionStringId\":" + dataSourceId, "\"ConnectionStringId\":99999");
            // The definition is sent as a multipart file field named "file".
            var upload = new MultipartFormDataContent { { new StringContent(definition.ToString()), "file", "report.json" } };
            var uploaded = JObject.Parse(await (await admin.PostAsync("/ReportDesigner/UploadReport", upload)).Content.ReadAsStringAsync());
            // In the reply, the parameter's PossibleValues comes back as an object, and every
            // sub-report points at the local data source again.
            Assert.Equal(dataSourceId, (long)uploaded["Parameters"][0]["PossibleValues"]["ConnectionStringId"]);
            Assert.All(uploaded["SubReports"], s => Assert.Equal(dataSourceId, (long)s["ConnectionStringId"]));
            // ReportId is set to 0 and the title is changed before SaveReport, and the id in its
            // reply is read as the copy's id.
            uploaded["ReportId"] = 0;
            uploaded["ReportTitle"] = "Uploaded sales";
            var copyId = (long)(await Post(admin, "/ReportDesigner/SaveReport", uploaded))["id"];
            var copy = JObject.Parse(await Get(admin, "/ReportDesigner/GetReportConfiguration?reportId=" + copyId));
            Assert.Equal(new[] { "Sales", "Totals" }, copy["SubReports"].Select(s => (string)s["SubReportTitle"]));

            // Audit ids ascend, so versions[0] is the definition as ReportSetup first saved it,
            // with the single sub-report "Sales" and no "Totals" yet.
            var versions = VersionIds(reportId);
            var first = await Get(admin, "/ReportDesigner/DownloadReportVersion?reportDefinitionAuditId=" + versions[0]);
            Assert.Single(JObject.Parse(first)["Report"]["SubReports"]);
        }

        [Fact]
        public async Task UserWithoutDesignPermissionGetsNoConfigurationSavesNothingAndDownloadsNothing()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var config = JObject.Parse(await Get(admin, "/ReportDesigner/GetReportConfiguration?reportId=" + reportId));
            // The user is created without roles, and its name includes the report id so it stays
            // unique in the shared database.
            var user = await server.SignInNewUserAsync(admin, "designer" + reportId);
            // The title is changed so the last assertion can tell whether the forbidden save went
            // through.
            config["ReportTitle"] = "Renamed";

            // These calls use the client directly instead of Get and Post, because those helpers
            // would fail the test on the 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/ReportDesigner/GetReportConfiguration?reportId=" + reportId)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync("/ReportDesigner/SaveReport", new StringContent(config.ToString(), Encoding.UTF8, "application/json"))).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/ReportDesigner/DownloadReport?reportId=" + reportId)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/ReportDesigner/DownloadReportVersion?reportDefinitionAuditId=" + VersionIds(reportId)[0])).StatusCode);
            Assert.Equal("Sales by region", (string)JObject.Parse(await Get(admin, "/ReportDesigner/GetReportConfiguration?reportId=" + reportId))["ReportTitle"]);
        }

        [Fact]
        public async Task NumberParameterWithoutPossibleValuesGetsItsInput()
        {
            var admin = await server.SignInAsync();
            var config = JObject.Parse(await Get(admin, "/ReportDesigner/GetReportConfiguration?reportId=" + await ReportSetup.CreateSalesReportAsync(admin)));
            // With ReportId set to 0, saving produces a separate report whose only parameter is
            // Limit, a Number with no PossibleValues.
            config["ReportId"] = 0;
            config["Parameters"] = JArray.FromObject(new[] { new { Name = "Limit", Type = "Number" } });
            var reportId = (long)(await Post(admin, "/ReportDesigner/SaveReport", config))["id"];

            var form = await Get(admin, "/ReportGenerator/GetReportParameters?reportId=" + reportId);

            // The generated form must still contain an input field named after the parameter.
            Assert.Contains("name=\"Parameters[Limit].value\"", form);
        }

        [Fact]
        public async Task TreeNodesAreCreatedRenamedMovedAndDeleted()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var root = JObject.Parse(await Get(admin, "/ReportTree/GetReportTree?permission=Run&includeSavedReports=false"));
            // CreateNode replies with the negation of the Id that the tree, RenameNode,
            // DeleteNodeById and CreateNode's parentNodeId use; MoveNode's parentId takes the
            // reply's form back.
            var folderId = -(long)(await PostForm(admin, "/ReportTree/CreateNode", ("parentNodeId", root["Id"]), ("title", "Quarterly")))["id"];

            await PostForm(admin, "/ReportTree/RenameNode", ("nodeId", folderId), ("newName", "Yearly " + reportId));
            Assert.True((bool)(await PostForm(admin, "/ReportTree/MoveNode", ("nodeId", reportId), ("parentId", -folderId)))["success"]);
            var folder = JObject.Parse(await Get(admin, "/ReportTree/GetReportTree?permission=Run&includeSavedReports=false"))["Children"]
                .Single(n => (long)n["Id"] == folderId);
            Assert.Equal("Yearly " + reportId, (string)folder["Title"]);
            Assert.Equal(reportId, (long)folder["Children"].Single()["ReportId"]);

            await PostForm(admin, "/ReportTree/DeleteNodeByReportId", ("reportId", reportId));
            await PostForm(admin, "/ReportTree/DeleteNodeById", ("nodeId", folderId));
            var tree = await Get(admin, "/ReportTree/GetReportTree?permission=Run&includeSavedReports=false");
            Assert.DoesNotContain("Yearly " + reportId, tree);
            // The trailing comma stops a node of report 57 from matching when the report id is 5.
            Assert.DoesNotContain("\"ReportId\":" + reportId + ",", tree);
        }

        [Fact]
        public async Task FolderIsNotMovedIntoItsOwnSubfolder()
        {
            var admin = await server.SignInAsync();
            var root = JObject.Parse(await Get(admin, "/ReportTree/GetReportTree?permission=Run&includeSavedReports=false"));
            var folderId = -(long)(await PostForm(admin, "/ReportTree/CreateNode", ("parentNodeId", root["Id"]), ("title", "Outer")))["id"];
            var subfolderId = -(long)(await PostForm(admin, "/ReportTree/CreateNode", ("parentNodeId", folderId), ("title", "Inner")))["id"];

            // Moving Outer under its own child Inner, or under itself, must be refused through
            // success false rather than an error status, because PostForm requires a success
            // status.
            Assert.False((bool)(await PostForm(admin, "/ReportTree/MoveNode", ("nodeId", -folderId), ("parentId", -subfolderId)))["success"]);
            Assert.False((bool)(await PostForm(admin, "/ReportTree/MoveNode", ("nodeId", -folderId), ("parentId", -folderId)))["success"]);
        }

        /// <summary>
        /// Reads the audit entries from the repository inside a scope of its own, which is disposed
        /// after the array is built; the oldest version comes first.
        /// </summary>
        private long[] VersionIds(long reportId)
        {
            using (var scope = server.Services.CreateScope())
            {
                return scope.ServiceProvider.GetRequiredService<IUnitOfWork>().Repository.Get<ReportDefinitionAuditLog>(x => x.ReportId == reportId)
                    .OrderBy(x => x.Id).Select(x => x.Id).ToArray();
            }
        }

        /// <summary>
        /// On a non-success status, fails the test with the reply body as the message; otherwise
        /// returns the body.
        /// </summary>
        private static async Task<string> Get(HttpClient client, string url)
        {
            var response = await client.GetAsync(url);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, text);
            return text;
        }

        /// <summary>
        /// Each value is sent as its ToString text, so JToken ids and longs go as plain numbers; a
        /// field name given twice throws in ToDictionary.
        /// </summary>
        private static async Task<JObject> PostForm(HttpClient client, string url, params (string, object)[] fields)
        {
            var response = await client.PostAsync(url, new FormUrlEncodedContent(fields.ToDictionary(f => f.Item1, f => f.Item2.ToString())));
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, text);
            return JObject.Parse(text);
        }

        /// <summary>
        /// The reply is parsed as a JSON object, so an endpoint that answers with an array would
        /// fail here.
        /// </summary>
        private static async Task<JObject> Post(HttpClient client, string url, JToken body)
        {
            var response = await client.PostAsync(url, new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, text);
            return JObject.Parse(text);
        }
    }
}
