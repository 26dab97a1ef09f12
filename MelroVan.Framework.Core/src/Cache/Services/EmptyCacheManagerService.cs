/*
 * Implements the cache service without storing anything: lookups with a factory run the factory,
 * lookups without one return null, and writes and removals do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace MelroVan.Framework.Core.Cache.Services
{
    /// <summary>
    /// Representa un cache manager vacio. No realiza ninguna accion.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class EmptyCacheManagerService : ICacheManagerService
    {
        /// <inheritdoc />
        public TCachedItem Get<TCachedItem>(string cacheKey, Func<TCachedItem> action, TimeSpan? expiry = null) where TCachedItem : class
        {
            // The factory runs on every call because nothing is kept, so callers always get a
            // fresh result.
            return action();
        }

        /// <inheritdoc />
        public object Get(Type returnType, string cacheKey, Func<object> action, TimeSpan? expiry = null)
        {
            // Same as the generic overload: the factory result is returned directly.
            return action();
        }

        /// <inheritdoc />
        public TCachedItem Get<TCachedItem>(string cacheKey) where TCachedItem : class
        {
            // Always a miss, since Set never stores a value.
            return null;
        }

        /// <inheritdoc />
        public object Get(Type returnType, string cacheKey)
        {
            // Returns null, which callers see as a missing entry.
            return null;
        }

        /// <inheritdoc />
        public void Set<TCachedItem>(string cacheKey, TCachedItem obj, TimeSpan? expiry = null) where TCachedItem : class
        {
        }

        /// <inheritdoc />
        public void Remove(string cacheKey)
        {
        }

        /// <inheritdoc />
        public void RemoveByPrefix(string cacheKeyPrefix)
        {
        }

        /// <inheritdoc />
        public void RemoveAll()
        {
        }

        /// <inheritdoc />
        public IEnumerable<TCachedItem> GetByPrefix<TCachedItem>(string cacheKeyPrefix = null) where TCachedItem : class
        {
            throw new NotImplementedException();
        }
    }
}
