using System.Collections.Generic;
using MelroVan.BL.Security;

namespace MelroVan.BL.DataImport.Importers.Active_Directory
{
    /// <summary>
    /// The site roles kept in the application database.
    /// </summary>
    public static class DbRole
    {
        public static IEnumerable<string> AllRoles { get; } = new[]
        {
            RoleNames.Admin, RoleNames.Demo, RoleNames.Developer, RoleNames.RunAnyReport, RoleNames.ViewAnyReport, RoleNames.Scheduler
        };
    }
}
