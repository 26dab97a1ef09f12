/*
 * Runs the Sales report through the business services directly, without HTTP. ReportSetup creates
 * the report over HTTP; it is then loaded, run or exported with services resolved from an admin
 * request scope. Region builds the parameter set both tests pass, and each test checks the HTML or
 * CSV that comes out.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelroVan.BL.Reports;
using MelroVan.BL.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MelroVan.Tests
{
    /// <summary>
    /// The report run and the export, through the services as the server joins them, for a
    /// request of the signed-in "admin".
    /// </summary>
    [Collection("Server")]
    public class BusinessLayerTests
    {
        private readonly ServerFixture server;

        public BusinessLayerTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Both parameters are passed on every run; MinAmount is given as a single null value
        /// rather than left out.
        /// </summary>
        private static IReportParameterForGeneration[] Region(string region)
        {
            return new IReportParameterForGeneration[]
            {
                new ReportParameterForGeneration { Name = "Region", Value = new object[] { region } },
                new ReportParameterForGeneration { Name = "MinAmount", Value = new object[] { null } }
            };
        }

        [Fact]
        public async Task ReportRunsToHtmlTableOfMatchingRows()
        {
            var reportId = await ReportSetup.CreateSalesReportAsync(await server.SignInAsync());
            // Services come from a scope set up as an admin request, so they share that one
            // request's state.
            using (var scope = server.CreateAdminRequestScope())
            {
                var services = scope.ServiceProvider;
                var report = await services.GetRequiredService<IReportService>().LoadReportAsync(reportId);
                var user = await services.GetRequiredService<IAccessControlService>().GetUser("admin");

                // GenerateReport yields a list of outputs; Single asserts there is exactly one.
                var output = (await services.GetRequiredService<IReportGeneratorService>().GenerateReport(report, Region("North"), user, null)).Single();

                // The Html is the assertion message, so an error output shows its text.
                Assert.False(output.IsError, output.Html);
                Assert.Equal(2, output.RowCount);
                Assert.Contains("<table", output.Html);
                // North matches the rows with amounts 30 and 10; 20 belongs to South and must not
                // appear.
                Assert.Contains(">30<", output.Html);
                Assert.DoesNotContain(">20<", output.Html);
            }
        }

        [Fact]
        public async Task ReportExportsToCsv()
        {
            var reportId = await ReportSetup.CreateSalesReportAsync(await server.SignInAsync());
            using (var scope = server.CreateAdminRequestScope())
            {
                var services = scope.ServiceProvider;
                var report = await services.GetRequiredService<IReportService>().LoadReportAsync(reportId);
                var stream = new MemoryStream();

                await services.GetRequiredService<IReportExportService>().ExportToCsv(report, Region("South"), stream, null);

                // A leading UTF-8 byte order mark is trimmed before splitting on CRLF. The header
                // has no Id column.
                var lines = Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF').Trim().Split("\r\n");
                Assert.Equal(new[] { "Region,Amount", "South,20" }, lines);
            }
        }
    }
}
