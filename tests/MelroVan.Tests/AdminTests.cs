/*
 * Drives the running web application as an administrator, over HTTP and through its service
 * container, to check user and tenant administration, licence handling, LDAP synchronisation,
 * Hangfire jobs registered at start, database dumps and error handling. Most tests share the
 * ServerFixture of the "Server" collection. Tests that need a fresh host, the Production
 * environment or a changed setting run on a server of their own through OnOwnServerAsync, which
 * afterwards points Hangfire's static JobStorage and log provider back at the shared server. Job
 * tests create a job with the server's Hangfire services and poll its state through RunAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.Logging;
using Hangfire.AspNetCore;
using Hangfire.Storage;
using MelroVan.Interfaces;
using MelroVan.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SubscriptionServer;
using Xunit;

namespace MelroVan.Tests
{
    /// <summary>
    /// Users, tenants, the licence, maintenance and the start's background jobs, as an administrator.
    /// </summary>
    [Collection("Server")]
    public class AdminTests
    {
        /// <summary>
        /// xUnit gives one instance to every test in the "Server" collection, so settings, users
        /// and configuration left by one test are seen by later ones.
        /// </summary>
        private readonly ServerFixture server;

        public AdminTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task UserIsCreatedSignsInIsUpdatedAndDeleted()
        {
            var admin = await server.SignInAsync();
            var created = await SendAsync(admin, HttpMethod.Post, "/api/Users", new { UserName = "newuser", FullName = "User", Email = "newuser@example.org", Password = "User#2026" });
            await server.SignInAsync("newuser", "User#2026");
            // The create response does not carry the id, so it is looked up by user name in the
            // full list.
            var id = (string)JArray.Parse(await admin.GetStringAsync("/api/Users")).Single(u => (string)u["userName"] == "newuser")["id"];

            // The update changes the password and the role set. The sign-in with User#2027 that
            // follows checks the new password, and the reloaded user is expected to list only
            // Sales and not be an admin.
            var updated = await SendAsync(admin, HttpMethod.Put, "/api/Users", new { Id = id, FullName = "New User", Email = "newuser@example.org", Password = "User#2027", PasswordConfirmation = "User#2027", IsDeveloper = true, Roles = new[] { "Sales" } });
            await server.SignInAsync("newuser", "User#2027");
            var user = JObject.Parse(await admin.GetStringAsync("/api/Users/" + id));
            var deleted = await admin.DeleteAsync("/api/Users/" + id);

            Assert.True((bool)created["succeeded"]);
            Assert.True((bool)updated["succeeded"]);
            Assert.Equal("New User", (string)user["fullName"]);
            Assert.False((bool)user["isAdmin"]);
            Assert.True((bool)user["isDeveloper"]);
            Assert.Equal(new[] { "Sales" }, user["roles"].Select(r => (string)r));
            // Deletion answers with the JSON literal true as its whole body.
            Assert.Equal("true", await deleted.Content.ReadAsStringAsync());
            Assert.DoesNotContain(JArray.Parse(await admin.GetStringAsync("/api/Users")), u => (string)u["id"] == id);
        }

        [Fact]
        public async Task TenantIsKeptButNotResolvedWithoutTheLicenceFeature()
        {
            var admin = await server.SignInAsync();
            // The tenant is saved with a bare host name and then changed to an anchored pattern,
            // so the stored value shows that the update was applied.
            await SendAsync(admin, HttpMethod.Post, "/api/Tenants", new { Name = "Tenant A", HostnamePattern = "localhost" });
            var tenant = JArray.Parse(await admin.GetStringAsync("/api/Tenants")).Single(t => (string)t["name"] == "Tenant A");

            await SendAsync(admin, HttpMethod.Put, "/api/Tenants", new { Id = (long)tenant["id"], Name = "Tenant A", HostnamePattern = "^localhost$" });
            var stored = JObject.Parse(await admin.GetStringAsync("/api/Tenants/" + tenant["id"]));
            // This is read before the tenant is deleted, while a pattern that matches localhost
            // still exists.
            var current = await admin.GetAsync("/api/Tenants/current");
            var license = JObject.Parse(await admin.GetStringAsync("/api/License"));
            await admin.DeleteAsync("/api/Tenants/" + tenant["id"]);

            // The pattern matches the request's host name, but without a licence listing "Tenants" no tenant is chosen.
            Assert.Equal("^localhost$", (string)stored["hostnamePattern"]);
            Assert.Equal(HttpStatusCode.NoContent, current.StatusCode);
            // A null license property means no licence is loaded on the shared server.
            Assert.Equal(JTokenType.Null, license["license"].Type);
        }

        [Fact]
        public async Task LicenceTextIsRefusedBySignature()
        {
            var admin = await server.SignInAsync();
            // The XML has the shape of a licence with the Tenants feature, but its Signature
            // element is not one the service accepts, so the post is expected to be refused.
            var key = $"<License><Id>{Guid.NewGuid()}</Id><Type>Standard</Type><Quantity>10</Quantity><Expiration>{DateTime.UtcNow.AddYears(1):r}</Expiration>"
                + "<Customer><Name>Test</Name></Customer><ProductFeatures><Feature name=\"Tenants\">true</Feature></ProductFeatures>"
                + $"<Signature>{Convert.ToBase64String(new byte[72])}</Signature></License>";

            var response = await SendAsync(admin, HttpMethod.Post, "/api/License", new { Key = key });

            Assert.False((bool)response["isSuccess"]);
            Assert.Equal("Invalid license.", (string)response["errorMessage"]);
            // After the refusal, the licence endpoint still reports zero active users.
            Assert.Equal(0, (int)JObject.Parse(await admin.GetStringAsync("/api/License"))["numberOfActiveUsers"]);
        }

        [Fact]
        public async Task LicenceStoredAsASettingGrantsNothing()
        {
            // A server of its own keeps the License setting and Tenant B written here off the
            // shared fixture.
            await OnOwnServerAsync(async own =>
            {
                var admin = await own.SignInAsync();
                // This is unsigned licence XML naming three features, saved as an ordinary setting
                // in the Reports section instead of through /api/License.
                var key = "<License><Type>Standard</Type><Customer><Name>Made Up</Name></Customer><ProductFeatures><Feature name=\"Tenants\">true</Feature>"
                    + "<Feature name=\"Customization\">true</Feature><Feature name=\"Api\">true</Feature></ProductFeatures></License>";
                await SendAsync(admin, HttpMethod.Post, "/api/settings?section=Reports", new { License = key });
                await SendAsync(admin, HttpMethod.Post, "/api/Tenants", new { Name = "Tenant B", HostnamePattern = "localhost" });

                var current = await admin.GetAsync("/api/Tenants/current");
                var license = JObject.Parse(await admin.GetStringAsync("/api/License"));
                var home = await admin.GetStringAsync("/");
                // The setting is overwritten with text that is not licence XML before the
                // assertions. The login page is then still expected to answer 200.
                await SendAsync(admin, HttpMethod.Post, "/api/settings?section=Reports", new { License = "not a licence" });

                Assert.Equal(HttpStatusCode.NoContent, current.StatusCode);
                Assert.Equal(JTokenType.Null, license["license"].Type);
                // The home page must show no licensee line.
                Assert.DoesNotContain("Licensed to", home);
                Assert.Equal(HttpStatusCode.OK, (await own.CreateBrowser().GetAsync("/Identity/Account/Login")).StatusCode);
            });
        }

        [Fact]
        public async Task SubscriptionIsRefusedByTheSubscriptionServer()
        {
            var admin = await server.SignInAsync();
            // Disposing at the end of the test stops the subscription server.
            await using var subscriptions = await StartSubscriptionServerAsync();

            var response = await SendAsync(admin, HttpMethod.Post, "/api/License/subscription", new { SubscriptionKey = "K-13", Email = "buyer@example.org", SubscriptionPassword = "secret" });

            Assert.False((bool)response["isSuccess"]);
            // The subscription server's refusal text is expected inside the licence service's own
            // error message.
            Assert.Equal("An error has occured during license retrieval: No subscription matches the key 'K-13' and the e-mail address 'buyer@example.org'.", (string)response["errorMessage"]);
        }

        [Fact]
        public async Task DailyLicenceCheckAsksTheSubscriptionServerAndLeavesNoLicence()
        {
            // The subscription server's middleware fills this with the password query value of
            // each request it receives.
            var passwords = new List<string>();
            await using var subscriptions = await StartSubscriptionServerAsync(passwords);
            // The settings are saved in a scope of their own, and that scope is disposed before
            // the job is triggered.
            using (var scope = server.Services.CreateScope())
            {
                var licenseService = scope.ServiceProvider.GetRequiredService<ILicenseService>();
                licenseService.SaveLicenseSetting(SettingKeys.SubscriptionKey, "K-13");
                licenseService.SaveLicenseSetting(SettingKeys.SubscriptionEmail, "buyer@example.org");
                licenseService.SaveLicenseSetting(SettingKeys.SubscriptionPassword, "secret", isEncrypted: true);
            }

            // Triggers the recurring job with id CheckLicense and waits until Hangfire records it
            // as Succeeded.
            await RunAsync(server, services => services.GetRequiredService<IRecurringJobManagerV2>().TriggerJob("CheckLicense"));

            // The stored password is protected; the server is sent the password itself.
            Assert.Equal(new[] { "secret" }, passwords);
            // A fresh scope reads the licence after the check, and no licence is expected to be
            // current.
            using var check = server.Services.CreateScope();
            Assert.Null(check.ServiceProvider.GetRequiredService<ILicenseService>().GetCurrentLicense());
        }

        [Fact]
        public async Task LdapUsersAreSyncedIntoTheUsers()
        {
            var admin = await server.SignInAsync();
            // Saves the LDAP connection settings. The directory must already be reachable at the
            // configured address.
            await ConfigureLdapAsync(admin);

            var result = await admin.GetStringAsync("/Utils/SyncLDAP");

            // Two directory users are expected, ldap.alice and ldap.bob, with the full name and
            // e-mail taken from the directory.
            Assert.EndsWith("of 2 directory users added.", result);
            var users = JArray.Parse(await admin.GetStringAsync("/api/Users"));
            Assert.Contains(users, u => (string)u["userName"] == "ldap.alice" && (string)u["fullName"] == "Alice Directory" && (string)u["email"] == "alice@example.org");
            Assert.Contains(users, u => (string)u["userName"] == "ldap.bob");
        }

        [Fact]
        public async Task LdapSyncIsRefusedToAVisitorNotSignedIn()
        {
            // A fresh browser is not signed in, so the request is answered with a redirect instead
            // of running the sync.
            var response = await server.CreateBrowser().GetAsync("/Utils/SyncLDAP");

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        }

        [Fact]
        public async Task SyncedLdapUserSignsInWithTheDirectoryPassword()
        {
            var admin = await server.SignInAsync();
            await ConfigureLdapAsync(admin);
            // The sync runs first so that ldap.alice exists as a local user.
            await admin.GetStringAsync("/Utils/SyncLDAP");

            // A wrong password gets the login page's error text. The directory password Alice#2026
            // then signs in.
            var wrong = await ServerFixture.PostLoginAsync(server.CreateBrowser(), "ldap.alice", "Wrong#2026");

            Assert.Contains("Invalid user name or password.", await wrong.Content.ReadAsStringAsync());
            await server.SignInAsync("ldap.alice", "Alice#2026");
        }

        [Fact]
        public async Task StartJobsRunOnceThroughHangfire()
        {
            var admin = await server.SignInAsync();
            // Sets Hangfire's static storage to the shared server's storage, the same storage
            // RunAsync polls.
            JobStorage.Current = server.Services.GetRequiredService<JobStorage>();
            // Saving the "Auth" settings schedules the directory job as the start does.
            await ConfigureLdapAsync(admin);

            // The three jobs run one after another, and each is awaited until it succeeds: data
            // migration, then the LDAP sync scheduled by the Auth settings, then the licence
            // check.
            await RunAsync(server, services => services.GetRequiredService<IBackgroundJobClient>().Enqueue<IDataMigrationService>(s => s.MigrateAsync()));
            await RunAsync(server, services => services.GetRequiredService<IRecurringJobManagerV2>().TriggerJob("SyncLdap"));
            await RunAsync(server, services => services.GetRequiredService<IRecurringJobManagerV2>().TriggerJob("CheckLicense"));

            Assert.Contains(JArray.Parse(await admin.GetStringAsync("/api/Users")), u => (string)u["userName"] == "ldap.bob");
        }

        [Fact]
        public async Task StoredSchedulesGetTheirJobsAgainAtStart()
        {
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            // Hangfire refuses the second trigger ("0 6 1,15,L * *") when it is saved and again at the start.
            await admin.PostAsync("/ScheduleReport/SaveReportSchedules", Mail.Json(new { ReportId = reportId, Schedules = new object[]
            {
                new { Kind = "Email", Format = "CSV", TriggerType = "Weekly", Time = "08:30", Days = new[] { "Monday" }, IsEnabled = true },
                new { Kind = "Email", Format = "CSV", TriggerType = "Monthly", Time = "06:00", DaysOfMonth = new[] { "1", "15", "Last" }, IsEnabled = true }
            } }));
            // Takes the id of the first saved schedule, the weekly one. Its recurring job id ends
            // with "-" and this id.
            var scheduleId = (long)JObject.Parse(await admin.GetStringAsync("/ScheduleReport/GetReportSchedules?reportId=" + reportId))["Schedules"].First["ScheduleId"];

            // A new host is built with the fixture's configuration unchanged. Its start is
            // expected to register the stored schedule again.
            await OnOwnServerAsync(server.WithWebHostBuilder(_ => { }), async restarted =>
            {
                using var connection = restarted.Services.GetRequiredService<JobStorage>().GetConnection();
                // Polls up to 100 times at 100 ms, about 10 s, because the job may be registered
                // after the host is already up.
                for (var i = 0; i < 100 && !connection.GetRecurringJobs().Any(job => job.Id.EndsWith("-" + scheduleId)); i++)
                {
                    await Task.Delay(100);
                }
                // Weekly on Monday at 08:30 becomes minute 30, hour 8, any day of month, any
                // month, day of week Mon.
                Assert.Equal("30 8 * * Mon", connection.GetRecurringJobs().Single(job => job.Id.EndsWith("-" + scheduleId)).Cron);
            });
        }

        [Fact]
        public async Task DailyCleanupDeletesOnlyOldTemporaryFiles()
        {
            // A folder with a fresh GUID name under the temp path holds only this test's files.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllText(Path.Combine(folder, "old.csv"), "");
            File.WriteAllText(Path.Combine(folder, "new.csv"), "");
            // old.csv is back-dated eight days while new.csv keeps the current time, and only the
            // old file is expected to be removed.
            File.SetLastWriteTimeUtc(Path.Combine(folder, "old.csv"), DateTime.UtcNow.AddDays(-8));

            // The temp folder setting is overridden for this host alone, and the cleanup job runs
            // to completion on it.
            await OnOwnServerAsync(server.WithWebHostBuilder(builder => builder.UseSetting("AppSettings:TempFolderLocation", folder)),
                own => RunAsync(own, services => services.GetRequiredService<IRecurringJobManagerV2>().TriggerJob("CleanupTemporaryFiles")));

            Assert.Equal(new[] { "new.csv" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }

        [Fact]
        public async Task DumpHoldsTheTablesAndRows()
        {
            var admin = await server.SignInAsync();
            // The connection string contains a single quote so the dump's quoting can be checked:
            // o'brien is expected as o''brien, with the quote doubled as SQL string literals
            // require.
            await SendAsync(admin, HttpMethod.Post, "/api/DataSources", new { Name = "Dump source", Provider = "Sqlite", IsAdvancedMode = true, Value = "Data Source=/tmp/o'brien.db" });

            var dump = await admin.GetStringAsync("/utils/dump");

            Assert.Contains("'Data Source=/tmp/o''brien.db'", dump);
            // Each table is expected as a DELETE followed by INSERTs, with values quoted as
            // strings and nulls as bare null. This dump has no CREATE TABLE.
            Assert.Contains("DELETE FROM [AspNetUsers];", dump);
            Assert.Matches(@"INSERT INTO \[AspNetUsers\] \(.*\) VALUES \(.*'admin'", dump);
            Assert.Contains("INSERT INTO [ReportGenerator] ([Id], [Name], [Description]) VALUES ('1', 'SqlReportGenerator', null);", dump);
            Assert.DoesNotContain("CREATE TABLE", dump);
        }

        [Fact]
        public async Task StructureDumpHoldsOnlyTheDdl()
        {
            var admin = await server.SignInAsync();

            // The structure dump is the counterpart: it holds CREATE TABLE statements and no
            // INSERT rows.
            var structure = await admin.GetStringAsync("/utils/dumpstructure");

            Assert.Contains("CREATE TABLE [AspNetUsers] (", structure);
            Assert.Contains("CREATE TABLE [ReportGenerator] (", structure);
            Assert.DoesNotContain("INSERT", structure);
        }

        [Fact]
        public async Task IFrameSampleShowsThePostedValues()
        {
            // The form is posted without signing in, and the page is expected to echo each field
            // as a table row.
            var response = await server.CreateBrowser().PostAsync("/IFrameSample/Index", new FormUrlEncodedContent(new Dictionary<string, string> { ["Region"] = "North", ["Amount"] = "12" }));

            var page = await response.Content.ReadAsStringAsync();
            Assert.Contains("<tr><th>Region</th><td>North</td></tr>", page);
            Assert.Contains("<tr><th>Amount</th><td>12</td></tr>", page);
        }

        [Fact]
        public async Task UnhandledErrorGivesTheErrorPage()
        {
            // A Production host is used so that the application's error page answers instead of
            // the development exception page.
            await OnOwnServerAsync(async own =>
            {
                var admin = await own.SignInAsync();

                // Asking for a user id that does not exist is expected to end in an unhandled
                // error.
                var response = await admin.GetAsync("/api/Users/no-such-user");

                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Contains("An error occurred while processing your request.", await response.Content.ReadAsStringAsync());
            });
        }

        [Fact]
        public async Task RestartStopsTheApplication()
        {
            // Over Kestrel's socket, as the program runs: the answer is written before the host stops.
            var kestrel = new ProductionServer();
            // Port 0 lets the system choose a free port. The chosen address is read back from
            // IServerAddressesFeature below.
            kestrel.UseKestrel(0);
            kestrel.StartServer();
            await OnOwnServerAsync(kestrel, async own =>
            {
                // A plain HttpClient sends to the real address so the call crosses the socket. Its
                // default handler keeps the sign-in cookie for the next request.
                var admin = new HttpClient { BaseAddress = new Uri(own.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First()) };
                await ServerFixture.PostLoginAsync(admin, "admin", ServerFixture.AdminPassword);

                var text = await admin.GetStringAsync("/App/Restart");

                Assert.Equal("The service has been restarted.", text);
                // The reply arrives first, and then ApplicationStopping being cancelled shows that
                // a stop of the host was requested.
                Assert.True(own.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
            });
        }

        /// <summary>
        /// Serializes the body as UTF-8 JSON and parses the reply as a JSON object whatever the
        /// status code, so a reply that is not a JSON object fails the parse.
        /// </summary>
        private static async Task<JObject> SendAsync(HttpClient client, HttpMethod method, string url, object body)
        {
            var response = await client.SendAsync(new HttpRequestMessage(method, url) { Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") });
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        private static async Task ConfigureLdapAsync(HttpClient admin)
        {
            var saved = await SendAsync(admin, HttpMethod.Post, "/api/settings?section=Auth", new Dictionary<string, string>
            {
                ["LdapServer"] = Environment.GetEnvironmentVariable("TEST_LDAP_SERVER") ?? "127.0.0.1:53389",
                ["LdapBaseDn"] = Environment.GetEnvironmentVariable("TEST_LDAP_BASEDN") ?? "dc=example,dc=org",
                ["LdapUsername"] = Environment.GetEnvironmentVariable("TEST_LDAP_USER") ?? "cn=admin,dc=example,dc=org",
                ["LdapPassword"] = Environment.GetEnvironmentVariable("TEST_LDAP_PASSWORD") ?? "secret"
            });
            // On failure, the server's errorMessage becomes the assertion message.
            Assert.True((bool)saved["isSuccess"], (string)saved["errorMessage"]);
        }

        /// <summary>
        /// Starts the subscription server stand-in on a free port of this machine and points the
        /// setting SubscriptionServiceUrl at it; collects the passwords it is sent.
        /// </summary>
        private async Task<IAsyncDisposable> StartSubscriptionServerAsync(List<string> passwords = null)
        {
            // Port 0 makes the subscription server bind a free port. After start, app.Urls holds
            // the one actual address.
            var app = SubscriptionServerApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
            app.Use(async (context, next) =>
            {
                // Records the password query value of each request, or nothing when no list was
                // given, and then hands on to the rest of the pipeline.
                passwords?.Add(context.Request.Query["password"]);
                await next();
            });
            await app.StartAsync();
            // The URL is written into the shared server's live configuration, so its later licence
            // calls reach this subscription server.
            server.Services.GetRequiredService<IConfigurationRoot>()["SubscriptionServiceUrl"] = app.Urls.Single();
            return app;
        }

        /// <summary>
        /// Creates a job through the server's own Hangfire services and waits until its server ran it.
        /// </summary>
        private static async Task RunAsync(WebApplicationFactory<Program> factory, Func<IServiceProvider, string> createJob)
        {
            // createJob returns the Hangfire job id, from either Enqueue or TriggerJob.
            var jobId = createJob(factory.Services);
            var connection = factory.Services.GetRequiredService<JobStorage>().GetConnection();
            // Polls every 100 ms, up to 300 times or about 30 s, while the job has no state or a
            // state other than Succeeded or Failed. A Failed job, or one still running at the
            // limit, then fails the assertion below.
            for (var i = 0; i < 300 && connection.GetJobData(jobId)?.State is not ("Succeeded" or "Failed"); i++)
            {
                await Task.Delay(100);
            }
            Assert.Equal("Succeeded", connection.GetJobData(jobId).State);
        }

        /// <summary>
        /// A server of its own, as it runs outside development (with the error page).
        /// </summary>
        private Task OnOwnServerAsync(Func<ServerFixture, Task> test)
        {
            return OnOwnServerAsync(new ProductionServer(), test);
        }

        /// <summary>
        /// Runs the test on the given server of its own; Hangfire's static storage and log go back to
        /// the shared server afterwards.
        /// </summary>
        private async Task OnOwnServerAsync<T>(T own, Func<T, Task> test) where T : IDisposable
        {
            // The using declaration ends with the try block, so the finally runs after the own
            // host is disposed. It restores the static storage and log provider that the own host
            // may have replaced.
            try
            {
                // Disposing shuts the own host down, whether the test ends normally or throws.
                using var owned = own;
                await test(own);
            }
            finally
            {
                JobStorage.Current = server.Services.GetRequiredService<JobStorage>();
                LogProvider.SetCurrentLogProvider(new AspNetCoreLogProvider(server.Services.GetRequiredService<ILoggerFactory>()));
            }
        }

        private class ProductionServer : ServerFixture
        {
            protected override void ConfigureWebHost(IWebHostBuilder builder)
            {
                base.ConfigureWebHost(builder);
                // Set after the base setup, so Production replaces any environment the fixture
                // chose.
                builder.UseEnvironment("Production");
            }
        }
    }
}
