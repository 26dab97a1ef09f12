using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using MelroVan.DAL.Models;
using MelroVan.ViewModels.ReportAuthorization;

namespace MelroVan.Domain.ReportAuthorization
{
    /// <summary>
    ///     Resolves the authorization for user principals. Each user
    ///     displayed has an ACE defined. If none exists in the database for
    ///     the user, it still returns an ACE, however it will have no
    ///     permissions. This enables permission to be added to the
    ///     user that hasn't yet been set.
    /// </summary>
    public class UserPermissionsValueResolver : IValueResolver<Report, ReportAuthorizationViewModel,
        IEnumerable<ReportAclViewModel>>
    {
        /// <summary>
        ///     Initializes a new instance of the
        ///     <see cref="UserPermissionsValueResolver" />
        ///     class.
        /// </summary>
        /// <param name="serviceProvider">The service provider for dependency injection</param>
        public UserPermissionsValueResolver(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        private readonly IServiceProvider serviceProvider;

        /// <summary>
        ///     Resolves the users into ACEs for the provided report
        /// </summary>
        /// <param name="report">Report providing the ACEs</param>
        /// <param name="destination">Destination object</param>
        /// <param name="destMember">Value destination</param>
        /// <param name="context">Resolution context</param>
        /// <returns>
        ///     Returns a collection of <see cref="ReportAclViewModel"/>
        ///     from the supplied report
        /// </returns>
        public IEnumerable<ReportAclViewModel> Resolve(Report report, ReportAuthorizationViewModel destination,
            IEnumerable<ReportAclViewModel> destMember, ResolutionContext context)
        {
            // The resolver takes the UserManager from the provider at call time. If no UserManager
            // is registered, GetService returns null and the next line throws.
            var userManager = serviceProvider.GetService<UserManager<ApplicationUser>>();
            // ToList runs the user query once, so ordering and mapping below work on this
            // in-memory snapshot.
            var users = userManager.Users.ToList();
            return GetPrincipalAces(report, users);
        }

        /// <summary>
        ///     Maps a <code>ApplicationUser</code> into a
        ///     <code>ReportAclViewModel</code>
        /// </summary>
        /// <param name="report">Report used for the lookup</param>
        /// <param name="users">The users list</param>
        /// <returns>Returns an IEnumerable List of Report Ace View Models</returns>
        private IEnumerable<ReportAclViewModel> GetPrincipalAces(Report report, IEnumerable<ApplicationUser> users)
        {
            // Only ACEs whose Principal equals the UserName, ignoring case, are attached. Users
            // without such ACEs still get an entry with no permissions. Sorting uses the shown
            // name, which is FullName, or UserName when FullName is null or empty. It uses the
            // default culture-sensitive string order.
            var result = users.Select(user =>
                new
                {
                    user,
                    aces = report.ReportAces.Where(ace =>
                        ace.Principal.Equals(user.UserName, StringComparison.InvariantCultureIgnoreCase))
                })
                .OrderBy(a => string.IsNullOrEmpty(a.user.FullName) ? a.user.UserName : a.user.FullName)
                .Select(b => new ReportAclViewModel
                {
                    Principal = b.user.UserName,
                    FullName = string.IsNullOrEmpty(b.user.FullName) ? b.user.UserName : b.user.FullName,
                    IsLockedOut = b.user.LockoutEnd != null && b.user.LockoutEnd.Value > DateTime.UtcNow,
                    Permissions = b.aces.Select(ace => ace.Permission)
                });
            // The account counts as locked only while LockoutEnd lies in the future. For example,
            // if it ends at 10:00 UTC, it shows locked at 09:59 and unlocked at 10:00. A null
            // LockoutEnd means not locked. The result is lazy, so this check uses the clock at
            // enumeration time.
            return result;
        }
    }
}
