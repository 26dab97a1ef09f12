/*
 * Shares one camel-case Newtonsoft configuration for writing JSON, either as a whole response body
 * or into an open JsonWriter. The static constructor builds the settings and the serializer once,
 * and both methods reuse them.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.AspNetCore.Http
{
    public static class HttpResponseExtensions
    {
        private static JsonSerializerSettings _jsonSettings;
        private static JsonSerializer _serializer;

        static HttpResponseExtensions()
        {
            _jsonSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
            _serializer = JsonSerializer.Create(_jsonSettings);
        }

        public static async Task WriteJsonAsync(this HttpResponse response, object data)
        {
            response.ContentType = "application/json";
            // The whole payload is serialized to a string first, so the content type is set before
            // any body bytes are written.
            var json = JsonConvert.SerializeObject(data, _jsonSettings);
            await response.WriteAsync(json);
        }


        public static void WriteObject(this JsonWriter jsonWriter, object data)
        {
            _serializer.Serialize(jsonWriter, data);
        }
    }
}
