using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.Storage;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelroVan.Tests
{
    /// <summary>
    /// Report schedules: kept with their Hangfire jobs; a job run mails the report to the SMTP sink
    /// (.ci/services/smtp.sh) or runs a custom command.
    /// </summary>
    [Collection("Server")]
    public class ScheduleTests
    {
        private readonly ServerFixture server;

        public ScheduleTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task SavedScheduleIsReadBackWithItsHangfireJob()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);

            var scheduleId = await SaveScheduleAsync(admin, reportId, new { Kind = "Email", Format = "CSV", TriggerType = "Weekly", Time = "08:30", Days = new[] { "Monday", "Friday" }, Subscribers = new[] { "admin" }, IsEnabled = true, Description = "Weekly sales" });

            var schedule = JObject.Parse(await admin.GetStringAsync("/ScheduleReport/GetReportSchedules?reportId=" + reportId))["Schedules"].Single();
            Assert.Equal("Weekly sales", (string)schedule["Description"]);
            Assert.Equal(new[] { "admin" }, schedule["Subscribers"].Values<string>());
            Assert.Contains("\"Friday\"", (string)schedule["Settings"]);
            // Time 08:30 becomes minute 30 and hour 8, and Monday and Friday become the
            // day-of-week field "Mon,Fri".
            Assert.Equal("30 8 * * Mon,Fri", RecurringJob(scheduleId).Cron);
        }

        [Theory]
        [InlineData("CSV", "--- text/csv")]
        [InlineData("InlineHtml", "--- text/html")]
        public async Task JobRunMailsTheReportRows(string format, string part)
        {
            var admin = await server.SignInAsync();
            var address = await Mail.UseSinkAsync(admin);
            var reportId = await SavedSouthReportAsync(admin);
            // The description doubles as a marker that WaitForAsync looks for in the mail text.
            // This keeps mails that other tests left in the shared sink folder from being picked.
            var marker = Guid.NewGuid().ToString();
            var scheduleId = await SaveScheduleAsync(admin, reportId, new { Kind = "Email", Format = format, TriggerType = "Monthly", Time = "06:00", DaysOfMonth = new[] { "Last" }, Subscribers = new[] { "admin" }, IsEnabled = true, Description = marker });

            // The job is read before it is triggered, and its Cron is only checked afterwards.
            var job = RecurringJob(scheduleId);
            // TriggerJob starts a run now instead of waiting for the cron. The run does not finish
            // within this call, so the mail is polled for.
            server.Services.GetRequiredService<IRecurringJobManagerV2>().TriggerJob(job.Id);

            // Time 06:00 gives minute 0 and hour 6, and DaysOfMonth "Last" gives "L" in the
            // day-of-month field.
            Assert.Equal("0 6 L * *", job.Cron);
            var mail = await Mail.WaitForAsync(marker);
            Assert.Contains("To: " + address, mail);
            // The search starts at the part header of the chosen format. The pattern fits both a
            // CSV line "South,20" and an HTML cell "South" followed by a cell holding 20.
            Assert.Matches("South(,|</td><td[^>]*>)20", mail.Substring(mail.IndexOf(part)));
            // No North row shows that the saved Region = South value filtered the rows.
            Assert.DoesNotContain("North", mail);
        }

        [Fact]
        public async Task JobRunOfAReportWithoutItsMandatoryValueMailsTheError()
        {
            var admin = await server.SignInAsync();
            var address = await Mail.UseSinkAsync(admin);
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            // This is the unsaved report, so it runs with no Region value. It has no description
            // marker.
            var scheduleId = await SaveScheduleAsync(admin, reportId, new { Kind = "Email", Format = "CSV", TriggerType = "Weekly", Time = "06:00", Days = new[] { "Monday" }, Subscribers = new[] { "admin" }, IsEnabled = true });

            server.Services.GetRequiredService<IRecurringJobManagerV2>().TriggerJob(RecurringJob(scheduleId).Id);

            // The address is new for each UseSinkAsync call, so its "To:" line finds this test's
            // mail.
            Assert.Contains("not all mandatory parameters were supplied", await Mail.WaitForAsync("To: " + address));
        }

        [Fact]
        public async Task JobDashboardIsForAnAdministratorOnly()
        {
            var admin = await server.SignInAsync();

            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/hangfire")).StatusCode);
            // An anonymous client must not reach the Hangfire dashboard.
            Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateBrowser().GetAsync("/hangfire")).StatusCode);
        }

        [Fact]
        public async Task CustomCommandJobRunsTheScript()
        {
            var admin = await server.SignInAsync();
            var reportId = await SavedSouthReportAsync(admin);
            // The script file is written under the test's base directory.
            var scripts = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "App_Scripts")).FullName;
            var output = Path.Combine(scripts, Guid.NewGuid() + ".csv");
            // The script copies its second argument to its first. The first is the output path
            // given in CommandArgs, and the test expects the job to pass the report file as the
            // second.
            File.WriteAllText(Path.Combine(scripts, "copy.sh"), "eval cp \"$2\" \"$1\"\n");
            var scheduleId = await SaveScheduleAsync(admin, reportId, new { Kind = "CustomCommand", Format = "CSV", TriggerType = "Weekly", Time = "07:00", Days = new[] { "Sunday" }, IsEnabled = true, ScheduledCommands = new[] { new { CommandLine = "sh", CommandArgs = "copy.sh " + output } } });

            server.Services.GetRequiredService<IRecurringJobManagerV2>().TriggerJob(RecurringJob(scheduleId).Id);

            // This polls for up to 100 × 200 ms = 20 s.
            for (var i = 0; i < 100 && !File.Exists(output); i++)
            {
                await Task.Delay(200);
            }
            Assert.Matches("South,20", File.ReadAllText(output));
            using (var scope = server.Services.CreateScope())
            {
                // A single run must leave exactly one CustomCommand history row for the report.
                Assert.Single(scope.ServiceProvider.GetRequiredService<IUnitOfWork>().Repository.Get<ScheduleHistory>(h => h.ReportId == reportId && h.ScheduleType == "CustomCommand"));
            }
        }

        [Fact]
        public async Task ResavedScheduleUpdatesItsJob()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var scheduleId = await SaveScheduleAsync(admin, reportId, new { Kind = "CustomCommand", Format = "CSV", TriggerType = "Weekly", Time = "08:30", Days = new[] { "Monday" }, IsEnabled = true, ScheduledCommands = new[] { new { CommandLine = "sh", CommandArgs = "a.sh" } } });
            var schedule = JObject.Parse(await admin.GetStringAsync("/ScheduleReport/GetReportSchedules?reportId=" + reportId))["Schedules"].Single();

            // The read-back schedule keeps its ScheduleId, so saving it again updates that
            // schedule instead of adding one.
            schedule["TriggerType"] = "Weekly";
            schedule["Time"] = "10:15";
            schedule["Days"] = new JArray("Wednesday");
            schedule["IsEnabled"] = true;
            // ScheduledCommands is sent back as it was read, and it must survive the resave
            // unchanged.
            Assert.Equal(scheduleId, await SaveScheduleAsync(admin, reportId, schedule));

            var saved = JObject.Parse(await admin.GetStringAsync("/ScheduleReport/GetReportSchedules?reportId=" + reportId))["Schedules"].Single();
            Assert.Equal("a.sh", (string)saved["ScheduledCommands"].Single()["CommandArgs"]);
            // 10:15 on Wednesday gives "15 10 * * Wed".
            Assert.Equal("15 10 * * Wed", RecurringJob(scheduleId).Cron);
        }

        [Fact]
        public async Task ScheduleLeftOutIsRemovedWithItsJob()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var scheduleId = await SaveScheduleAsync(admin, reportId, new { Kind = "Email", Format = "Excel", TriggerType = "Weekly", Time = "09:00", Days = new[] { "Tuesday" }, Subscribers = new[] { "admin" }, IsEnabled = true });

            // An empty Schedules list for the report removes every schedule it had.
            await admin.PostAsync("/ScheduleReport/SaveReportSchedules", Mail.Json(new { ReportId = reportId, Schedules = new object[0] }));

            Assert.Empty(JObject.Parse(await admin.GetStringAsync("/ScheduleReport/GetReportSchedules?reportId=" + reportId))["Schedules"]);
            using (var connection = server.Services.GetRequiredService<JobStorage>().GetConnection())
            {
                // The job ids end in "-" and the schedule id, which is the same rule RecurringJob
                // matches on.
                Assert.DoesNotContain(connection.GetRecurringJobs(), job => job.Id.EndsWith("-" + scheduleId));
            }
        }

        private static async Task<long> SaveScheduleAsync(HttpClient admin, long reportId, object schedule)
        {
            // Only this one schedule is sent for the report.
            var response = await admin.PostAsync("/ScheduleReport/SaveReportSchedules", new StringContent(JsonConvert.SerializeObject(new { ReportId = reportId, Schedules = new[] { schedule } }), Encoding.UTF8, "application/json"));
            var result = await response.Content.ReadAsStringAsync();
            // The response body is the failure message, so a refused save shows why.
            Assert.True((bool)JObject.Parse(result)["IsSuccess"], result);
            var schedules = JObject.Parse(await admin.GetStringAsync("/ScheduleReport/GetReportSchedules?reportId=" + reportId));
            // The newest schedule is taken to be the last one listed.
            return (long)schedules["Schedules"].Last["ScheduleId"];
        }

        /// <summary>
        /// The Sales report saved by admin with Region = South.
        /// </summary>
        private static async Task<long> SavedSouthReportAsync(HttpClient admin)
        {
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            var form = await admin.GetStringAsync("/ReportGenerator/GetReportParameters?reportId=" + reportId);
            // The option value of South is read from the form rather than fixed in the test.
            var south = Regex.Match(form, "<option value=\"([^\"]+)\">South</option>").Groups[1].Value;
            var response = await admin.PostAsync("/ReportGenerator/SaveReport", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["ReportId"] = reportId.ToString(), ["GeneratorId"] = "1", ["ReportTitle"] = "South sales", ["Parameters[Region].value"] = south
            }));
            // This returns the id of the saved user report, not the id of the base report.
            return (long)JObject.Parse(await response.Content.ReadAsStringAsync())["userReportId"];
        }

        private RecurringJobDto RecurringJob(long scheduleId)
        {
            using (var connection = server.Services.GetRequiredService<JobStorage>().GetConnection())
            {
                return connection.GetRecurringJobs().Single(job => job.Id.EndsWith("-" + scheduleId));
            }
        }
    }

    /// <summary>
    /// The SMTP sink of .ci/services/smtp.sh: it listens on TEST_SMTP_PORT and saves each message as text in TEST_SMTP_DIR.
    /// </summary>
    public static class Mail
    {
        /// <summary>
        /// These defaults apply when the environment variables are unset.
        /// </summary>
        public static readonly string Port = Environment.GetEnvironmentVariable("TEST_SMTP_PORT") ?? "52525";
        public static readonly string Folder = Environment.GetEnvironmentVariable("TEST_SMTP_DIR") ?? "/tmp/melrovan-smtp";

        /// <summary>
        /// Points the mail settings at the sink and gives admin a new e-mail address, which it returns.
        /// </summary>
        public static async Task<string> UseSinkAsync(HttpClient admin, string port = null)
        {
            await admin.PostAsync("/api/settings?section=Email", Json(new Dictionary<string, string>
            {
                ["SmtpServer"] = "127.0.0.1", ["SmtpPort"] = port ?? Port, ["SmtpFrom"] = "melrovan@example.org"
            }));
            var user = JObject.Parse(await admin.GetStringAsync("/api/Users/current"));
            // A new address for each call lets a test find its own mail by its "To:" line.
            user["Email"] = "admin-" + Guid.NewGuid() + "@example.org";
            await admin.PutAsync("/api/Users", Json(user));
            return (string)user["Email"];
        }

        public static async Task<string> WaitForAsync(string marker)
        {
            // This polls for up to 100 × 200 ms = 20 s, reading every saved message on each pass.
            for (var i = 0; i < 100; i++)
            {
                var mail = Directory.GetFiles(Folder).Select(File.ReadAllText).FirstOrDefault(text => text.Contains(marker));
                if (mail != null)
                {
                    return mail;
                }
                await Task.Delay(200);
            }
            throw new TimeoutException("No mail with " + marker);
        }

        public static StringContent Json(object body)
        {
            return new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }
    }
}
