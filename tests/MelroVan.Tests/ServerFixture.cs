using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace MelroVan.Tests
{
    /// <summary>
    /// The report server through its real start, on a fresh application database.
    /// </summary>
    public class ServerFixture : WebApplicationFactory<Program>
    {
        public const string AdminPassword = "Admin#2026";

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("SystemSettings:DatabaseConnectionString", "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
        }

        public HttpClient CreateBrowser()
        {
            return CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });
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

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
