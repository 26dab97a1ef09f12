/*
 * Calls the subscription service's GetLicense endpoint over HTTPS with the subscription
 * credentials and host name, and returns the license string from the JSON response. An error
 * response with a body is turned into a WebException carrying the server's ExceptionMessage. A
 * failure with no response is rethrown unchanged. The base URL comes from configuration, with a
 * built-in fallback.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;

namespace MelroVan.Services
{
    public class SubscriptionService : ISubscriptionService
    {
        private readonly IConfigurationRoot configuration;

        public SubscriptionService(IConfigurationRoot configuration)
        {
            this.configuration = configuration;
        }

        public string RetrieveLicense(string subscriptionKey, string email, string subscriptionPassword, string hostName)
        {
            // ServicePointManager is process-wide, so this sets TLS 1.2 for every later request in
            // the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (WebClient wc = new WebClient())
            {
                // Key, password and email are URL-encoded before going into the query string, and
                // hostName is appended as given.
                subscriptionKey = System.Web.HttpUtility.UrlEncode(subscriptionKey);
                subscriptionPassword = System.Web.HttpUtility.UrlEncode(subscriptionPassword);
                email = System.Web.HttpUtility.UrlEncode(email);

                // The setting SubscriptionServiceUrl points the requests at another server.
                var url = configuration["SubscriptionServiceUrl"] ?? "https://www.melrovan.example";
                url = url + "/api/Subscription/GetLicense?key=" + subscriptionKey + "&password=" + subscriptionPassword + "&email=" + email + "&hostname=" + hostName;

                try
                {
                    // The endpoint returns the license as a JSON string literal, so it is
                    // deserialized to string instead of used raw.
                    return JsonConvert.DeserializeObject<string>(wc.DownloadString(new Uri(url)));
                }
                catch (WebException ex)
                {
                    // With no response, as on a connection failure, there is no body to read, so
                    // the original exception propagates.
                    if (ex.Response == null)
                        throw;

                    dynamic jsonResponse = JsonConvert.DeserializeObject(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd());
                    throw new WebException(jsonResponse.ExceptionMessage.ToString());
                }
            }
        }
    }
}
