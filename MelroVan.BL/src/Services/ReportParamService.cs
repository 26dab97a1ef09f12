/*
 * Stores and reads saved-report parameter values through one unit of work, and builds parameters
 * describing the current user. Saving writes the report, its tree node, its non-empty values and
 * its access entries, and commits twice. Updating replaces all stored values for a saved report in
 * a single commit, and loading returns them keyed by parameter id. Two further methods read the
 * HTTP context to produce parameters from the user's name, roles, email and tenant, or from
 * claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using MelroVan.BL.Reports;
using MelroVan.BL.Security;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.DAL.Services;
using MelroVan.Services;

namespace MelroVan.BL.Services
{
    /// <summary>
    /// Service class, containing the functionalities for manipulating report parameters
    /// </summary>
    public class ReportParamService : IReportParamService
    {
        /// <summary>
        /// Shared repository and commit point; rows added by these methods are written only when
        /// Commit is called.
        /// </summary>
        private readonly IUnitOfWork _uow;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ITenantService _tenantService;
        private readonly IHttpContextAccessor _httpContextAccessor;

        readonly IProtectorService protectorService;

        public ReportParamService(IUnitOfWork uow, UserManager<ApplicationUser> _userManager, ITenantService tenantService, IHttpContextAccessor httpContextAccessor, IProtectorService protectorService)
        {
            _uow = uow;
            this._userManager = _userManager;
            _tenantService = tenantService;
            _httpContextAccessor = httpContextAccessor;
            this.protectorService = protectorService;
        }

        /// <summary>
        /// Loads the param values for a saved report.
        /// </summary>
        /// <param name="savedReportId">The saved report id.</param>
        /// <returns></returns>
        public Dictionary<long, ReportParamValue> LoadParamValues(long savedReportId)
        {
            // Every value of the saved report is keyed by ReportParamId, so two rows with the same
            // parameter id make ToDictionary throw; no rows gives an empty dictionary.
            return _uow.Repository.Get<ReportParamValue>(pv => pv.SavedReportId == savedReportId).ToDictionary(pv => pv.ReportParamId);
        }

        /// <summary>
        /// Saves the report and the param values.
        /// </summary>
        /// <param name="savedReport">The saved report.</param>
        /// <param name="paramValues">The param values.</param>
        public void SaveReportParameters(Report savedReport, IEnumerable<ReportParamValue> paramValues)
        {
            // Checked before anything is added, so a null list leaves the store untouched.
            if (paramValues == null)
            {
                throw new ArgumentNullException("paramValues");
            }

            // The report is committed first because its Id is read below by the tree node, the
            // parameter values and the access entries.
            _uow.Repository.Add(savedReport);
            _uow.Commit();

            // Single throws unless exactly one tree node points at the root report.
            var parentNodeId = _uow.Repository.Get<ReportTreeNode>(tn => tn.ReportId.HasValue && tn.ReportId.Value == savedReport.RootReportId).Single().Id;

            var reportTreeNode = new ReportTreeNode()
            {
                Title = savedReport.Title,
                Type = "SavedReport",
                ReportId = savedReport.Id,
                ParentNodeId = parentNodeId
            };
            _uow.Repository.Add(reportTreeNode);

            // Values that are null or empty are not stored, so LoadParamValues will not return
            // them.
            foreach (ReportParamValue paramValue in paramValues.Where(paramValue => !string.IsNullOrEmpty(paramValue.ParamValue)))
            {
                paramValue.SavedReportId = savedReport.Id;
                _uow.Repository.Add(paramValue);
            }

            // The creator gets the default permission and the "__admin" principal gets every
            // listed permission; admin entries come first in the combined list.
            var acl = new ReportAcl(savedReport.Id, savedReport.Creator, default(ReportPermission));
            var adminAcl = new ReportAcl(savedReport.Id, "__admin", ReportAcl.GetPermissionList().ToArray());
            var allAces = new List<ReportAce>(adminAcl.Concat(acl));
            allAces.ForEach(ace =>
            {
                _uow.Repository.Add(ace);
            });

            // The second commit writes the tree node, values and access entries together.
            _uow.Commit();
        }

        /// <summary>
        /// Updates the report parameters for a saved report
        /// </summary>
        /// <param name="savedReport">The saved report.</param>
        /// <param name="parameters">The parameters.</param>
        public void UpdateReportParameters(Report savedReport, IEnumerable<ReportParameter> parameters)
        {
            // All stored values are deleted first; the deletes and the adds below take effect
            // together at the commit at the end.
            foreach (var par in _uow.Repository.Get<ReportParamValue>(pv => pv.SavedReportId == savedReport.Id))
            {
                _uow.Repository.Delete(par);
            }

            foreach (var p in parameters)
            {
                // A parameter with no value is dropped, so after the update it has no stored
                // value.
                if (p.Value == null)
                    continue;

                var param = p.GetValues().ToString();
                // Id 0 marks each value as a new row rather than a reuse of a deleted one.
                var savedParm = new ReportParamValue() { Id = 0, SavedReportId = savedReport.Id, ReportParamId = p.Id, ParamValue = param };
                _uow.Repository.Add(savedParm);
            }

            _uow.Commit();
        }

        public async Task<List<ReportParameter>> GetUsernameAndRoleParameters(HttpContext context)
        {
            // A null context yields an empty list rather than an exception.
            var repParams = new List<ReportParameter>();

            if (context == null)
            {
                return repParams;
            }

            var currentUser = context.User.Identity.Name;
            // With no name, user stays null, so CURRENT_USER holds null, CURRENT_ROLES is empty
            // and CURRENT_EMAIL is an empty string.
            var user = currentUser != null ? await _userManager.FindByNameAsync(currentUser) : null;
            // When no user matches the name, user is null here and no roles are looked up.
            var roles = user != null ? (await _userManager.GetRolesAsync(user)).ToArray() : new string[0];

            // The tenant is resolved from the accessor's request host, not from the context
            // argument; when none is found the id becomes 0.
            var tenantId = _tenantService.GetCurrentTenant(_httpContextAccessor.HttpContext.Request.Host.Host, false)?.Id ?? 0;

            repParams.Add(new ReportParameter("CURRENT_USER", new[] { currentUser }));
            repParams.Add(new ReportParameter("CURRENT_ROLES", roles) { Type = InputControlType.CheckBoxList });
            repParams.Add(new ReportParameter("CURRENT_EMAIL", new[] { user != null ? user.Email : string.Empty }));
            repParams.Add(new ReportParameter("CURRENT_TENANT", new[] { tenantId.ToString() }));

            return repParams;
        }

        /// <summary>
        /// Gets report parameters from the current user claims
        /// </summary>
        /// <param name="context">Of the current user</param>
        /// <returns>A list of report parameters</returns>
        public List<ReportParameter> GetParametersFromUserClaims(HttpContext context)
        {
            var repParams = new List<ReportParameter>();

            if (context == null)
            {
                return repParams;
            }

            // Each claim whose type starts with "prm_" becomes a single-value parameter; duplicate
            // claim types give duplicate parameters.
            foreach (var claim in context.User.Claims.Where(x => x.Type.StartsWith("prm_")))
            {
                // Replace removes every "prm_" occurrence, not just the prefix: "prm_a_prm_b"
                // becomes "a_b".
                repParams.Add(new ReportParameter(claim.Type.Replace("prm_", ""), new[] { claim.Value }));
            }

            return repParams;
        }
    }
}
