/*
 * Cache lifetime profiles. CacheHandler looks up Short and Long by name, and Custom requires an
 * entry for each key.
 */
namespace MelroVan.Framework.Core.Cache.Interception
{
    public enum CacheProfile
    {
        Short,
        Long,
        Custom
    }
}
