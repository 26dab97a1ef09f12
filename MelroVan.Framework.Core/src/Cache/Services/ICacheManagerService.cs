/*
 * Cache access with typed and Type-based overloads. Two overloads take a factory and an optional
 * expiry, and CacheHandler passes the Type-based one a factory that runs the intercepted method.
 * The others read or set single entries, or remove them by key, by prefix or all at once.
 */
using System;

namespace MelroVan.Framework.Core.Cache.Services
{
    public interface ICacheManagerService
    {
        TCachedItem Get<TCachedItem>(string cacheKey, Func<TCachedItem> action,
            TimeSpan? expiry = null) where TCachedItem : class;

        object Get(Type returnType, string cacheKey);

        TCachedItem Get<TCachedItem>(string cacheKey) where TCachedItem : class;

        object Get(Type returnType, string cacheKey, Func<object> action, TimeSpan? expiry = null);
        
        void Set<TCachedItem>(string cacheKey, TCachedItem obj, TimeSpan? expiry = null) where TCachedItem : class;
        void Remove(string cacheKey);
        void RemoveByPrefix(string cacheKeyPrefix = null);
        void RemoveAll();
    }
}
