/*
 * Drives the settings API through a signed-in admin client. Each section is stored and read back
 * on its own, and a secret value is kept encrypted in the database. Auth settings add or remove
 * the recurring "SyncLdap" job in Hangfire storage. An uploaded file is served back unchanged, and
 * the test-mail endpoint reports both a delivered mail and a refused port. The System-section test
 * builds the controller by hand, so its write and its stop request land on a temporary copy and a
 * recording lifetime instead of the shared server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.Storage;
using MelroVan.Configuration;
using MelroVan.Controllers;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelroVan.Tests
{
    /// <summary>
    /// The administrator's settings API, the logo upload and the test e-mail.
    /// </summary>
    [Collection("Server")]
    public class SettingsTests
    {
        private readonly ServerFixture server;

        public SettingsTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task SettingsAreKeptPerSectionWithSecretsEncrypted()
        {
            var admin = await server.SignInAsync();
            // A fresh name per run, so a value left by an earlier run cannot make the read-back
            // pass.
            var name = "Reports " + Guid.NewGuid();

            await admin.PostAsync("/api/settings?section=General", Mail.Json(new { WebsiteName = name }));
            await admin.PostAsync("/api/settings?section=Email", Mail.Json(new { SmtpPassword = "p4ss" }));

            Assert.Equal(name, (string)JObject.Parse(await admin.GetStringAsync("/api/settings?section=General"))["WebsiteName"]);
            var email = JObject.Parse(await admin.GetStringAsync("/api/settings?section=Email"));
            Assert.Equal("p4ss", (string)email["SmtpPassword"]);
            // Sections are read apart: the General key must not turn up in the Email section.
            Assert.Null(email["WebsiteName"]);
            using (var scope = server.Services.CreateScope())
            {
                // Reads the row straight from the repository, past the controller, to see the
                // value as stored rather than the plain value the API returns.
                var stored = scope.ServiceProvider.GetRequiredService<IUnitOfWork>().Repository.Get<Setting>(s => s.Key == "SmtpPassword").Single();
                Assert.True(stored.IsEncrypted);
                Assert.NotEqual("p4ss", stored.Value);
            }
        }

        [Fact]
        public async Task AuthSettingsScheduleTheLdapSync()
        {
            var admin = await server.SignInAsync();

            await admin.PostAsync("/api/settings?section=Auth", Mail.Json(new { LdapServer = "127.0.0.1:1" }));
            // Sampled between the two posts because the second one, with an empty server, must
            // remove the job again; checking only at the end would see just the final state.
            var scheduled = LdapJobExists();
            await admin.PostAsync("/api/settings?section=Auth", Mail.Json(new { LdapServer = "" }));

            Assert.True(scheduled);
            Assert.False(LdapJobExists());
        }

        [Fact]
        public async Task SystemSettingsAreWrittenToAppSettingsAndStopTheServer()
        {
            // The action behind its filters, on a copy of appsettings.json and a lifetime that records the stop:
            // this test server goes on serving the other tests.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            // A copy, so the write below leaves the project's own appsettings.json as it is.
            File.Copy(Path.Combine(server.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "appsettings.json"), file);
            var lifetime = new RecordedLifetime();
            using (var scope = server.CreateAdminRequestScope())
            {
                var services = scope.ServiceProvider;
                // The last argument points WritableOptions at the copy, under the "SystemSettings"
                // section that the assertion below reads.
                var options = new WritableOptions<SystemSettings>(services.GetRequiredService<IOptionsMonitor<SystemSettings>>(), services.GetRequiredService<IConfigurationRoot>(), "SystemSettings", file);
                // ActivatorUtilities takes the given options and lifetime for the parameters they
                // match and fills the rest from the admin scope.
                var controller = ActivatorUtilities.CreateInstance<SettingsController>(services, options, lifetime);

                Assert.True((await controller.SaveSettingsAsync("System", new Dictionary<string, string> { ["ServerPort"] = "5999" })).IsSuccess);
            }

            // Read from the JSON file itself rather than from configuration, so the test sees
            // exactly what was written.
            Assert.Equal("5999", (string)JObject.Parse(File.ReadAllText(file))["SystemSettings"]["ServerPort"]);
            Assert.True(lifetime.Stopped);
        }

        [Fact]
        public async Task UploadedLogoIsServed()
        {
            var admin = await server.SignInAsync();
            var name = "logo-" + Guid.NewGuid() + ".png";
            var image = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };

            // The part is named "formFile" and carries the unique file name, which the next line
            // expects to find under /uploads.
            var response = await admin.PostAsync("/api/settings/fileupload/0", new MultipartFormDataContent { { new ByteArrayContent(image), "formFile", name } });

            Assert.True((bool)JObject.Parse(await response.Content.ReadAsStringAsync())["isSuccess"]);
            // Fetched through a separate client rather than the admin one and compared byte for
            // byte.
            Assert.Equal(image, await server.CreateClient().GetByteArrayAsync("/uploads/" + name));
            // Removes the upload from the web root so the shared server keeps no file from this
            // test.
            File.Delete(Path.Combine(server.Services.GetRequiredService<IWebHostEnvironment>().WebRootPath, "uploads", name));
        }

        [Fact]
        public async Task TestEmailReachesTheSinkAndAClosedPortIsReported()
        {
            var admin = await server.SignInAsync();
            var address = await Mail.UseSinkAsync(admin);
            // Binding to port 0 lets the OS pick a free port; stopping the listener at once leaves
            // a port that nothing should be listening on when the second test mail tries it.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();

            // The two posts differ only in SmtpPort: first the sink's port, then the closed one.
            var sent = JObject.Parse(await (await admin.PostAsync("/api/testEmail", Mail.Json(new { SmtpPort = Mail.Port }))).Content.ReadAsStringAsync());
            var failed = JObject.Parse(await (await admin.PostAsync("/api/testEmail", Mail.Json(new { SmtpPort = closedPort.ToString() }))).Content.ReadAsStringAsync());

            Assert.True((bool)sent["isSuccess"]);
            Assert.Contains("Test mail from MelroVan", await Mail.WaitForAsync("To: " + address));
            Assert.False((bool)failed["isSuccess"]);
            Assert.Equal("Failure sending mail.", (string)failed["errorMessage"]);
        }

#pragma warning disable CS0618 // the controller asks for the obsolete IApplicationLifetime
        /// <summary>
        /// Records a stop request instead of stopping: StopApplication only sets Stopped, and the
        /// three tokens are None and never fire.
        /// </summary>
        private class RecordedLifetime : IApplicationLifetime
#pragma warning restore CS0618
        {
            public bool Stopped { get; private set; }
            public CancellationToken ApplicationStarted => CancellationToken.None;
            public CancellationToken ApplicationStopping => CancellationToken.None;
            public CancellationToken ApplicationStopped => CancellationToken.None;
            public void StopApplication() => Stopped = true;
        }

        /// <summary>
        /// Opens a connection to Hangfire's storage on each call and looks for the recurring job by
        /// its id.
        /// </summary>
        private bool LdapJobExists()
        {
            using (var connection = server.Services.GetRequiredService<JobStorage>().GetConnection())
            {
                return connection.GetRecurringJobs().Any(job => job.Id == "SyncLdap");
            }
        }
    }
}
