/*
 * Intercepts calls made through Unity's interception pipeline and serves their return values from
 * a cache. Invoke first decides whether a call can be cached at all. It then builds a key from the
 * policy's key generator and an optional personalization prefix, and resolves a lifetime in
 * seconds from the cache profile settings. The cache manager is asked for the value, and the rest
 * of the pipeline runs only inside the factory given for a miss. For Task<T> methods the cached
 * entry is the awaited T, wrapped again in a completed task on each return.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Practices.Unity.InterceptionExtension;
using Microsoft.Practices.Unity.Configuration.ConfigurationHelpers;
using MelroVan.Framework.Core.Cache.Key;
using MelroVan.Framework.Core.Cache.Services;
using MelroVan.Framework.Core.Configuration;
using System.Diagnostics.CodeAnalysis;

namespace MelroVan.Framework.Core.Cache.Interception
{
    [ExcludeFromCodeCoverage]
    public class CacheHandler : ICallHandler
    {
        private readonly ISettingsManager settingsManager;
        private readonly ICacheManagerService cacheManager;
        private readonly ICachePolicyContainer cachePolicy;

        public CacheHandler(
            ISettingsManager settingsManager,
            ICacheManagerService cacheManager, 
            ICachePolicyContainer policy)
        {
            this.settingsManager = settingsManager;
            this.cacheManager = cacheManager;
            cachePolicy = policy;
        }

        public IMethodReturn Invoke(IMethodInvocation input, GetNextHandlerDelegate getNext)
        {
            var mi = (MethodInfo)input.MethodBase;
            var returnType = mi.ReturnType;

            // Void methods and plain non-generic Task methods have no value to store, so they go
            // straight through the pipeline.
            if (returnType == typeof(void))
                return getNext()(input, getNext);

            if (typeof(Task).IsAssignableFrom(returnType) && returnType.GenericTypeArguments.Length == 0)
                return getNext()(input, getNext);

            // An intercepted method marked [PreventCache] throws here instead of quietly running
            // uncached.
            var customAttributes = mi.GetCustomAttributes(true);
            if (customAttributes.Any(a => a is PreventCacheAttribute))
                throw new InvalidOperationException(
                    "[PreventCache] attribute is detected, caching for this method is not allowed");
            
            // Both types are created through Activator on every call, so each needs a public
            // parameterless constructor.
            var keyGenerator = (ICacheKeyGenerator)Activator.CreateInstance(cachePolicy.CacheKeyGenerator);
            string personalizationPrefix = null;
            if (cachePolicy.IsPersonalized)
            {
                var personalizationProvider = (IPersonalizationProvider)Activator.CreateInstance(
                    cachePolicy.PersonalizationProvider);
                personalizationPrefix = personalizationProvider.GetPersonalizationKey(input);
            }

            var cacheKeyContainer = keyGenerator.MakeCacheKey(
                personalizationPrefix, 
                input.Target.GetType(), 
                input.MethodBase.Name, 
                input.Inputs);

            // The lifetime is looked up in two steps: by the key's base name, then by the profile
            // name. Example: with no entry for the base key and profile Short mapped to 300, the
            // entry lives 300 seconds. With profile Custom, the missing entry throws instead.
            var cacheTime = GetCacheIntervalInSeconds(cacheKeyContainer.CacheKeyBase);
            if (cacheTime == 0)
            {
                if (cachePolicy.CacheProfile == CacheProfile.Custom)
                    throw new ApplicationException(
                        $"'{cacheKeyContainer.CacheKeyBase}' caching profile is not defined ");
                
                cacheTime = GetCacheIntervalInSeconds(cachePolicy.CacheProfile.ToString());
            }

            //If Cache Is not set for key then do not cache
            if (cacheTime <= 0)
            {
                return getNext()(input, getNext);
            }

            // For Task<T> the factory waits for the inner task and stores its result, so the cache
            // holds T rather than a task.
            if (typeof(Task).IsAssignableFrom(returnType))
            {
                var result = cacheManager.Get(returnType, cacheKeyContainer.CacheKeyFull, () => ExecuteHandlerForTask(input, getNext), TimeSpan.FromSeconds(cacheTime));
                // A null cached value becomes a completed Task<T> holding null. It is built by
                // reflection because T is only known at runtime.
                if (result == null)
                    return input.CreateMethodReturn(typeof(Task).GetMethod("FromResult").MakeGenericMethod(returnType.GenericTypeArguments[0]).Invoke(null, new object[] { null }));
                // The runtime type must equal T exactly, so an instance of a subtype of T is
                // rejected.
                if (result.GetType() != returnType.GenericTypeArguments[0])
                    throw new NotSupportedException($"Casting from Task<{result.GetType().Name}> to Task<{returnType.GenericTypeArguments[0].Name}> is not allowed");

                // Dynamic dispatch calls FromResult with the runtime type, which the check above
                // made equal to T, so the task matches the declared return type.
                dynamic task = Task.FromResult((dynamic)result);
                return input.CreateMethodReturn(task);
            }
            else
            {
                var result = cacheManager.Get(returnType, cacheKeyContainer.CacheKeyFull, () => ExecuteHandler(input, getNext), TimeSpan.FromSeconds(cacheTime));
                return input.CreateMethodReturn(result);
            }
        }

        /// <summary>
        /// Runs the rest of the pipeline on a thread-pool task and blocks on the unwrapped result.
        /// A fault surfaces from Result wrapped in an AggregateException.
        /// </summary>
        private object ExecuteHandlerForTask(IMethodInvocation input, GetNextHandlerDelegate getNext)
        {
            var runAsync = UnwrapAnExecuteTaskAsync(
                Task.Factory.StartNew(() => getNext()(input, getNext))
            );
            return runAsync.Result;
        }

        /// <summary>
        /// Rethrows a pipeline exception so that a failed call propagates out of the cache lookup,
        /// instead of being returned as a value.
        /// </summary>
        private object ExecuteHandler(IMethodInvocation input, GetNextHandlerDelegate getNext)
        {
            var methodReturn = getNext()(input, getNext);
                
            if (methodReturn.Exception != null)
                throw methodReturn.Exception;

            return methodReturn.ReturnValue;
        }

        private static async Task<object> UnwrapAnExecuteTaskAsync(Task<IMethodReturn> task)
        {
            var result = await task.ConfigureAwait(false);
            if (result.Exception != null)
                throw result.Exception;

            // ReturnValue is the target's Task<T>. Its Result is read through dynamic because T is
            // not known statically.
            var internalTask = (Task)result.ReturnValue;
            if (internalTask.Exception != null)
                throw internalTask.Exception;

            return ((dynamic)internalTask).Result;
        }

        /// <summary>
        /// Position of this handler in the Unity call-handler pipeline.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Reads the interval for key from the cache profile settings; Invoke treats 0 as no entry
        /// for that key.
        /// </summary>
        private int GetCacheIntervalInSeconds(string key)
        {
            int duration = (settingsManager.GetCacheProfile())
                .GetOrNull(key);

            return duration;
        }
    }
}
