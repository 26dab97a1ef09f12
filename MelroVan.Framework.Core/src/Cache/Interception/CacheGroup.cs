/*
 * Cache group names as string constants; the default group is the empty string.
 */
namespace MelroVan.Framework.Core.Cache.Interception
{
    public static class CacheGroup
    {
        public const string Default = "";
        public const string Auth = "Auth";
        public const string Resource = "Resource";
        public const string OnlineUsers = "OnlineUsers";
        public const string Session = "Session";
    }
}
