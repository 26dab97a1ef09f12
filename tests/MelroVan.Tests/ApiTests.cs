/*
 * Drives the server's REST report API end to end over HTTP. Most tests sign in the administrator
 * and build a Sales report over a fresh SQLite database with CreateSalesApiAsync. They then get a
 * Bearer token for a user through ClientWithUserTokenAsync and call /api/{resource} with it. That
 * token path has a fixed order: the API secret is stored first, a client-credentials token is
 * obtained with it, and that token then asks /auth/accesstoken for the user's token. All classes
 * of the collection share one server, so every resource and user name is made unique with a Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelroVan.Tests
{
    /// <summary>
    /// Reports served as REST resources to clients that hold a Bearer token of the server's token service.
    /// </summary>
    [Collection("Server")]
    public class ApiTests
    {
        /// <summary>
        /// The one server shared by the xUnit "Server" collection. State written by one test, such
        /// as the stored API secret, is seen by the others.
        /// </summary>
        private readonly ServerFixture server;

        public ApiTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task AdminTokenReadsRowsByParameterAndOneRowByKey()
        {
            var admin = await server.SignInAsync();
            var resource = await CreateSalesApiAsync(admin);
            var api = await ClientWithUserTokenAsync(admin, "admin");

            // Region=North filters by region and leaves $Id null. The path /2 is expected to reach
            // the resource by key, so a one-row array comes back.
            var north = JArray.Parse(await api.GetStringAsync($"/api/{resource}?Region=North"));
            var row = JArray.Parse(await api.GetStringAsync($"/api/{resource}/2"));

            // Rows are ordered by Id, so North's amounts read 30 (row 1) then 10 (row 3).
            Assert.Equal(new[] { "30", "10" }, north.Select(r => (string)r["Amount"]));
            Assert.Equal("South", (string)Assert.Single(row)["Region"]);
        }

        [Fact]
        public async Task RequestWithoutTokenIsRefused()
        {
            var admin = await server.SignInAsync();
            var resource = await CreateSalesApiAsync(admin);

            // A fresh client from the fixture has no Authorization header, so the call is expected
            // to be answered 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient().GetAsync("/api/" + resource)).StatusCode);
        }

        [Fact]
        public async Task OtherUsersTokenIsRefusedByTheLicenceFilter()
        {
            var admin = await server.SignInAsync();
            var resource = await CreateSalesApiAsync(admin);
            // The user name and email reuse the unique resource name, so runs against the shared
            // server don't clash.
            var user = new { UserName = "client" + resource, Email = resource + "@example.org", Password = "Client#2026" };
            await admin.PostAsync("/api/Users", Json(user));
            var api = await ClientWithUserTokenAsync(admin, user.UserName);

            // The user's token passes authentication, yet the call is expected to end in 500 with
            // the licence message rather than 401 or 403.
            var response = await api.GetAsync("/api/" + resource);

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("The license is missing.", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task RowIsCreatedChangedAndDeleted()
        {
            var admin = await server.SignInAsync();
            var resource = await CreateSalesApiAsync(admin);
            var api = await ClientWithUserTokenAsync(admin, "admin");

            // Id 4 is the next key after the three seeded rows. Each step is read back by key, so
            // the GET shows what was stored, not the POST's reply.
            Assert.Equal(HttpStatusCode.OK, (await api.PostAsync("/api/" + resource, Json(new { Id = "4", Region = "East", Amount = "40" }))).StatusCode);
            Assert.Equal("East", (string)JArray.Parse(await api.GetStringAsync($"/api/{resource}/4"))[0]["Region"]);
            Assert.Equal(HttpStatusCode.OK, (await api.PutAsync($"/api/{resource}/4", Json(new { Id = "4", Region = "West", Amount = "41" }))).StatusCode);
            Assert.Equal("West", (string)JArray.Parse(await api.GetStringAsync($"/api/{resource}/4"))[0]["Region"]);
            // HttpClient.DeleteAsync takes no body, so the request is built by hand to send an
            // empty JSON object.
            var delete = await api.SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"/api/{resource}/4") { Content = Json(new { }) });

            Assert.Equal(HttpStatusCode.OK, delete.StatusCode);
            // After the delete, the key lookup gives 404 and the full list is back to the three
            // seeded rows.
            Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync($"/api/{resource}/4")).StatusCode);
            Assert.Equal(3, JArray.Parse(await api.GetStringAsync("/api/" + resource)).Count);
        }

        [Fact]
        public async Task RowWithoutKeyOrWithANullFieldIsCreated()
        {
            var admin = await server.SignInAsync();
            var resource = await CreateSalesApiAsync(admin);
            var api = await ClientWithUserTokenAsync(admin, "admin");

            // No Id is sent and Amount is an explicit JSON null. The row is still expected at key
            // 4, after the seeded rows.
            Assert.Equal(HttpStatusCode.OK, (await api.PostAsync("/api/" + resource, Json(new { Region = "East", Amount = (string)null }))).StatusCode);
            Assert.Equal("East", (string)JArray.Parse(await api.GetStringAsync($"/api/{resource}/4"))[0]["Region"]);
        }

        [Fact]
        public async Task UsersTokenGetsNoTokenOfAnotherUser()
        {
            var admin = await server.SignInAsync();
            // Guid format N gives 32 hex digits without dashes, keeping the user name unique
            // across tests.
            var userName = "client" + Guid.NewGuid().ToString("N");
            await admin.PostAsync("/api/Users", Json(new { UserName = userName, Email = userName + "@example.org", Password = "Client#2026" }));
            var api = await ClientWithUserTokenAsync(admin, userName);

            // The user's own token may get a token for itself, but a request for admin is expected
            // to be answered 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await api.PostAsync("/auth/accesstoken/admin", Json(new { }))).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await api.PostAsync("/auth/accesstoken/" + userName, Json(new { }))).StatusCode);
        }

        [Fact]
        public async Task DocsPageNamesTheFields()
        {
            var admin = await server.SignInAsync();
            var resource = await CreateSalesApiAsync(admin);

            // The docs page is fetched with no token at all.
            var page = await server.CreateClient().GetStringAsync("/api/docs/" + resource);

            // Doubled braces in the interpolated string produce a literal {key}.
            Assert.Contains($"<code>GET /api/{resource}/{{key}}</code>", page);
            // Each field row shows two flags. Id reads True/False and Amount reads False/True, in
            // line with the IsPrimaryKey and IsEditable settings of CreateSalesApiAsync.
            Assert.Contains("<tr><td>Id</td><td>True</td><td>False</td></tr>", page);
            Assert.Contains("<tr><td>Amount</td><td>False</td><td>True</td></tr>", page);
        }

        [Fact]
        public async Task ParameterClaimOfTheTokenFillsTheEmbeddedForm()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            // The anonymous object becomes the JSON body of the user-token request. Its MinAmount
            // is expected to come back as a claim that pre-fills the report's parameter form.
            var embed = await ClientWithUserTokenAsync(admin, "admin", new { MinAmount = "15" });

            var form = await embed.GetStringAsync("/EmbedReport/GetReportParameters?reportId=" + reportId);

            Assert.Contains("name=\"Parameters[MinAmount].value\" type=\"text\" value=\"15\"", form);
        }

        [Fact]
        public async Task EmbeddedViewerIsRefusedWithoutAnEmbedLicence()
        {
            var admin = await server.SignInAsync();
            var embed = await ClientWithUserTokenAsync(admin, "admin");

            // A valid admin token is not enough here; the embed licence check is expected to fail
            // the request with 500.
            var response = await embed.GetAsync("/EmbedReport/Index");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("does not support report embedding", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task TestShowsTheTokenClaims()
        {
            var admin = await server.SignInAsync();
            var api = await ClientWithUserTokenAsync(admin, "admin");

            var claims = JArray.Parse(await api.GetStringAsync("/api/Test"));

            // Claims come back as objects with type and value fields; the admin's role claim
            // carries __admin.
            Assert.Contains(claims, c => (string)c["type"] == "name" && (string)c["value"] == "admin");
            Assert.Contains(claims, c => (string)c["type"] == "role" && (string)c["value"] == "__admin");
        }

        [Fact]
        public async Task CompareVersionsTellsWhetherTheServerIsNewer()
        {
            var client = server.CreateClient();

            // Needs no sign-in: result is true for 99.0 and false for 0.1.
            Assert.True((bool)JObject.Parse(await client.GetStringAsync("/api/CompareVersions/99.0"))["result"]);
            Assert.False((bool)JObject.Parse(await client.GetStringAsync("/api/CompareVersions/0.1"))["result"]);
        }

        [Fact]
        public async Task GetPermissionsListsTheReportAcl()
        {
            var admin = await server.SignInAsync();
            var title = await CreateSalesApiAsync(admin);

            // The admin's cookie client queries by report title, which CreateSalesApiAsync makes
            // equal to the resource name.
            var permissions = JArray.Parse(await admin.GetStringAsync("/api/GetPermissions?reportName=" + title));

            Assert.Contains("Run", permissions.Select(p => (string)p));
            Assert.Contains("DataEdit", permissions.Select(p => (string)p));
        }

        [Fact]
        public async Task AuthRedirectsToTheReferer()
        {
            var admin = await server.SignInAsync();

            // The Referer set on this request is the expected redirect target.
            var response = await admin.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/Auth") { Headers = { Referrer = new Uri("http://localhost/back") } });

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("http://localhost/back", response.Headers.Location.ToString());
        }

        /// <summary>
        /// A user's token with parameter claims, asked for with a token of the client "melrovan" (the API
        /// secret set by the admin).
        /// </summary>
        private async Task<HttpClient> ClientWithUserTokenAsync(HttpClient admin, string userName, object parameters = null)
        {
            // The secret is written on every call, so it is stored before the client-credentials
            // request below presents it.
            await admin.PostAsync("/api/settings?section=Api", Json(new { ApiSecret = "s3cret" }));
            var client = server.CreateClient();
            var token = await client.PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials", ["client_id"] = "melrovan", ["client_secret"] = "s3cret", ["scope"] = "melrovan"
            }));
            // The access_token field of the token reply authorises this client only, for the
            // user-token request.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)JObject.Parse(await token.Content.ReadAsStringAsync())["access_token"]);
            // This call runs under the client-credentials token and may name any user, which the
            // licence and Forbidden tests rely on. Without parameters an empty JSON object is
            // sent.
            var userToken = await client.PostAsync("/auth/accesstoken/" + userName, Json(parameters ?? new { }));
            var api = server.CreateClient();
            // The reply body is used as the token as it stands, without JSON parsing.
            api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await userToken.Content.ReadAsStringAsync());
            return api;
        }

        /// <summary>
        /// As an administrator does it: a report of the SQL API generator over a new Sales database, served
        /// as a resource with the key Id, an optional parameter Region and editable Region and Amount.
        /// Returns the resource name, which is also the report's title.
        /// </summary>
        private static async Task<string> CreateSalesApiAsync(HttpClient admin)
        {
            // The name serves as data source name, report title and API resource name alike, so it
            // must be unique on the shared server.
            var name = "sales" + Guid.NewGuid().ToString("N");
            await admin.PostAsync("/api/DataSources", Json(new { Name = name, Provider = "Sqlite", IsAdvancedMode = true, Value = TestData.CreateSalesDatabase() }));
            // The new data source is found by its unique name in the list to get its id.
            var dataSourceId = (long)JArray.Parse(await admin.GetStringAsync("/api/DataSources")).Single(d => (string)d["name"] == name)["id"];
            // The id of the report tree's root is the parent node of the new report.
            var root = JObject.Parse(await admin.GetStringAsync("/ReportTree/GetReportTree?permission=Run&includeSavedReports=false"));
            var saved = await admin.PostAsync("/ReportDesigner/SaveReport", Json(new
            {
                GeneratorId = 3,
                ParentTreeNodeId = (long)root["Id"],
                ReportTitle = name,
                Parameters = new object[]
                {
                    new { Name = "Region", Type = "String", IsOptional = true, DisplayOrder = 1 },
                    new { Name = "Id", Type = "Number", IsOptional = true, DisplayOrder = 2 }
                },
                SubReports = new[]
                {
                    new
                    {
                        // Both optional parameters use the "$x is null or" form, so a null
                        // parameter drops its filter. For example, Region=North with no Id yields
                        // rows 1 and 3.
                        SubReportTitle = "Sales", ConnectionStringId = dataSourceId, SqlCommandType = "Text", ApiResourceName = name,
                        ImportTableName = "Sales", ImportPkFieldName = "Id",
                        SqlQuery = "select Id, Region, Amount from Sales where ($Region is null or Region = $Region) and ($Id is null or Id = $Id) order by Id",
                        OutputColumns = new object[] { new { Name = "Id", IsPrimaryKey = true }, new { Name = "Region", IsEditable = true }, new { Name = "Amount", IsEditable = true } }
                    }
                }
            }));
            // A failed save stops the test here rather than at a later, less clear failure.
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            return name;
        }

        private static StringContent Json(object body)
        {
            // Json.NET keeps null properties as JSON null by default, which the null-field test
            // relies on.
            return new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }
    }
}
