/*
 * Resolves users and checks and edits per-report access lists. A user is built from an IIdentity
 * or looked up by name. Report access is then answered by CheckAccess, by the GetReportAcl
 * variants, or by the IAuthorizationRequest from CreateReportAccessRequest, which an IUser can
 * evaluate.
 */
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;
using MelroVan.BL.Security;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Services
{
    public interface IAccessControlService
    {
        Task<IUser> CreateUserFromIdentity(IIdentity identity);
        Task<IUser> GetUser(string name);
        /// <summary>
        /// When no permission is passed, the request asks for ReportPermission.Run.
        /// </summary>
        IAuthorizationRequest CreateReportAccessRequest(long reportId, ReportPermission requestedPermission = ReportPermission.Run);
        Task<IEnumerable<long>> GetAccessibleReportIds(string userName, ReportPermission permission);
        Task<ReportAcl> GetReportAcl(long reportId);
        Task<ReportAcl> GetReportAclForUser(long reportId, string principal);
        Task<ReportAcl> GetReportAclForUser(long reportId, IUser user);
        Task<bool> CheckAccess(long reportId, IUser user, ReportPermission permission);
        IEnumerable<string> GetUsers();
        IEnumerable<string> GetSiteRoles();
        Task<IEnumerable<ReportAce>> ExpandRole(ReportAce ace);
        /// <summary>
        /// Adds and removes principals for one permission in a single call.
        /// </summary>
        void UpdateAclForReport(long reportId, IEnumerable<string> addPrincipals, IEnumerable<string> removePrincipals, ReportPermission permission);
    }
}
