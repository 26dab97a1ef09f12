/*
 * Fluent helpers for building a System.Runtime.Caching CacheItemPolicy. New returns an empty
 * policy. Each setter assigns one expiration on the given instance and returns that same instance,
 * so calls chain, as in CachePolicy.New().SetSlidingExpiration(span).
 */
using System;
using System.Runtime.Caching;
using System.Diagnostics.CodeAnalysis;

namespace MelroVan.Framework.Core.Cache.Interception
{
    [ExcludeFromCodeCoverage]
    public static class CachePolicy
    {
        public static CacheItemPolicy New()
        {
            return new CacheItemPolicy();
        }

        public static CacheItemPolicy SetAbsoluteExpiration(this CacheItemPolicy cacheItemPolicy, DateTimeOffset dateTimeOffset)
        {
            cacheItemPolicy.AbsoluteExpiration = dateTimeOffset;
            return cacheItemPolicy;
        }

        public static CacheItemPolicy SetSlidingExpiration(this CacheItemPolicy cacheItemPolicy, TimeSpan slidingExpiration)
        {
            cacheItemPolicy.SlidingExpiration = slidingExpiration;
            return cacheItemPolicy;
        }
    }
}
