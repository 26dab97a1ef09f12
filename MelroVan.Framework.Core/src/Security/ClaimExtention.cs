/*
 * Holds claim type strings for the new and current email and a cache personalization id.
 */
namespace MelroVan.Framework.Core.Security
{
    public static class ClaimExtention
    {
        public const string NewEmail = "email:new";
        public const string CurrentEmail = "email:current";
        public const string CachePersonalizationId = "cache:personalization_id";
    }
}
