/*
 * Handles the client requests of a query-builder UI as ASP.NET Core middleware: any request whose
 * path continues below the configured endpoint is matched by HTTP method and path against a static
 * routing table. Each match gives an action name plus model, query and format ids. A manager is
 * resolved for each request, and an optional auth provider may deny the action. The action's
 * result is written as a JSON object whose "result" property is "ok" or "error". Requests outside
 * the endpoint go to the next middleware, and exceptions thrown by an action become a 400 error
 * response.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Korzh.EasyQuery.Services;

namespace Korzh.EasyQuery.AspNetCore
{

    public class EasyQueryMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly EasyQueryOptions _options;

        /// <summary>
        /// The next delegate is the rest of the pipeline; it is invoked only for requests this
        /// middleware does not answer itself.
        /// </summary>
        public EasyQueryMiddleware(RequestDelegate next, EasyQueryOptions options)
        {
            _next = next;
            _options = options;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // StartsWithSegments matches on whole path segments, so with endpoint "/api/easyquery"
            // the path "/api/easyquery/models/m1" gives relative "/models/m1". A path equal to the
            // endpoint gives an empty remainder and is passed on.
            if (context.Request.Path.StartsWithSegments(_options.Endpoint, out var relative) && !string.IsNullOrEmpty(relative))
            {
                await HandleEqRequestAsync(context, relative);
                return;
            }

            await _next.Invoke(context);
        }

        async Task HandleEqRequestAsync(HttpContext context, PathString relativePath)
        {
            // The JSON readers and writers below work on the body streams synchronously in part.
            var bodyControl = context.Features.Get<IHttpBodyControlFeature>();
            if (bodyControl != null) bodyControl.AllowSynchronousIO = true;

            // This check and the one below sit outside the try block, so their exceptions are not
            // turned into a 400 response and reach the host's error handling.
            if (_options.ManagerResolver == null) {
                throw new EasyQueryManagerError(
                    "EasyQueryManagerResolver is not defined.\n" +
                    "You possibly forgot to add AddEasyQuery().UseSqlManager() at Startup.ConfigServices"
                );
            }

            EasyQueryManagerBase eqManager =
                _options.ManagerResolver?.Invoke(context.RequestServices, _options);

            if (eqManager == null)
                throw new EasyQueryManagerError("Can't find EasyQuery Service");


            string relative = relativePath.ToString();
            string action = "";

            string modelId = "";
            string queryId = "";
            string editorId = "";
            string formatType = "";

            // The first entry whose pattern and method both match wins. For GET
            // "/models/m1/queries", GetQuery needs a non-empty query id and fails, so GetQueryList
            // is chosen.
            foreach (var endpoint in _routing)
            {
                MatchCollection parts = endpoint.Regex.Matches(relative);
                // Every pattern is anchored with ^ and $, so a match yields either zero results or
                // exactly one.
                if (parts.Count == 1 && context.Request.Method.ToUpper() == endpoint.Method)
                {
                    modelId = parts[0].Groups[1].Value;
                    // Groups.Count includes group 0, so a pattern with two capture groups reports
                    // 3. For "/models/m1/queries/q7/sync", modelId is "m1" and queryId is "q7".
                    // The second group is also copied into editorId because GetValueList uses that
                    // slot for its value-list id.
                    if (parts[0].Groups.Count > 2)
                    {
                        queryId = parts[0].Groups[2].Value;
                        editorId = queryId;
                    }
                    // Only the ExportResult pattern has a third group, which holds the export
                    // format.
                    if (parts[0].Groups.Count > 3)
                    {
                        formatType = parts[0].Groups[3].Value;
                    }
                    action = endpoint.Action;
                    break;
                }
            }

            // No route matched, so the request gets an empty 404 and is not passed to the next
            // middleware.
            if (string.IsNullOrEmpty(action))
            {
                context.Response.StatusCode = 404;
                return;
            }

            // Without a resolver, or when it returns null, every action is allowed. A refusal
            // gives an empty 403.
            IEqAuthProvider authProvider = _options.AuthProviderResolver?.Invoke(context.RequestServices);
            if (authProvider != null && 
                !await authProvider.IsAuthorizedAsync(eqManager, action)) {
                context.Response.StatusCode = 403;
                return;
            }

            // Exceptions from any action below, including those raised while writing JSON, are
            // reported as a 400 with the exception message.
            try
            {
                switch (action){

                    case "GetModel": {
                        DataModel dataModel = eqManager.GetModel(modelId);
                        if (dataModel != null)
                        {
                            await WriteOkJsonResponseAsync(context, async jsonWriter => {
                                await jsonWriter.WritePropertyNameAsync("model");
                                await dataModel.WriteToJsonAsync(jsonWriter, ModelReadWriteOptions.ClientSideContent);
                            });
                            return;
                        }
                        // The status code is set before the error body is written, because it goes
                        // out with the response headers.
                        context.Response.StatusCode = 404;
                        await WriteErrorJsonResponseAsync(context, "Model [" + modelId + "] not found");
                        return;
                    }

                    case "GetQuery": {
                        Query query = eqManager.GetQuery(modelId, queryId);
                        if (query != null)
                        {
                            await WriteOkJsonResponseAsync(context, async jsonWriter => {
                                await jsonWriter.WritePropertyNameAsync("query");
                                await query.WriteToJsonAsync(jsonWriter, QueryReadWriteOptions.ClientSideContent);
                            });
                            return;
                        }
                        context.Response.StatusCode = 404;
                        await WriteErrorJsonResponseAsync(context, "Query [" + queryId + "] not found");
                        return;
                    }

                    case "GetQueryList": {
                        IEnumerable<QueryListItem> queryList = eqManager.GetQueryList(modelId);
                        await WriteOkJsonResponseAsync(context, async jsonWriter => {
                            await jsonWriter.WritePropertyNameAsync("queries");
                            jsonWriter.WriteObject(queryList);
                        });
                        return;
                    }

                    case "NewQuery": {
                        // The order matters: a query must exist before the request body can be
                        // read into it, and InitQueryAsync then works on that loaded query.
                        eqManager.CreateQueryIfNotExists(modelId);
                        await eqManager.ReadRequestContentFromStreamAsync(modelId, context.Request.Body);
                        await eqManager.InitQueryAsync();
                        await WriteOkJsonResponseAsync(context, async jsonWriter => {
                            await jsonWriter.WritePropertyNameAsync("query");
                            await eqManager.Query.WriteToJsonAsync(jsonWriter, QueryReadWriteOptions.ClientSideContent);
                        });
                        return;
                    }

                    case "SaveQuery": {
                        await eqManager.ReadRequestContentFromStreamAsync(modelId, context.Request.Body);
                        await eqManager.SaveQueryToStoreAsync();
                        await WriteOkJsonResponseAsync(context, null);
                        return;
                    }

                    case "RemoveQuery": {
                        eqManager.RemoveQuery(modelId, queryId); // there is no suitable request body in case of removal
                        await WriteOkJsonResponseAsync(context, null);
                        return;
                    }

                    case "SyncQuery": {
                        await eqManager.ReadRequestContentFromStreamAsync(modelId, context.Request.Body);
                        eqManager.SyncQuery();

                        // The save is checked separately against "SaveQuery" permission, because
                        // the earlier check only authorized "SyncQuery".
                        if (_options.SaveQueryOnSync && 
                           (authProvider == null || await authProvider.IsAuthorizedAsync(eqManager, "SaveQuery"))) 
                            await eqManager.SaveQueryToStoreAsync();

                        await WriteOkJsonResponseAsync(context, async jsonWriter => {
                            // When statement building is off, the response contains only "result":
                            // "ok".
                            if (_options.BuildQueryOnSync) {
                                QueryBuilderResult qbr = eqManager.BuildQuery();
                                await jsonWriter.WritePropertyNameAsync("statement");
                                await jsonWriter.WriteValueAsync(qbr.Statement);
                            }
                        });
                        return;
                    }

                    case "GetValueList": {
                        // editorId holds the second path segment after "valuelists", which may
                        // contain colons.
                        IEnumerable<ListItem> values = eqManager.GetValueList(modelId, editorId);
                        await WriteOkJsonResponseAsync(context, async jsonWriter => {
                            await jsonWriter.WritePropertyNameAsync("values");
                            jsonWriter.WriteObject(values);
                        });
                        return;
                    }

                    case "ExecuteQuery": {
                        // The query to execute comes from the request body and not from the
                        // queryId in the path.
                        await eqManager.ReadRequestContentFromStreamAsync(modelId, context.Request.Body);
                        IEqResultSet resultSet = eqManager.ExecuteQuery();
                        await WriteOkJsonResponseAsync(context, async jsonWriter => {
                            await jsonWriter.WritePropertyNameAsync("resultSet");
                            jsonWriter.WriteObject(resultSet);
                            await jsonWriter.WritePropertyNameAsync("paging");
                            // Paging is read from the manager after execution and written next to
                            // the result set.
                            jsonWriter.WriteObject(eqManager.Paging);
                        });
                        return;
                    }

                    case "ExportResult": {
                        await eqManager.ReadRequestContentFromStreamAsync(modelId, context.Request.Body);

                        // The content type is set first, because the file extension below is
                        // derived from it.
                        context.Response.ContentType = eqManager.GetContentTypeByExportFormat(formatType);
                        // A query named "Sales/Q1?" exported as "text/csv" gives "SalesQ1.csv".
                        // The name comes from the query loaded from the body.
                        string filename = GetValidFileName(eqManager.Query.Name) + "." + FileExtentionByContentType(context.Response.ContentType);

                        // UrlEncode escapes characters that are not safe in the header value and
                        // turns spaces into '+'.
                        context.Response.Headers.Add("Content-Disposition", new StringValues(string.Format("attachment; filename=\"{0}\"", HttpUtility.UrlEncode(filename))));
                        await eqManager.ExportQueryResultAsync(formatType, context.Response.Body);
                        return;
                    }

                    default: break;
                }
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 400;
                await WriteErrorJsonResponseAsync(context, e.Message);
                return;
            }

            // Only an action name without a case in the switch reaches this call.
            await _next.Invoke(context);
        }

        /// <summary>
        /// Maps a MIME type to a file extension by taking the text after the slash. For example,
        /// "application/vnd.ms-excel" gives "xls", "application/msword" gives "doc",
        /// "application/pdf" gives "pdf" and "text/csv" gives "csv". Types under neither prefix
        /// give "txt".
        /// </summary>
        private string FileExtentionByContentType(string contentType) {
            if (contentType.StartsWith("application"))
            {
                string ext = contentType.Substring("application".Length + 1);
                if (ext == "vnd.ms-excel")
                    return "xls";
                if (ext == "msword")
                    return "doc";
                return ext;
            }

            if (contentType.StartsWith("text"))
            {
                return contentType.Substring("text".Length + 1);
            }
            return "txt";
        }

        private string GetValidFileName(string queryName)
        {
            // A character class is built from the platform's invalid file-name characters, escaped
            // so the Regex treats them literally. Every match is removed, not replaced, so a name
            // made only of such characters becomes empty.
            string invalidChars = new string(Path.GetInvalidFileNameChars());
            var replaceTo = new Regex(string.Format("[{0}]", Regex.Escape(invalidChars)));
            return replaceTo.Replace(queryName, "");
        }

        /// <summary>
        /// Model ids may be empty because their groups use *. GetQuery and RemoveQuery need a
        /// non-empty query id because theirs use +. Value-list ids and export formats also accept
        /// colons, and every route allows an optional trailing slash. Several patterns are shared
        /// and told apart only by method, and order decides between GET routes.
        /// </summary>
        private static readonly Endpoint[] _routing = new Endpoint[]
        {
            new Endpoint("GetModel", @"^/models/([\w-.]*)/?$", "GET"),
            new Endpoint("GetQuery", @"^/models/([\w-.]*)/queries/([\w-.]+)/?$", "GET"),
            new Endpoint("SaveQuery", @"^/models/([\w-.]*)/queries/([\w-.]*)/?$", "PUT"),
            new Endpoint("NewQuery", @"^/models/([\w-.]*)/queries/?$", "POST"),
            new Endpoint("RemoveQuery", @"^/models/([\w-.]*)/queries/([\w-.]+)/?$", "DELETE"),
            new Endpoint("GetQueryList", @"^/models/([\w-.]*)/queries/?$", "GET"),
            new Endpoint("SyncQuery", @"^/models/([\w-.]*)/queries/([\w-.]*)/sync/?$", "POST"),
            new Endpoint("ExecuteQuery", @"^/models/([\w-.]*)/queries/([\w-.]*)/execute/?$", "POST"),
            new Endpoint("GetValueList", @"^/models/([\w-.]*)/valuelists/([\w-.:]*)/?$", "GET"),
            new Endpoint("ExportResult", @"^/models/([\w-.]*)/queries/([\w-.]*)/export/([\w-.:]*)/?$", "POST"),
        };

        /// <summary>
        /// Holds one routing entry. Because _routing is static, each Regex is built once for all
        /// requests.
        /// </summary>
        private struct Endpoint
        {
            public readonly string Action;
            public readonly Regex Regex;
            public readonly string Method;

            public Endpoint(string action, string regex, string method)
            {
                Action = action;
                Regex = new Regex(regex);
                Method = method;
            }
        }

        /// <summary>
        /// Writes a single JSON object: "result" comes first, followed by whatever the callback
        /// adds. The callback runs inside the open object, so it must write only property name and
        /// value pairs. An error gives {"result":"error","message":"Model [m1] not found"}.
        /// </summary>
        private async Task WriteJsonResponseAsync(
            HttpContext context,
            string result,
            Func<JsonWriter, Task> writeContentAction
        ) { 
            // Set before any body bytes are written, while the headers can still change.
            context.Response.ContentType = "application/json; charset=utf-8";

            // Disposing the writers at the end of these using blocks flushes the buffered JSON to
            // the response body.
            using (var streamWriter = new StreamWriter(context.Response.Body, _utf8NoBom))
            using (JsonWriter jsonWriter = new JsonTextWriter(streamWriter)) {
                await jsonWriter.WriteStartObjectAsync();
                await jsonWriter.WritePropertyNameAsync("result");
                await jsonWriter.WriteValueAsync(result);

                if (writeContentAction != null)
                    await writeContentAction.Invoke(jsonWriter);

                await jsonWriter.WriteEndObjectAsync();
            }
        }

        /// <summary>
        /// Passing a null callback produces just {"result":"ok"}.
        /// </summary>
        private async Task WriteOkJsonResponseAsync(HttpContext context,  Func<JsonWriter, Task> writeContentAction) {
            await WriteJsonResponseAsync(context, "ok", writeContentAction);
        }

        /// <summary>
        /// The message comes straight from the caller, which may be an exception message.
        /// </summary>
        private async Task WriteErrorJsonResponseAsync(HttpContext context, string errorMessage) {
            await WriteJsonResponseAsync(context, "error", async jsonWriter => {
                await jsonWriter.WritePropertyNameAsync("message");
                await jsonWriter.WriteValueAsync(errorMessage);
            });
        }
        /// <summary>
        /// UTF-8 without a byte-order mark, so the body starts directly with '{', matching the
        /// charset declared in the content type.
        /// </summary>
        private static Encoding _utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    }
}
