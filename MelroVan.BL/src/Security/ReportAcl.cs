/*
 * Holds access entries for reports and answers whether a principal has a given permission on a
 * report. HasPermission looks the user up through the Identity UserManager and grants access
 * outright for the admin role. It also grants Run or View through the run-any and view-any roles.
 * Otherwise it falls back to a case-insensitive match against the entry list. HasPermission needs
 * the UserManager, which only the first constructor sets.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Security
{
    public class ReportAcl : IEnumerable<ReportAce>
    {
        private readonly List<ReportAce> _acl = new List<ReportAce>();
        private readonly UserManager<ApplicationUser> _userManager;

        public ReportAcl(IEnumerable<ReportAce> aces, UserManager<ApplicationUser> userManager)
        {
            _userManager = userManager;
            _acl.AddRange(aces);
        }

        /// <summary>
        /// Each permission becomes one entry whose Permission text is the enum name. For example,
        /// (5, "p", Run, View) yields two entries for report 5, "Run" and "View".
        /// </summary>
        public ReportAcl(long reportId, string principal, params ReportPermission[] permissions)
        {
            var aces = permissions.Select(permission => new ReportAce
                {ReportId = reportId, Principal = principal, Permission = permission.ToString()});
	        _acl.AddRange(aces);
        }

        public async Task<bool> HasPermission(long reportId, string principal, ReportPermission permission)
        {
            var user = await _userManager.FindByNameAsync(principal);
            if (await _userManager.IsInRoleAsync(user, "__admin")) return true;

            // The role shortcuts apply only to their own permission; a run-any user asking for any
            // other permission still needs an explicit entry.
            if (permission == ReportPermission.Run && await _userManager.IsInRoleAsync(user, "__run_any"))
                return true;
            if (permission == ReportPermission.View && await _userManager.IsInRoleAsync(user, "__view_any"))
                return true;
            // The report id must match exactly, while principal and permission name are compared
            // ignoring case. Any single matching entry grants access.
            return _acl.FirstOrDefault(ace => ace.ReportId == reportId &&
                                              ace.Principal.Equals(principal, System.StringComparison.InvariantCultureIgnoreCase) &&
                                              ace.Permission.Equals(permission.ToString(), System.StringComparison.InvariantCultureIgnoreCase)) != null;
        }

        public IEnumerable<ReportAce> GetPermissions(long reportId, string principal)
        {
            return _acl.Where(ace => ace.ReportId == reportId &&
                                     ace.Principal.Equals(principal, System.StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Lists all values of ReportPermission, independent of the entries held by any instance.
        /// </summary>
        public static IEnumerable<ReportPermission> GetPermissionList()
        {
            return System.Enum.GetValues(typeof(ReportPermission)).Cast<ReportPermission>();
        }

        public IEnumerator<ReportAce> GetEnumerator()
        {
            return _acl.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
