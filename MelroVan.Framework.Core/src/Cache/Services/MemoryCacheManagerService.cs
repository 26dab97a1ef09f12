/*
 * Caches values in the process-wide MemoryCache.Default, loading missing entries through a
 * caller-supplied factory under a per-key lock so concurrent callers for the same key normally run
 * the factory once. Entries expire at an absolute time, one second after insertion unless an
 * expiry is given. The typed overloads cast the result of the untyped ones, and removal by prefix
 * scans every key in the default cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using MelroVan.Framework.Core.Cache.Interception;
using MelroVan.Framework.Core.Logging;

namespace MelroVan.Framework.Core.Cache.Services
{
    /// <summary>
    /// Defines a cache service that stores content in the System.Runtime.Caching.MemoryCache (in-memory cache).
    /// </summary>
    public class MemoryCacheManagerService : ICacheManagerService
    {
        /// <summary>
        /// Static, so every instance shares one lock object per key string; an entry is added on
        /// the first miss for that key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> lockDictionary = new ConcurrentDictionary<string, object>();
        private static readonly TimeSpan defaultExpiry = new TimeSpan(0, 0, 1);

        private readonly ILoggingProvider logger = Logger.GetProvider("cache");

        /// <inheritdoc />
        public TCachedItem Get<TCachedItem>(string cacheKey, Func<TCachedItem> action, TimeSpan? expiry = null) where TCachedItem : class
        {
            return (TCachedItem)Get(typeof(TCachedItem), cacheKey, action, expiry);
        }

        /// <inheritdoc />
        public object Get(Type returnType, string cacheKey, Func<object> action, TimeSpan? expiry = null)
        {
            if (cacheKey == null)
            {
                throw new ArgumentNullException(nameof(cacheKey));
            }

            var fromCache = true;

            // Lock-free fast path: a hit returns without touching the lock.
            var cachedItem = MemoryCache.Default[cacheKey];
            var timerStart = DateTime.UtcNow;

            if (cachedItem == null)
            {
                // Threads missing the same key queue on one lock, so the first runs the factory
                // and later ones find its stored value, unless the factory returned null.
                RunWithNamedLock(
                    cacheKey,
                    () =>
                    {
                        // Fresh check in the cache to see if it did not exist before the lock was acquired.
                        cachedItem = MemoryCache.Default[cacheKey];
                        if (cachedItem == null)
                        {
                            // A null result is not stored by Set, so the next call for this key
                            // runs the factory again.
                            cachedItem = action();
                            Set(cacheKey, cachedItem, expiry);
                            fromCache = false;
                        }
                    });
            }

            // Elapsed milliseconds converted to seconds with three decimals, e.g. 1234 ms becomes
            // 1.234.
            var timeSpan = Math.Round((DateTime.UtcNow - timerStart).TotalMilliseconds / 1000, 3);

            // An "X" in the second field marks a miss that ran the factory; a blank marks a hit.
            logger.LogDebugFormat("GET|M|{0}|{1}|{2}", fromCache ? " " : "X", cacheKey, timeSpan);

            return cachedItem;
        }

        /// <inheritdoc />
        public TCachedItem Get<TCachedItem>(string cacheKey) where TCachedItem : class
        {
            return (TCachedItem)Get(typeof(TCachedItem), cacheKey);
        }

        /// <inheritdoc />
        public object Get(Type returnType, string cacheKey)
        {
            if (cacheKey == null)
            {
                throw new ArgumentNullException(nameof(cacheKey));
            }

            var fromCache = true;

            var cachedItem = MemoryCache.Default[cacheKey];
            var timerStart = DateTime.UtcNow;

            var timeSpan = Math.Round((DateTime.UtcNow - timerStart).TotalMilliseconds / 1000, 3);

            logger.LogDebugFormat("GET|M|{0}|{1}|{2}", fromCache ? " " : "X", cacheKey, timeSpan);

            return cachedItem;
        }

        /// <inheritdoc />
        public void Set<TCachedItem>(string cacheKey, TCachedItem obj, TimeSpan? expiry = null) where TCachedItem : class
        {
            if (cacheKey == null)
            {
                throw new ArgumentNullException(nameof(cacheKey));
            }

            if (obj == null)
            {
                // Null is dropped rather than cached, since MemoryCache cannot hold a null value.
                return;
            }

            // Set overwrites an existing key. The expiry is absolute, so with the default
            // an entry lives one second after insertion.
            MemoryCache.Default.Set(
                cacheKey,
                obj,
                CachePolicy.New().SetAbsoluteExpiration(new DateTimeOffset(DateTime.Now.Add(expiry ?? defaultExpiry))));
        }

        /// <inheritdoc />
        public void Remove(string cacheKey)
        {
            logger.LogDebugFormat("DEL|M| |{0}", cacheKey);

            if (MemoryCache.Default.Contains(cacheKey))
            {
                MemoryCache.Default.Remove(cacheKey);
            }
        }

        /// <inheritdoc />
        public void RemoveByPrefix(string cacheKeyPrefix = null)
        {
            logger.LogDebugFormat("DEL|M| |{0}", cacheKeyPrefix);

            // A null prefix becomes empty, which every key starts with, so it removes all entries;
            // matching uses string.StartsWith on each key in the default cache.
            var query = MemoryCache.Default.Where(co => co.Key.StartsWith(cacheKeyPrefix ?? string.Empty))
               .Select(s => s.Key);

            foreach (var cacheKey in query)
            {
                Remove(cacheKey);
            }
        }

        /// <inheritdoc />
        public void RemoveAll()
        {
            // The empty prefix matches every key, so this clears the whole default cache,
            // including entries written by other code through MemoryCache.Default.
            RemoveByPrefix(string.Empty);
        }

        private void RunWithNamedLock(string name, Action body)
        {
            // GetOrAdd hands the same object to every caller with the same name, so the lock is
            // per key rather than global.
            lock (lockDictionary.GetOrAdd(name, s => new object()))
            {
                body();
            }
        }

        /// <inheritdoc />
        public IEnumerable<TCachedItem> GetByPrefix<TCachedItem>(string cacheKeyPrefix = null) where TCachedItem : class
        {
            throw new NotImplementedException();
        }
    }
}
