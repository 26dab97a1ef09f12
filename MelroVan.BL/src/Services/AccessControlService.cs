/*
 * Decides whether a user may run, view or change the data of a report by combining global
 * permissions derived from the user's roles with per-report access entries (ReportAce rows) read
 * through the unit of work. Roles come from ASP.NET Identity's UserManager, and RolePermissionMap
 * turns them into global permissions. A stored entry may name a role or a user. GetReportAcl
 * expands each role entry into one entry per member, and the per-user ACL methods filter that
 * expanded list. UpdateAclForReport only stages adds and deletes on the repository and does not
 * itself save them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using MelroVan.BL.DataImport.Importers.Active_Directory;
using MelroVan.BL.Security;
using MelroVan.DAL;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Services {

    public class AccessControlService : IAccessControlService {
        private readonly IUnitOfWork               _uow;
        private readonly RoleManager<IdentityRole> _roleManager;
        private readonly UserManager<ApplicationUser> _userManager;

        /// <summary>
        /// Holds a report id and a requested permission so the check can run later against
        /// whichever user is passed to Authorize.
        /// </summary>
        private class ReportAccessRequest : IAuthorizationRequest {
            private readonly IAccessControlService _accessControlService;
            private readonly long                  _reportId;
            private readonly ReportPermission      _requestedPermission;

            public ReportAccessRequest(IAccessControlService accessControlService, long reportId, ReportPermission requestedPermission) {
                _accessControlService = accessControlService;
                _reportId = reportId;
                _requestedPermission = requestedPermission;
            }

            /// <summary>
            /// Checks run cheapest first: the administrator flag or the "__admin" role, then a
            /// matching global permission, and only then a load of the report's ACL.
            /// </summary>
            public async Task<IAuthorizationResult> Authorize(IUser user) {
                if (user.IsAdministrator || user.IsInRole("__admin"))
                    return new AuthorizationResult(true, null);

                // Each global permission grants only its matching report permission. ManageData
                // covers the data permissions (edit, insert, remove, import).
                if (user.IsAuthorizedFor(GlobalPermission.ReportRun) && _requestedPermission == ReportPermission.Run || 
                    user.IsAuthorizedFor(GlobalPermission.ReportView) && _requestedPermission == ReportPermission.View ||
                    user.IsAuthorizedFor(GlobalPermission.ManageData) && 
                    (_requestedPermission == ReportPermission.DataEdit || _requestedPermission == ReportPermission.DataInsert || _requestedPermission == ReportPermission.DataRemove || _requestedPermission == ReportPermission.DataImport ))
                    return new AuthorizationResult(true, null);

                // A grant made to a role also matches here, because GetReportAcl has already
                // replaced each role entry with one entry per member user name. The permission is
                // matched by its enum name, ignoring case.
                return (await _accessControlService.GetReportAclForUser(_reportId, user))
                       .Any(ace => ace.Principal.Equals(user.Name, StringComparison.OrdinalIgnoreCase) &&
                                   ace.Permission.Equals(_requestedPermission.ToString(), StringComparison.OrdinalIgnoreCase))
                    ? new AuthorizationResult(true, null)
                    : new AuthorizationResult(false, null);
            }
        }

        public AccessControlService(IUnitOfWork uow, RoleManager<IdentityRole> roleManager, UserManager<ApplicationUser> userManager) {
            _uow = uow;
            _roleManager = roleManager;
            _userManager = userManager;
        }

        public IAuthorizationRequest CreateReportAccessRequest(long reportId, ReportPermission requestedPermission) {
            return new ReportAccessRequest(this, reportId, requestedPermission);
        }

        public async Task<IUser> CreateUserFromIdentity(IIdentity identity) {
            string   email         = "";
            IEnumerable<string>          roles       = await GetUserRoles(identity.Name);
            // Each role contributes its own global permissions, and SelectMany keeps repeats when
            // two roles grant the same one. An unknown user gets no roles and so no permissions.
            IEnumerable<GlobalPermission> permissions = roles.SelectMany(RolePermissionMap.GetRolePermissions);

            return new MelroVan.BL.Security.User(identity.Name, email, roles, permissions);
        }

        public async Task<IUser> GetUser(string name) {
            string   email         = "";
            var                     roles       = await GetUserRoles(name);
            IEnumerable<GlobalPermission> permissions = roles.SelectMany(RolePermissionMap.GetRolePermissions);

            return new MelroVan.BL.Security.User(name, email, roles, permissions);
        }

        /// <summary>
        /// The special roles are checked in order: "__admin" returns every report for any
        /// permission, "__run_any" only for Run, and "__view_any" only for View.
        /// </summary>
        public async Task<IEnumerable<long>> GetAccessibleReportIds(string userName, ReportPermission permission) {
            var userRoleNames           = (await GetUserRoles(userName)).ToList();
            if (userRoleNames.Contains("__admin")) {
                return _uow.Repository.GetAll<Report>().Select(r => r.Id);
            }

            if (userRoleNames.Contains("__run_any") && permission == ReportPermission.Run) {
                return _uow.Repository.GetAll<Report>().Select(r => r.Id);
            }

            if (userRoleNames.Contains("__view_any") && permission == ReportPermission.View) {
                return _uow.Repository.GetAll<Report>().Select(r => r.Id);
            }

            // Adding the user's own name to the role names lets a single query match entries
            // granted to the user directly or to any of their roles. These stored entries are not
            // expanded, so a role entry matches here by its name. For example, alice in role Sales
            // gives [Sales, alice], and entries (5, Sales, Run) and (5, alice, Run) yield report 5
            // once, thanks to Distinct.
            userRoleNames.Add(userName);
            string permissionName = permission.ToString();
            return _uow.Repository.Get<ReportAce>(ace => userRoleNames.Contains(ace.Principal) && ace.Permission.Equals(permissionName)).Select(m=> m.ReportId).Distinct();

        }

        /// <summary>
        /// The role lookup comes first, so a name that is both a role and a user is treated as a
        /// role. Member accounts whose user name ends in "__scheduler" are left out.
        /// </summary>
        public async Task<IEnumerable<ReportAce>> ExpandRole(ReportAce ace) {
            var role = await _roleManager.FindByNameAsync(ace.Principal);
            if (role != null) {
                return (await _userManager.GetUsersInRoleAsync(role.Name))
                                                .Where(u => !u.UserName.EndsWith("__scheduler"))
                                                .Select(u => new ReportAce {ReportId = ace.ReportId, Principal = u.UserName, Permission = ace.Permission});
            }

            var user = await _userManager.FindByNameAsync(ace.Principal);
            // A principal that is neither a role nor a user, or a user who is deleted or whose
            // lockout end is still in the future, contributes no entries.
            if (user == null || user.IsDeleted || (user.LockoutEnd.HasValue && user.LockoutEnd.Value > DateTime.UtcNow))
                return new List<ReportAce>();

            return new[] { ace };
        }

        public async Task<ReportAcl> GetReportAcl(long reportId) {
            // Entries are expanded one after another: every expansion calls the user and role
            // managers, which share the request's database context.
            var results = new List<IEnumerable<ReportAce>>();
            foreach (var entry in _uow.Repository.Get<ReportAce>(ace => ace.ReportId == reportId))
                results.Add(await ExpandRole(entry));

            // The expanded lists are flattened into one ACL. A user granted the same permission
            // both directly and through a role therefore appears twice.
            return new ReportAcl(results.SelectMany(nr => nr), _userManager);
        }

        public async Task<ReportAcl> GetReportAclForUser(long reportId, string principal) {
            ReportAcl          reportAcl    = await GetReportAcl(reportId);
            // This is a deferred query over the expanded ACL and is only evaluated when the
            // ReportAcl built at the end is enumerated.
            var                reportAces   = reportAcl.Where(ace => ace.Principal.Equals(principal, StringComparison.OrdinalIgnoreCase));
            IEnumerable<string> roles        = await GetUserRoles(principal);

            foreach (var role in roles) {
                // Each role triggers a fresh GetReportAcl, so the entries are loaded and expanded
                // again on every pass. Union combines the results, judging duplicates by
                // ReportAce's own equality.
                var roleReportAcl = (await GetReportAcl(reportId)).Where(ace => ace.Principal.Equals(role, StringComparison.OrdinalIgnoreCase));
                reportAces = reportAces.Union(roleReportAcl);
            }

            return new ReportAcl(reportAces, _userManager);
        }

        /// <summary>
        /// Uses the roles already carried by the IUser instead of reading them again, and filters a
        /// single loaded ACL.
        /// </summary>
        public async Task<ReportAcl> GetReportAclForUser(long reportId, IUser user) {
            ReportAcl          reportAcl    = await GetReportAcl(reportId);
            var                reportAces   = reportAcl.Where(ace => ace.Principal.Equals(user.Name, StringComparison.OrdinalIgnoreCase));

            foreach (var role in user.Roles) {
                var roleReportAcl = reportAcl.Where(ace => ace.Principal.Equals(role,    StringComparison.OrdinalIgnoreCase));
                reportAces        = reportAces.Union(roleReportAcl);
            }

            return new ReportAcl(reportAces, _userManager);
        }

        public async Task<bool> CheckAccess(long reportId, IUser user, ReportPermission permission) {
            // This shortcut covers the "__admin" role and the ReportRun and ReportView global
            // permissions. It does not look at IsAdministrator or ManageData, which Authorize
            // accepts.
            if (user.IsInRole("__admin") || 
                user.IsAuthorizedFor(GlobalPermission.ReportRun) && permission == ReportPermission.Run || 
                user.IsAuthorizedFor(GlobalPermission.ReportView) && permission == ReportPermission.View)
                return true;

            return (await GetReportAcl(reportId)).Any(ace => ace.Principal.Equals(user.Name, StringComparison.OrdinalIgnoreCase) &&
                                                             ace.Permission.Equals(permission.ToString(),         StringComparison.OrdinalIgnoreCase));
        }

        public void UpdateAclForReport(long reportId, IEnumerable<string> addPrincipals, IEnumerable<string> removePrincipals, ReportPermission permission) {
            // Null lists are treated as empty, so either one may be omitted.
            removePrincipals = removePrincipals ?? Enumerable.Empty<string>();
            addPrincipals    = addPrincipals    ?? Enumerable.Empty<string>();

            var aces = _uow.Repository.Get<ReportAce>(ace => ace.ReportId == reportId).ToList();
            // A principal listed both for removal and for addition keeps its entry. Only entries
            // carrying the given permission are touched. For example, with Run entries for bob and
            // carol, removing [bob, carol] while adding [bob, dave] deletes carol, keeps bob and
            // adds dave.
            foreach (ReportAce remove in aces.Where(acl => acl.Permission == permission.ToString() && 
                                                           removePrincipals.Contains(acl.Principal) && 
                                                           !addPrincipals.Contains(acl.Principal)))
                _uow.Repository.Delete(remove);


            // Existing entries are checked against the list loaded before the deletions, using an
            // exact, case-sensitive match on principal and permission name, so an entry already
            // present is not added twice.
            foreach (string add in addPrincipals.Where(principal => aces.FirstOrDefault(ace => ace.Permission == permission.ToString() && 
                                                                                                             ace.Principal  == principal) == null)) {
                _uow.Repository.Add(new ReportAce {ReportId = reportId, Principal = add, Permission = permission.ToString()});
            }
        }

        public IEnumerable<string> GetUsers() {
            // The ordering is applied in the query over the Identity user store.
            return _userManager.Users.OrderBy(x => x.UserName).Select(x => x.UserName);
        }

        public IEnumerable<string> GetSiteRoles() {
            // Roles are loaded into memory and filtered to the names in DbRole.AllRoles, so other
            // roles in the store are not returned.
            return _roleManager.Roles.ToList().Where(r => DbRole.AllRoles.Contains(r.Name)).OrderBy(r => r.Name).Select(r => r.Name).ToList();
        }

        private async Task<IEnumerable<string>> GetUserRoles(string userName) {
            ApplicationUser user = await _userManager.FindByNameAsync(userName);
            // An unknown user name yields an empty list instead of null, so callers can enumerate
            // the result without a check.
            return user == null ? new List<string>() : await _userManager.GetRolesAsync(user);
        }

    }
}
