/*
 * Adds the EasyQuery middleware to the pipeline after building options from the application
 * services and applying the caller's configuration. The default loader is set only after the
 * caller's action runs, so a loader chosen there is kept.
 */
using System;
using System.IO;
using Korzh.EasyQuery.AspNetCore;
using Korzh.EasyQuery.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Builder
{
	public static class EasyQueryMiddlewareExtensions
    {
        public static IApplicationBuilder UseEasyQuery(this IApplicationBuilder appBuilder, Action<EasyQueryOptions> optionsAction = null)
        {
            var options = new EasyQueryOptions(appBuilder.ApplicationServices);

            optionsAction?.Invoke(options);

            if (options.ModelLoaderResolver == null)
            {
                // The fallback reads model files from App_Data under the content root, resolved
                // when the loader is first needed.
                options.UseModelLoader(services =>
                    new FileModelLoader(Path.Combine(services.GetRequiredService<IHostingEnvironment>().ContentRootPath, "App_Data")));
            }

            appBuilder.UseMiddleware<EasyQueryMiddleware>(options);

            return appBuilder;
        }
    }
}
