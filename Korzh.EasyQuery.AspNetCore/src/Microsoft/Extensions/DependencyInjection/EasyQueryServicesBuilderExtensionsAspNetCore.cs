/*
 * Registration entry points. AddEasyQuery creates the services builder and registers the HTTP
 * context accessor, and UseSessionCache makes session storage the caching service.
 */
using Microsoft.Extensions.DependencyInjection.Extensions;
using Korzh.EasyQuery.Services;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class EasyQueryServicesBuilderExtensionsAspNetCore
    {
        public static EasyQueryServicesBuilder AddEasyQuery(this IServiceCollection services)
        {
            var builder = new EasyQueryServicesBuilder(services);

            // TryAdd keeps an accessor that was registered earlier. The session cache and the auth
            // provider reach HttpContext through it.
            builder.Services.TryAddSingleton<Microsoft.AspNetCore.Http.IHttpContextAccessor, Microsoft.AspNetCore.Http.HttpContextAccessor>();

            return builder;
        }

        /// <summary>
        /// NOTE: Your should have .AddSession() defined for the ASP.NET CORE configuration
        /// </summary>
        public static EasyQueryServicesBuilder UseSessionCache(this EasyQueryServicesBuilder builder)
        {
            // Registered as transient, so each resolution captures the HttpContext current at that
            // moment.
            builder.Services.AddTransient<IEqCachingService, EqSessionCachingService>();

            return builder;
        }
    }
}
