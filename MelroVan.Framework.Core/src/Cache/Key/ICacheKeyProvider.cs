/*
 * Lets an object supply its own string cache key.
 */
namespace MelroVan.Framework.Core.Cache.Key
{
    public interface ICacheKeyProvider
    {
        string GetCacheKey();
    }
}
