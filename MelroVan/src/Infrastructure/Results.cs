/*
 * Controller results for JSON answers. JsonNetResult serializes Data with Newtonsoft.Json's
 * default settings and writes it straight to the response. The two alert classes pair a message of
 * any type with a fixed IsSuccess, so a serialized alert always carries both fields.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace MelroVan.Infrastructure
{
    /// <summary>
    /// Writes <see cref="Data"/> as JSON with Newtonsoft.Json.
    /// </summary>
    public class JsonNetResult : ActionResult
    {
        public object Data { get; set; }

        public override async Task ExecuteResultAsync(ActionContext context)
        {
            var response = context.HttpContext.Response;
            response.ContentType = "application/json; charset=utf-8";
            // A null Data is written as the text null, not as an empty body.
            await response.WriteAsync(JsonConvert.SerializeObject(this.Data));
        }
    }

    /// <summary>
    /// A JSON result that may answer GET requests.
    /// </summary>
    public class AllowedGetJsonResult : JsonResult
    {
        public AllowedGetJsonResult(object value) : base(value)
        {
        }
    }

    public class SuccessAlert<T>
    {
        public SuccessAlert(T message)
        {
            this.Message = message;
        }

        public bool IsSuccess => true;

        public T Message { get; }
    }

    public class FailureAlert<T>
    {
        public FailureAlert(T message)
        {
            this.Message = message;
        }

        public bool IsSuccess => false;

        public T Message { get; }
    }
}
