/*
 * Gathers role names as constants. Because they are const strings, calling assemblies get the
 * values copied in at compile time, so a changed value reaches those callers only after they are
 * rebuilt.
 */
namespace MelroVan.BL.Security
{
    public static class RoleNames
    {
        public const string Admin = "__admin";
        public const string Developer = "__developer";
        public const string RunAnyReport = "__run_any";
        public const string ViewAnyReport = "__view_any";
        public const string Scheduler = "__scheduler";
        public const string SiteLevelRole = "__melrovan";
        public const string Demo = "__demo";
        public const string SiteRolePrefix = "";
    }
}
