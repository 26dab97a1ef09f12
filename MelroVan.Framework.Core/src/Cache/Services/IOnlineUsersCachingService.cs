/*
 * Lists cached online-user entries, optionally filtered by a key prefix.
 */
using System.Collections.Generic;

namespace MelroVan.Framework.Core.Cache.Services
{
    public interface IOnlineUsersCachingService
    {
        IEnumerable<string> GetByPrefix(string cacheKeyPrefix = null);
    }
}
