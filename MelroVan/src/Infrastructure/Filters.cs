/*
 * Holds two MVC filters: one stops an action before it runs while demo mode is set, and one turns
 * an action's exception into a logged partial-view response.
 */
using System;
using log4net;
using MelroVan.BL.Security;
using MelroVan.Configuration;
using MelroVan.ViewModels.AdminViewModels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Options;

namespace MelroVan.Infrastructure
{
    /// <summary>
    /// Refuses the action with 403 while the server runs in demo mode.
    /// </summary>
    public class RestrictInDemoModeFilter : ActionFilterAttribute
    {
        private readonly IOptions<SystemSettings> systemSettings;

        public RestrictInDemoModeFilter(IOptions<SystemSettings> systemSettings)
        {
            this.systemSettings = systemSettings;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // Setting Result before the action runs short-circuits it, so the action body is
            // skipped and the caller gets the 403 body.
            if (this.systemSettings.Value.DemoMode)
            {
                context.Result = new ObjectResult(new ApplySettingsResponse(false) { ErrorMessage = "This action is not allowed in demo mode." }) { StatusCode = 403 };
            }
        }
    }

    /// <summary>
    /// Logs an exception of the action and answers with the named partial view, whose model is the
    /// exception.
    /// </summary>
    public class HandleFailureAttribute : ExceptionFilterAttribute
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(HandleFailureAttribute));

        private readonly string viewName;

        public HandleFailureAttribute(string viewName)
        {
            this.viewName = viewName;
        }

        public override void OnException(ExceptionContext context)
        {
            Log.Error(context.Exception.Message, context.Exception);
            // The view data reuses the request's model state, so any binding errors stay visible
            // to the failure view beside the exception model.
            var viewData = new ViewDataDictionary(new Microsoft.AspNetCore.Mvc.ModelBinding.EmptyModelMetadataProvider(), context.ModelState)
            {
                Model = context.Exception
            };
            // An AuthorizationFailureException, as thrown by
            // ReportTreeController.EnsureAuthorizedFor, maps to 403; every other exception maps to
            // 500.
            context.Result = new PartialViewResult
            {
                ViewName = this.viewName,
                ViewData = viewData,
                StatusCode = context.Exception is AuthorizationFailureException ? 403 : 500
            };
            // Marking the exception handled stops it from propagating further, so this partial
            // view becomes the response.
            context.ExceptionHandled = true;
        }
    }
}
