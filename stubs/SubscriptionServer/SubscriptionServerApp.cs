// Stand-in for the vendor's subscription server, written from the project's caller (MelroVan's
// SubscriptionService). It holds no subscriptions, so it refuses every licence request, in the form
// the caller reads as an error: a non-success status with a JSON body whose ExceptionMessage says why.

using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SubscriptionServer
{
    public static class SubscriptionServerApp
    {
        // The caller reads the member names as written (ExceptionMessage).
        private static readonly JsonSerializerOptions AsWritten = new JsonSerializerOptions();

        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        /// <summary>
        /// The server with its one endpoint, GET api/Subscription/GetLicense?key&amp;password&amp;email&amp;hostname.
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            app.MapGet("/api/Subscription/GetLicense", (HttpRequest request) =>
            {
                string key = request.Query["key"], email = request.Query["email"];
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(request.Query["password"]) || string.IsNullOrEmpty(request.Query["hostname"]))
                {
                    return Results.Json(new { ExceptionMessage = "The subscription key, e-mail address, password and host name are required." }, AsWritten, statusCode: 400);
                }
                return Results.Json(new { ExceptionMessage = $"No subscription matches the key '{key}' and the e-mail address '{email}'." }, AsWritten, statusCode: 400);
            });
            return app;
        }
    }
}
