/*
 * Data for a report's permission screen. It holds the report's id, title, type and parent node,
 * and one entry per role and per user with the permission names granted. It also holds the current
 * user's own access list and the permissions offered for granting.
 */
using System.Collections.Generic;
using MelroVan.BL.Helpers;
using MelroVan.BL.Security;
using MelroVan.DAL.Models;

namespace MelroVan.ViewModels.ReportAuthorization
{
    /// <summary>
    /// The permissions that roles and users hold on a report.
    /// </summary>
    public class ReportAuthorizationViewModel
    {
        public long ReportId { get; set; }
        public string ReportTitle { get; set; }
        public IEnumerable<ReportAclViewModel> RolePermissions { get; set; }
        public IEnumerable<ReportAclViewModel> UserPermissions { get; set; }
        public long? ParentTreeNodeId { get; set; }
        public TreeNodeType ReportType { get; set; }
        public ReportAcl CurrentUserAcl { get; set; }
        public IEnumerable<ReportPermission> GrantablePermissions { get; set; }
    }

    public class ReportAclViewModel
    {
        public string Principal { get; set; }
        public string FullName { get; set; }
        public bool IsLockedOut { get; set; }
        /// <summary>
        /// Permission names as strings, unlike GrantablePermissions, which holds ReportPermission
        /// values.
        /// </summary>
        public IEnumerable<string> Permissions { get; set; }
    }
}
