/*
 * Builds the cache key for an intercepted call from an optional personalization prefix, the type
 * and method names and the call's arguments, capped at 1000 characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Practices.Unity.InterceptionExtension;

namespace MelroVan.Framework.Core.Cache.Key
{
    /// <summary>
    /// Patron de cache key por defecto.
    /// </summary>
    public class DefaultCacheKeyGenerator : ICacheKeyGenerator
    {
        private const int MaxKeySize = 1000;

        /// <inheritdoc />
        public CacheKeyContainer MakeCacheKey(string personalizationPrefix, Type type, string methodName, IParameterCollection parameters)
        {
            // Returned without prefix or arguments, beside the full key.
            var cacheKeyBase = $"{type.Name}.{methodName}";

            // With prefix "u1", type OrderService, method GetOrder and arguments 5 and "abc", this
            // yields "u1:OrderService.GetOrder(5:abc)".
            var cacheKey = (!string.IsNullOrEmpty(personalizationPrefix)
                ? CacheKey.For($"{personalizationPrefix}:{cacheKeyBase}")
                : CacheKey.For(cacheKeyBase))
                .JoinColelction(parameters)
                .ToString();

            // Keys longer than 1000 characters are cut and end with a hash of the full key.
            if (cacheKey.Length > MaxKeySize)
            {
                using (var sha = SHA256.Create())
                {
                    var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(cacheKey))).Replace("-", string.Empty);
                    // The SHA-256 hex digest is 64 characters, so a 1200-character key keeps its
                    // first 936 characters plus the digest, totalling exactly 1000.
                    cacheKey = cacheKey.Substring(0, MaxKeySize - hash.Length) + hash;
                }
            }

            return new CacheKeyContainer(cacheKeyBase, cacheKey);
        }
    }
}
