/*
 * An MVC action result that writes a JSON envelope whose first property is "result": "ok",
 * followed by one property per public property of the wrapped data. Execution runs from
 * ExecuteResultAsync to WriteResponseAsync, which sets the status and content type and opens the
 * writers. It then passes to WriteDataToJsonAsync, which fills in the payload. Query and DataModel
 * values are written by their own client-side JSON writers, and other values go through the shared
 * camel-case serializer. Both writing steps are virtual, so a subclass can change the envelope or
 * the payload.
 */
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Korzh.EasyQuery.AspNetCore
{
    public class EqOkResult: ActionResult
	{
        protected object Data;

        public EqOkResult()
        {
        }

        public EqOkResult(object data)
        {
            Data = data;
        }

        public override Task ExecuteResultAsync(ActionContext context)
        {
            return WriteResponseAsync(context.HttpContext.Response);
        }

        public override void ExecuteResult(ActionContext context)
        {
            // The synchronous path blocks on the async one, so both produce the same output.
            ExecuteResultAsync(context).GetAwaiter().GetResult();
        }

        protected virtual async Task WriteResponseAsync(HttpResponse response)
        {
            response.StatusCode = (int)System.Net.HttpStatusCode.OK;
            response.ContentType = "application/json";
            var bodyControl = response.HttpContext.Features.Get<IHttpBodyControlFeature>();
            // The writers are disposed synchronously when the using blocks end, and that disposal
            // flushes to the body. Allowing synchronous IO keeps the server from rejecting that
            // flush.
            if (bodyControl != null) bodyControl.AllowSynchronousIO = true;

            // UTF8Encoding(false) omits the byte-order mark, so the body starts directly with the
            // opening brace.
            using (var streamWriter = new System.IO.StreamWriter(response.Body, new System.Text.UTF8Encoding(false)))
            using (JsonWriter jsonWriter = new JsonTextWriter(streamWriter))
            {
                await jsonWriter.WriteStartObjectAsync();
                await jsonWriter.WritePropertyNameAsync("result");
                await jsonWriter.WriteValueAsync("ok");

                await WriteDataToJsonAsync(jsonWriter);

                await jsonWriter.WriteEndObjectAsync();
            }
        }

        protected virtual async Task WriteDataToJsonAsync(JsonWriter writer)
        {
            if (Data != null)
            {
                // Properties are written in reflection order, each with its first letter lowered,
                // for example QueryList becomes queryList.
                var props = Data.GetType().GetProperties();
                foreach (var prop in props)
                {
                    var propType = prop.PropertyType;
                    var propName = FormatPropertyName(prop.Name);
                    var propValue = prop.GetValue(Data);

                    await writer.WritePropertyNameAsync(propName);
                    // The declared property type, not the runtime value, picks the branch. A null
                    // Query or DataModel is still written as an explicit null.
                    if (propType.IsInheritedFrom(typeof(Query)))
                    {
                        if (propValue != null)
                        {
                            await (propValue as Query).WriteToJsonAsync(writer, QueryReadWriteOptions.ClientSide);
                        }
                        else
                        {
                            await writer.WriteNullAsync();
                        }
                    }
                    else if (propType.IsInheritedFrom(typeof(DataModel)))
                    {
                        if (propValue != null)
                        {
                            await (propValue as DataModel).WriteToJsonAsync(writer, ModelReadWriteOptions.ClientSide);
                        }
                        else
                        {
                            await writer.WriteNullAsync();
                        }
                    }
                    else
                    {
                        // Everything else, including nested objects and null, goes through the
                        // camel-case serializer from HttpResponseExtensions.
                        writer.WriteObject(propValue);
                    }
                }
            }
        }

        private string FormatPropertyName(string name)
        {
            var chars = name.ToCharArray();
            chars[0] = char.ToLowerInvariant(chars[0]);
            return new string(chars);
        }
    }
}
