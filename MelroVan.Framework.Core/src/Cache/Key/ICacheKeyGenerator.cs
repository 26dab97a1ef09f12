/*
 * Builds a key container from an optional personalization prefix, the target type, the method name
 * and the call's arguments; CacheHandler uses its base and full keys.
 */
using System;
using Microsoft.Practices.Unity.InterceptionExtension;

namespace MelroVan.Framework.Core.Cache.Key
{
    public interface ICacheKeyGenerator
    {
        CacheKeyContainer MakeCacheKey(
            string personalizationPrefix,
            Type type,
            string methodName,
            IParameterCollection parameters);
    }
}
