/*
 * Option extensions that register the default auth provider, optionally adjusted by a callback.
 * They also add a pre-execute step that hands the current HttpContext to user code. Each call of a
 * provider factory builds a new provider with its default guards, then lets the callback modify
 * them.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Korzh.EasyQuery.Services
{
    public static class EasyQueryOptionsExtentionsAuth
    {
        public static void UseDefaultAuthProvider(this EasyQueryOptions options)
        {
            options.UseAuthProvider(services => new DefaultEqAuthProvider(services));
        }

        public static void UseDefaultAuthProvider(this EasyQueryOptions options, Action<DefaultEqAuthProvider> tuner)
        {
            if (tuner == null)
            {
                // Checking here reports a missing callback at configuration time rather than
                // inside the factory later.
                throw new ArgumentNullException(nameof(tuner));
            }
            options.UseAuthProvider(services =>
                {
                    var provider = new DefaultEqAuthProvider(services);
                    tuner(provider);
                    return provider;
                }
            );
        }

        public static void AddPreExecuteTunningWithHttpContext(this EasyQueryOptions options, Action<EasyQueryManagerBase, HttpContext> tunningAction)
        {
            var tuner = new HttpContextPreExecuteTuner(tunningAction);
            options.AddPreExecuteTuner(tuner);
        }
    }

    /// <summary>
    /// Adapts a plain callback into a manager tuner, passing it the HttpContext resolved from the
    /// manager's own services.
    /// </summary>
    internal class HttpContextPreExecuteTuner : IEasyQueryManagerTuner
    {

        private readonly Action<EasyQueryManagerBase, HttpContext> _tunningAction;

        public HttpContextPreExecuteTuner(Action<EasyQueryManagerBase, HttpContext> tunningAction)
        {
            _tunningAction = tunningAction;
        }

        public bool Tune(EasyQueryManagerBase manager)
        {
            var httpContextAccessor = manager.Services.GetRequiredService<IHttpContextAccessor>();
            if (httpContextAccessor == null)
            {
                throw new EasyQueryManagerError(@"Can't access HttpContextAccessor. You need to register it in DI container");
            }
            // A null action is skipped, and Tune returns true either way.
            _tunningAction?.Invoke(manager, httpContextAccessor.HttpContext);

            return true;
        }
    }
}
