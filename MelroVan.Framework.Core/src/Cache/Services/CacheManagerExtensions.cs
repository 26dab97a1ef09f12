using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Threading;
using Microsoft.AspNet.Identity;
using MelroVan.Framework.Core.Security;
using MelroVan.Framework.Core.Utils;

namespace MelroVan.Framework.Core.Cache.Services
{
    /// <summary>
    /// Defines metodos extendidos para <see cref="ICacheManagerService"/>.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class CacheManagerExtensions
    {
        /// <summary>
        /// Remove todas las referencias a cache del usuario actual.
        /// </summary>
        /// <param name="cacheManager"><see cref="ICacheManagerService"/>.</param>
        public static void RemoveAllForCurrentUser(this ICacheManagerService cacheManager)
        {
            // Falls back from the cache personalization to the user id and then to the identity
            // name, so the prefix is null only when all three are null; a null prefix removes
            // nothing.
            var prefix = GetPersonalizedPrefix();
            if (prefix != null)
            {
                cacheManager.RemoveByPrefix(prefix);
            }
        }

        private static string GetPersonalizedPrefix()
        {
            // Reads the principal of the running thread, so the result depends on which user's
            // context the call runs under.
            var identity = Thread.CurrentPrincipal.Identity;
            // This chain must stay the same as in DefaultPersonalizationProvider, otherwise the
            // prefixes removed here will not match the keys that were stored.
            return identity.GetCachePersonalization() ?? identity.GetUserId() ?? identity.Name;
        }

        /// <summary>
        /// Remove todas las referencias a cache del usuario indicado.
        /// </summary>
        /// <param name="cacheManager"><see cref="ICacheManagerService"/>.</param>
        /// <param name="userId">Id del usuario.</param>
        public static void RemoveAllForUser(this ICacheManagerService cacheManager, Guid userId)
        {
            // Removes by the bare Guid string, which matches only keys whose personalization
            // prefix is this user id, as in "id:Type.Method(...)".
            cacheManager.RemoveByPrefix(userId.ToString());
        }

        /// <summary>
        /// Remove una referencia a cache especifica.
        /// </summary>
        /// <param name="cacheManager"><see cref="ICacheManagerService"/>.</param>
        /// <param name="methodName">Metodo.</param>
        /// <param name="isPersonalized">Personalizado o no.</param>
        public static void RemoveForMethod(this ICacheManagerService cacheManager, string methodName, bool isPersonalized = true)
        {
            var prefix = GetPersonalizedPrefix();
            // An empty or null prefix falls through to the unpersonalized branch, so the method
            // name alone is used as the prefix.
            if (isPersonalized && !string.IsNullOrEmpty(prefix))
            {
                // Has the same "prefix:Type.Method" shape that DefaultCacheKeyGenerator builds for
                // personalized keys.
                var fullPrefix = $"{prefix}:{methodName}";
                cacheManager.RemoveByPrefix(fullPrefix);
            }
            else
            {
                // Matching is by StartsWith, so a method name that is a prefix of another name
                // also removes that method's entries.
                cacheManager.RemoveByPrefix(methodName);
            }
        }

        /// <summary>
        /// Refresca una cacheKey especifica. Esto es, guarda en cache el nuevo resultado para la clave especificada.
        /// </summary>
        /// <typeparam name="T">Tipo.</typeparam>
        /// <typeparam name="TResult">Tipo resultado.</typeparam>
        /// <param name="cacheManager"><see cref="ICacheManagerService"/>.</param>
        /// <param name="instance">Instancia.</param>
        /// <param name="expression">Expression.</param>
        /// <returns>TResult.</returns>
        public static TResult NoCache<T, TResult>(this ICacheManagerService cacheManager, T instance, Expression<Func<T, TResult>> expression)
        {
            return cacheManager.Refresh(instance, expression, true);
        }

        /// <summary>
        /// No guarda y no obtiene de cache. Solo la ejecuta.
        /// </summary>
        /// <typeparam name="T">Tipo.</typeparam>
        /// <typeparam name="TResult">Tipo resultado.</typeparam>
        /// <param name="cacheManager"><see cref="ICacheManagerService"/>.</param>
        /// <param name="instance">Instancia.</param>
        /// <param name="expression">Expression.</param>
        /// <returns>TResult.</returns>
        public static TResult DoNotCache<T, TResult>(this ICacheManagerService cacheManager, T instance, Expression<Func<T, TResult>> expression)
        {
            // The key here includes the parameter values, so it is used as a prefix that matches
            // only that exact call.
            var key = StaticReflection.GetKey(instance, expression);
            // Clears before and after the call so that no cached value for this key is left around
            // the direct run.
            cacheManager.RemoveForMethod(key);
            var result = expression.Compile().Invoke(instance);
            cacheManager.RemoveForMethod(key);
            return result;
        }

        /// <summary>
        /// Permite read-through cache.
        /// </summary>
        /// <typeparam name="T">Tipo.</typeparam>
        /// <typeparam name="TResult">Tipo resultado.</typeparam>
        /// <param name="cacheManager"><see cref="ICacheManagerService"/>.</param>
        /// <param name="instance">Instancia.</param>
        /// <param name="expression">Expression.</param>
        /// <param name="refreshCache">Refrescar cache.</param>
        /// <returns>TResult.</returns>
        public static TResult Refresh<T, TResult>(this ICacheManagerService cacheManager, T instance, Expression<Func<T, TResult>> expression, bool refreshCache)
        {
            // Checks the runtime type of the instance, so a null instance throws
            // NullReferenceException here.
            if (instance.GetType().IsGenericType && instance.GetType().GetGenericTypeDefinition() == typeof(Lazy<>))
            {
                throw new InvalidOperationException("Lazy<T> cannot be used as a cache key");
            }

            if (refreshCache)
            {
                var key = StaticReflection.GetKey(instance, expression);
                cacheManager.RemoveForMethod(key);
            }

            // The expression is always compiled and run again on each call; the cache is not read
            // here.
            return expression.Compile().Invoke(instance);
        }
    }
}
