/*
 * Defines AutoMapper maps between report entities and report-authorization models. Reading a
 * Report fills a view model whose role and user permission lists pair each listed principal with
 * the report's access entries that name it, ignoring case. Writing an edit model back onto a
 * Report copies only the id and the ACL and leaves every other listed member untouched. Roles and
 * users are fetched from DependencyResolver.Current while mapping runs, so mapping needs that
 * resolver and its services available.
 */
namespace MelroVan.Web.Domain.ReportAuthorization
{
    using AutoMapper;
    using MelroVan.BL.Security;
    using Configuration;
    using DAL.Models;
    using Microsoft.AspNetCore.Identity;
    using Microsoft.Extensions.DependencyInjection;
    using System.Collections.Generic;
    using System.Linq;
    using BL.Helpers;
    using BL.Services;
    using ViewModels.ReportAuthorization;

    public class AutoMapperProfile : Profile
    {
        protected override void Configure()
        {
            // The four ignored members are not set by this map, so whatever uses it must fill them
            // afterwards if they are needed.
            base.CreateMap<Report, ReportAuthorizationViewModel>()
                .ForMember(d => d.ReportId, o => o.MapFrom(s => s.Id))
                .ForMember(d => d.ReportTitle, o => o.MapFrom(s => s.Title))
                .ForMember(d => d.RolePermissions, o => o.ResolveUsing(MapRolePermissions))
                .ForMember(d => d.UserPermissions, o => o.ResolveUsing(MapUserPermissions))
                .ForMember(d => d.ParentTreeNodeId, o => o.Ignore())
                .ForMember(d => d.ReportType, o => o.Ignore())
                .ForMember(d => d.CurrentUserAcl, o => o.Ignore())
                .ForMember(d => d.GrantablePermissions, o => o.Ignore());

            // When mapping onto an existing Report, the ignored members keep their current values,
            // so only Id and ReportAces change.
            base.CreateMap<ReportAuthorizationEditModel, Report>()
                .ForMember(d => d.Id, o => o.MapFrom(s => s.ReportId))
                .ForMember(d => d.ReportAces, o => o.MapFrom(s => s.Acl))
                .ForMember(d => d.Title, o => o.Ignore())
                .ForMember(d => d.Generator, o => o.Ignore())
                .ForMember(d => d.GeneratorId, o => o.Ignore())
                .ForMember(d => d.Description, o => o.Ignore())
                .ForMember(d => d.RunImmediately, o => o.Ignore())
                .ForMember(d => d.RunInIframe, o => o.Ignore())
                .ForMember(d => d.AllowScheduling, o => o.Ignore())
                .ForMember(d => d.RootReportId, o => o.Ignore())
                .ForMember(d => d.IsDeleted, o => o.Ignore())
                .ForMember(d => d.FileName, o => o.Ignore())
                .ForMember(d => d.ReportParams, o => o.Ignore())
                .ForMember(d => d.SubReports, o => o.Ignore())
                .ForMember(d => d.Creator, o => o.Ignore())
                .ForMember(d => d.UserColumns, o => o.Ignore());
        }

        /// <summary>
        /// Only roles whose names start with IdentityRoles.Prefix are listed, and each one gets an
        /// entry even if no access entry names it, in which case its Permissions is empty.
        /// </summary>
        private IEnumerable<ReportAclViewModel> MapRolePermissions(Report report)
        {
            var roles =
                DependencyResolver.Current.GetService<IAccessControlService>()
                    .GetSiteRoles()
                    .Where(x => x.StartsWith(IdentityRoles.Prefix));

            return GetPrincipalAces(report, roles);
        }

        private IEnumerable<ReportAclViewModel> MapUserPermissions(Report report)
        {
            // ToList loads every user before matching, so the access-entry filtering below runs in
            // memory.
            var users = DependencyResolver.Current.GetService<UserManager<ApplicationUser>>().Users.ToList();
            return GetPrincipalAces(report, users);
        }

        /// <summary>
        /// For example, a user "ann" with an empty FullName is sorted and shown as "ann" and
        /// matches an entry whose principal is "ANN". IsLockedOut is true only while LockoutEnd is
        /// set and still later than the current UTC time.
        /// </summary>
        private IEnumerable<ReportAclViewModel> GetPrincipalAces(Report report, IEnumerable<ApplicationUser> users)
        {
            return
                users.Select(user => new
                {
                    user,
                    aces = report.ReportAces.Where(ace => ace.Principal.Equals(user.UserName, System.StringComparison.InvariantCultureIgnoreCase))
                })
                .OrderBy(b => (string.IsNullOrEmpty(b.user.FullName) ? b.user.UserName : b.user.FullName))
                .Select(b => new ReportAclViewModel
                {
                    Principal = b.user.UserName,
                    FullName = string.IsNullOrEmpty(b.user.FullName) ? b.user.UserName : b.user.FullName,
                    IsLockedOut = b.user.LockoutEnd != null && b.user.LockoutEnd > System.DateTime.UtcNow,
                    Permissions = b.aces.Select(ace => ace.Permission)
                });
        }

        /// <summary>
        /// A string sequence selects this overload, and roles keep the order returned by the
        /// service, with no full name or lockout state.
        /// </summary>
        private IEnumerable<ReportAclViewModel> GetPrincipalAces(Report report, IEnumerable<string> roles)
        {
            return
                roles.Select(role => new
                {
                    role,
                    aces = report.ReportAces.Where(ace => ace.Principal.Equals(role, System.StringComparison.InvariantCultureIgnoreCase))
                })
                .Select(b => new ReportAclViewModel
                {
                    Principal = b.role,
                    Permissions = b.aces.Select(ace => ace.Permission)
                });
        }
    }
}
