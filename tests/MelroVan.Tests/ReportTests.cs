using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelroVan.Binders;
using MelroVan.Controllers;
using MelroVan.Infrastructure;
using MelroVan.ViewModels;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Xunit;

namespace MelroVan.Tests
{
    /// <summary>
    /// Browsing the report tree, the parameter form and running a report, as a signed-in user.
    /// </summary>
    [Collection("Server")]
    public class ReportTests
    {
        private readonly ServerFixture server;

        public ReportTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task TreeListsTheReport()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            // The root's Id serves as the folder id for GetFolder.
            var root = Newtonsoft.Json.Linq.JObject.Parse(await admin.GetStringAsync("/ReportTree/GetReportTree?permission=Run&includeSavedReports=false"));

            var folder = await admin.GetStringAsync("/ReportGenerator/GetFolder?folderId=" + root["Id"]);

            // The link is keyed by report id and shows the title ReportSetup gave.
            Assert.Contains($"data-report-id=\"{reportId}\">Sales by region</a>", folder);
            Assert.Contains(root["Children"], node => (long?)node["ReportId"] == reportId);
        }

        [Fact]
        public async Task ParameterFormHasInputsAndDropDownFilledBySql()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);

            var form = await admin.GetStringAsync("/ReportGenerator/GetReportParameters?reportId=" + reportId);

            Assert.Matches("<select [^>]*name=\"Parameters\\[Region\\].value\">", form);
            // The pattern skips options with a selected attribute, so only unselected choices are
            // read, and they must come as North, South.
            Assert.Equal(new[] { "North", "South" }, Regex.Matches(form, "<option value=\"[^\"]+\">(\\w+)</option>").Select(m => m.Groups[1].Value));
            Assert.Contains("name=\"Parameters[MinAmount].value\" type=\"text\"", form);
        }

        [Fact]
        public async Task PostedParameterFormKeepsTheSubmittedValues()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var south = await ReportSetup.RegionOptionAsync(admin, reportId, "South");

            // Posting the form renders it again with the posted values selected and filled in.
            var response = await admin.PostAsync("/ReportGenerator/GetReportParameters", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["ReportId"] = reportId.ToString(), ["Parameters[Region].value"] = south, ["Parameters[MinAmount].value"] = "12"
            }));

            var form = await response.Content.ReadAsStringAsync();
            Assert.Matches("<option selected=\"selected\" value=\"[^\"]+\">South</option>", form);
            Assert.Contains("name=\"Parameters[MinAmount].value\" type=\"text\" value=\"12\"", form);
        }

        [Fact]
        public async Task GetReportIsRefusedByTheLicenceFilter()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);

            // Without a licence the filter refuses GetReport before it runs, as a server error
            // carrying the message.
            var response = await admin.PostAsync("/ReportGenerator/GetReport", new FormUrlEncodedContent(new Dictionary<string, string> { ["ReportId"] = reportId.ToString() }));

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("The license is missing.", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task GetReportBehindTheLicenceFilterReturnsMatchingRows()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var north = await ReportSetup.RegionOptionAsync(admin, reportId, "North");

            // The action is called directly, so the licence filter that refuses the request in the
            // test above is not in the way.
            var (result, _) = await GetReportBehindLicenceFilterAsync(reportId, north, "15");

            var model = (ReportResultViewModel)Assert.IsType<JsonNetResult>(result).Data;
            Assert.Null(model.ErrorMessage);
            var html = Assert.Single(model.Report).Html;
            // Bracketed values match cell text; North's 10 falls under the minimum of 15 and
            // South's 20 is another region.
            Assert.Contains(">30<", html);
            Assert.DoesNotContain(">10<", html);
            Assert.DoesNotContain(">20<", html);
        }

        [Fact]
        public async Task ParameterOfWrongTypeIsAValidationFailure()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var north = await ReportSetup.RegionOptionAsync(admin, reportId, "North");

            // "abc" does not parse as a number for MinAmount.
            var (result, headers) = await GetReportBehindLicenceFilterAsync(reportId, north, "abc");

            // A validation failure is flagged by a response header and answered with the errors
            // keyed by form field name.
            Assert.Equal("true", headers["X-Validation-Failed"]);
            var errors = (IDictionary<string, IEnumerable<string>>)Assert.IsType<JsonResult>(result).Value;
            Assert.Equal("Parameters[MinAmount].value", Assert.Single(errors).Key);
        }

        [Fact]
        public async Task UserWithoutRunPermissionGetsTheUnauthorizedForm()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            // A new user with no grant on this report.
            var reader = await server.SignInNewUserAsync(admin, "reader" + reportId);

            var form = await reader.GetStringAsync("/ReportGenerator/GetReportParameters?reportId=" + reportId);

            Assert.Contains("You are not allowed to run this report.", form);
            // The message replaces the form entirely.
            Assert.DoesNotContain("<form", form);
        }

        [Fact]
        public async Task EmbeddedReportTreeNeedsABearerToken()
        {
            var admin = await server.SignInAsync();
            // The token request below authenticates with the API secret set here.
            await admin.PostAsync("/api/settings?section=Api", new StringContent("{\"ApiSecret\":\"s3cret\"}", Encoding.UTF8, "application/json"));
            var token = await server.CreateClient().PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials", ["client_id"] = "melrovan", ["client_secret"] = "s3cret", ["scope"] = "melrovan"
            }));
            var api = server.CreateClient();

            // Without a bearer token the embedded tree is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.GetAsync("/EmbedReport/GetReportTree")).StatusCode);
            api.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                (string)Newtonsoft.Json.Linq.JObject.Parse(await token.Content.ReadAsStringAsync())["access_token"]);
            Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("/EmbedReport/GetReportTree")).StatusCode);
        }

        [Fact]
        public async Task EmbeddedViewerBehindItsLicenceCheckRendersTheEmbeddedPage()
        {
            // The scope carries an HttpContext signed in as admin.
            using (var scope = server.CreateAdminRequestScope())
            {
                var services = scope.ServiceProvider;
                var http = services.GetRequiredService<IHttpContextAccessor>().HttpContext;
                // The body is swapped for a MemoryStream so the rendered page can be read back
                // after it runs.
                http.Response.Body = new MemoryStream();
                var route = new RouteData(new RouteValueDictionary { ["controller"] = "EmbedReport", ["action"] = "Index" });
                var actionContext = new ActionContext(http, route, new Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor
                {
                    ControllerName = "EmbedReport", ActionName = "Index", RouteValues = route.Values.ToDictionary(v => v.Key, v => (string)v.Value)
                });
                var controller = ActivatorUtilities.CreateInstance<EmbedReportController>(services);
                controller.ControllerContext = new ControllerContext(actionContext);
                // What EmbedReport's Index does once its licence check has passed: the embed flags, then the report server's Index.
                controller.ViewBag.ContainerClass = "embed";
                controller.ViewBag.IsEmbed = true;
                // A delegate built on the method's function pointer calls
                // ReportGeneratorController.Index itself, not through virtual dispatch, so
                // EmbedReport's own Index and its licence check do not run.
                var baseIndex = (System.Func<Task<ActionResult>>)System.Activator.CreateInstance(typeof(System.Func<Task<ActionResult>>), controller,
                    typeof(ReportGeneratorController).GetMethod(nameof(ReportGeneratorController.Index)).MethodHandle.GetFunctionPointer());

                await (await baseIndex()).ExecuteResultAsync(actionContext);

                // Rewound, since writing the page left the position at its end.
                http.Response.Body.Position = 0;
                Assert.Contains("<body class=\"embed\">", new StreamReader(http.Response.Body).ReadToEnd());
            }
        }

        /// <summary>
        /// Runs the GetReport action of the signed-in "admin" as the server does after the licence
        /// filter: the form is bound by the report's binder, then the action runs.
        /// </summary>
        internal async Task<(IActionResult, IHeaderDictionary)> GetReportBehindLicenceFilterAsync(long reportId, string region, string minAmount)
        {
            using (var scope = server.CreateAdminRequestScope())
            {
                var services = scope.ServiceProvider;
                var http = services.GetRequiredService<IHttpContextAccessor>().HttpContext;
                // Keys compare without case, as in the form ASP.NET Core builds from a request.
                var form = new FormCollection(new Dictionary<string, StringValues>(System.StringComparer.OrdinalIgnoreCase)
                {
                    ["ReportId"] = reportId.ToString(),
                    ["GeneratorId"] = "1",
                    ["Parameters[Region].value"] = region,
                    ["Parameters[MinAmount].value"] = minAmount
                });
                var actionContext = new ActionContext(http, new RouteData(), new Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor());
                var bindingContext = DefaultModelBindingContext.CreateBindingContext(actionContext,
                    new FormValueProvider(BindingSource.Form, form, CultureInfo.InvariantCulture),
                    services.GetRequiredService<IModelMetadataProvider>().GetMetadataForType(typeof(ReportParametersViewModel)), null, "");
                // The binder puts the model in bindingContext.Result, which GetReport receives
                // below.
                await new ReportViewModelBinder().BindModelAsync(bindingContext);
                var controller = ActivatorUtilities.CreateInstance<ReportGeneratorController>(services);
                controller.ControllerContext = new ControllerContext(actionContext);

                var result = await controller.GetReport((ReportParametersViewModel)bindingContext.Result.Model);
                // The headers are returned as well, since the validation flag is set on the
                // response, not in the result.
                return (result, http.Response.Headers);
            }
        }
    }
}
