using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using MelroVan.BL.Services;
using MelroVan.DAL.Models;
using MelroVan.ViewModels.ReportAuthorization;

namespace MelroVan.Domain.ReportAuthorization
{
    /// <summary>
    ///     Resolves the authorization for group principals. Each group
    ///     displayed has an ACE defined. If none exists in the database for
    ///     the group, it still returns an ACE, however it will have no
    ///     permissions. This enables permission to be added to the
    ///     group that hasn't yet been set.
    /// </summary>
    public class
        RolePermissionsValueResolver : IValueResolver<Report, ReportAuthorizationViewModel,
            IEnumerable<ReportAclViewModel>>
    {
        private readonly IAccessControlService accessControlService;

        /// <summary>
        ///     Initializes a new instance of the
        ///     <see cref="RolePermissionsValueResolver" />
        ///     class.
        /// </summary>
        /// <param name="accessControlService">The access control service.</param>
        public RolePermissionsValueResolver(IAccessControlService accessControlService)
        {
            this.accessControlService = accessControlService;
        }

        /// <summary>
        ///     Resolves the site roles into ACEs for the provided report
        /// </summary>
        /// <param name="report">Report providing the ACEs</param>
        /// <param name="destination">Destination object</param>
        /// <param name="destMember">Value destination</param>
        /// <param name="context">Resolution context</param>
        /// <returns>
        ///     Returns a collection of
        ///     <see cref="ReportAclViewModel" />
        ///     from the supplied report
        /// </returns>
        public IEnumerable<ReportAclViewModel> Resolve(Report report, ReportAuthorizationViewModel destination,
            IEnumerable<ReportAclViewModel> destMember, ResolutionContext context)
        {
            // Roles come from the access control service, not from the report, so every site role
            // gets an entry even if the report has no ACEs for it.
            var roles = accessControlService.GetSiteRoles().Where(x => x.StartsWith(""));
            return GetPrincipalAces(report, roles);
        }

        /// <summary>
        ///     Maps a <code>String</code> into a
        ///     <see cref="ReportAclViewModel" />
        /// </summary>
        /// <param name="report">Report used for the lookup</param>
        /// <param name="roles">The principal list</param>
        /// <returns>Returns an IEnumerable List of Report Ace View Models</returns>
        private IEnumerable<ReportAclViewModel> GetPrincipalAces(Report report, IEnumerable<string> roles)
        {
            // Each role gets exactly one entry. Roles with no matching ACE get an empty
            // Permissions sequence, so the screen can still offer them. Matching ignores case, so
            // ACEs for "Admin" and "admin" both fall under one role. Every ACE's Principal must be
            // non-null, or Equals throws.
            var result = roles.Select(role =>
                new
                {
                    role,
                    aces = report.ReportAces.Where(ace => ace.Principal.Equals(role,
                        System.StringComparison.InvariantCultureIgnoreCase))
                }
            ).Select(b => new ReportAclViewModel
            {
                Principal = b.role,
                Permissions = b.aces.Select(ace => ace.Permission)
            });
            // The query is lazy. report.ReportAces is read only when the caller enumerates the
            // result, and again on each enumeration.
            return result;
        }
    }
}
