/*
 * Settings CacheHandler reads on each call: the key generator type, the fallback profile, and
 * whether a personalization provider prefixes keys.
 */
using System;
using MelroVan.Framework.Core.Cache.Key;

namespace MelroVan.Framework.Core.Cache.Interception
{
    public interface ICachePolicyContainer
    {
        bool IsPersonalized { get; set; }
        Type CacheKeyGenerator { get; set; }
        CacheProfile CacheProfile { get; set; }
        Type PersonalizationProvider { get; set; }
    }
}
