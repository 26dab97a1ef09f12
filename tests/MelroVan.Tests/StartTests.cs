/*
 * Checks sign-in through a browser client from the shared fixture. An anonymous request to the
 * root is redirected to the Identity login page. The admin signs in and gets a main page with the
 * report tree, and a wrong password brings back the login page with an error.
 */
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace MelroVan.Tests
{
    [Collection("Server")]
    public class StartTests
    {
        private readonly ServerFixture server;

        public StartTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task AnonymousMainPageIsSentToLogin()
        {
            var response = await server.CreateBrowser().GetAsync("/");

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            // Only the start of the path is compared, so anything after it, such as a query
            // string, does not matter.
            Assert.StartsWith("/Identity/Account/Login", response.Headers.Location.PathAndQuery);
        }

        [Fact]
        public async Task AdminSignsInAndGetsMainPage()
        {
            var browser = server.CreateBrowser();
            var signIn = await ServerFixture.PostLoginAsync(browser, "admin", ServerFixture.AdminPassword);

            var page = await browser.GetStringAsync("/");

            // A browser drops a SameSite=None cookie that comes over plain HTTP.
            Assert.DoesNotContain(signIn.Headers.GetValues("Set-Cookie"), cookie => cookie.StartsWith(".AspNetCore.Identity.Application=") && cookie.Contains("samesite=none"));

            Assert.Contains("Signed in as admin", page);
            Assert.Contains("id=\"report-tree\"", page);
        }

        [Fact]
        public async Task WrongPasswordIsRefused()
        {
            var response = await ServerFixture.PostLoginAsync(server.CreateBrowser(), "admin", "wrong");

            // A refused sign-in gives no error status: the login page comes back with 200 and the
            // message in its body.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Invalid user name or password.", await response.Content.ReadAsStringAsync());
        }
    }
}
