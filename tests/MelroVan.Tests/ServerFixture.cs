using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelroVan.Tests
{
    /// <summary>
    /// The report server through its real start, on a fresh application database.
    /// </summary>
    public class ServerFixture : WebApplicationFactory<Program>
    {
        public const string AdminPassword = "Admin#2026";

        // Kept, so that a server made by WithWebHostBuilder starts on the same application database.
        private readonly string database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("SystemSettings:DatabaseConnectionString", "Data Source=" + database);
            // Bearer tokens are checked against the token service of this test server.
            builder.ConfigureTestServices(services => services.Configure<JwtBearerOptions>("Bearer", options =>
            {
                options.Authority = "http://localhost";
                options.BackchannelHttpHandler = Server.CreateHandler();
            }));
        }

        public HttpClient CreateBrowser()
        {
            return CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });
        }

        /// <summary>
        /// A scope of the server's services for a request of the signed-in "admin".
        /// </summary>
        public IServiceScope CreateAdminRequestScope()
        {
            var scope = Services.CreateScope();
            scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
            {
                RequestServices = scope.ServiceProvider,
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "admin") }, "test"))
            };
            return scope;
        }

        /// <summary>
        /// Signs in through the login form, as a browser does.
        /// </summary>
        public async Task<HttpClient> SignInAsync(string userName = "admin", string password = AdminPassword)
        {
            var browser = CreateBrowser();
            var response = await PostLoginAsync(browser, userName, password);
            Assert.Equal(System.Net.HttpStatusCode.Redirect, response.StatusCode);
            return browser;
        }

        /// <summary>
        /// Adds a user without roles through the admin API and signs it in.
        /// </summary>
        public async Task<HttpClient> SignInNewUserAsync(HttpClient admin, string userName)
        {
            var user = new { UserName = userName, Email = userName + "@example.org", Password = "User#2026" };
            await admin.PostAsync("/api/Users", new StringContent(JsonConvert.SerializeObject(user), Encoding.UTF8, "application/json"));
            return await SignInAsync(user.UserName, user.Password);
        }

        public static async Task<HttpResponseMessage> PostLoginAsync(HttpClient browser, string userName, string password)
        {
            var form = await browser.GetStringAsync("/Identity/Account/Login");
            var token = Regex.Match(form, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            return await browser.PostAsync("/Identity/Account/Login", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["UserName"] = userName,
                ["Password"] = password,
                ["__RequestVerificationToken"] = token
            }));
        }
    }

    public static class ReportSetup
    {
        /// <summary>
        /// As an administrator does it: adds a data source over a new Sales database and designs
        /// the report "Sales by region" in the root folder, with a drop-down Region filled by SQL
        /// and an optional number MinAmount. Returns the report's id. Each further query makes one
        /// more sub-report over the same data source.
        /// </summary>
        public static async Task<long> CreateSalesReportAsync(HttpClient admin, params string[] moreSubReportQueries)
        {
            var name = "Sales " + Guid.NewGuid();
            await Send(admin, "/api/DataSources", new { Name = name, Provider = "Sqlite", IsAdvancedMode = true, Value = TestData.CreateSalesDatabase() });
            var dataSources = JArray.Parse(await admin.GetStringAsync("/api/DataSources"));
            var dataSourceId = (long)dataSources.Single(d => (string)d["name"] == name)["id"];
            var root = JObject.Parse(await admin.GetStringAsync("/ReportTree/GetReportTree?permission=Run&includeSavedReports=false"));
            var saved = await Send(admin, "/ReportDesigner/SaveReport", new
            {
                GeneratorId = 1,
                ParentTreeNodeId = (long)root["Id"],
                ReportTitle = "Sales by region",
                Parameters = new object[]
                {
                    new { Name = "Region", Type = "DropDown", DisplayOrder = 1, PossibleValues = new { Kind = "Dynamic", ConnectionStringId = dataSourceId, SqlQuery = "select distinct Region as Text, Region as Value from Sales order by Region" } },
                    new { Name = "MinAmount", Type = "Number", IsOptional = true, DisplayOrder = 2, PossibleValues = new { Kind = "Static", Values = new object[0] } }
                },
                SubReports = new[]
                {
                    new { SubReportTitle = "Sales", ConnectionStringId = dataSourceId, SqlCommandType = "Text", SqlQuery = "select Region, Amount from Sales where Region = $Region and ($MinAmount is null or Amount >= $MinAmount) order by Amount" }
                }.Concat(moreSubReportQueries.Select((sql, i) => new { SubReportTitle = "Sales " + (i + 2), ConnectionStringId = dataSourceId, SqlCommandType = "Text", SqlQuery = sql }))
            });
            return (long)saved["id"];
        }

        /// <summary>
        /// The value of a region's option in the report's parameter form.
        /// </summary>
        public static async Task<string> RegionOptionAsync(HttpClient browser, long reportId, string region)
        {
            var form = await browser.GetStringAsync("/ReportGenerator/GetReportParameters?reportId=" + reportId);
            return Regex.Match(form, $"<option value=\"([^\"]+)\">{region}</option>").Groups[1].Value;
        }

        public static async Task<JObject> Send(HttpClient client, string url, object body)
        {
            var response = await client.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            var result = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.NotEqual(false, (bool?)result["isSuccess"]);
            return result;
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
