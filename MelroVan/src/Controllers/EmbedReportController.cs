/*
 * Serves the report generator to embedding callers authenticated with a bearer token. It reuses
 * the report-generation actions of ReportGeneratorController and passes every injected service
 * through to it. On top of that, the index page gets an embed licence gate and embed-specific view
 * flags. It also exposes a report tree endpoint that returns an empty tree model.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using MelroVan.BL;
using MelroVan.BL.Audit;
using MelroVan.BL.Services;
using MelroVan.Configuration;
using MelroVan.DAL;
using MelroVan.Infrastructure;
using MelroVan.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;
using MelroVan.DAL.Models;
using Newtonsoft.Json.Linq;
using System.Security.Claims;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using IdentityServer4.Stores;
using System.Security;
using MelroVan.Services;
using Microsoft.Extensions.DependencyInjection;
using MelroVan.DAL.Services;
using MelroVan.BL.Security;

namespace MelroVan.Controllers
{
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class EmbedReportController : ReportGeneratorController
    {
        /// <summary>
        /// Kept here as well as passed to the base, so Index can check for the embed feature.
        /// </summary>
        private readonly ILicenseService licenseService;

        public EmbedReportController(IReportService reportService, IReportParamService paramService, IReportExportService exportService,
         IReportGeneratorService generatorService, IAccessControlService accessControlService, IMacroService macroService,
         IOptions<AppSettings> appSettings, IOptions<SystemSettings> systemSettings, ISchedulerService schedulerService,
         IUserColumnsService userColumnsService, IHttpContextAccessor accessor, IMapper mapper,
         RoleManager<IdentityRole> roleManager, IUnitOfWork uow, IReportTreeNodeService treeService, IReportGeneratorAuditService auditService,
         IConfigurationRoot configuration, ILicenseService licenseService, IProtectorService protectorService,IUserSubReportService userSubReportService,
         ITenantService tenantService, IUserReportService userReportService, IServiceProvider serviceProvider) :
         base(reportService, paramService, exportService, generatorService, accessControlService, macroService, appSettings, systemSettings, schedulerService,
             userColumnsService, accessor, mapper, roleManager, uow, treeService, auditService, configuration, protectorService, userSubReportService,
             tenantService, licenseService, userReportService, serviceProvider)
        {
            this.licenseService = licenseService;
        }

        /// <summary>
        /// The license filter receives "Embed" as its argument, and the method then makes its own
        /// feature check before rendering.
        /// </summary>
        [TypeFilter(typeof(CheckLicenseFilter), Arguments = new object[] { "Embed" })]
        public override Task<ActionResult> Index()
        {
            // The null-conditional chain turns a missing license or a missing feature list into
            // false, so both cases throw the upgrade message below.
            var hasEmbedSupport = licenseService.GetCurrentLicense()?.ProductFeatures?.Contains("Embed") ?? false;
            if (!hasEmbedSupport)
            {
                throw new Exception("The current license type does not support report embedding. Please upgrade your license.");
            }
            // These view flags are set before base.Index runs, so the view it produces can render
            // in embed mode.
            ViewBag.ContainerClass = "embed";
            ViewBag.IsEmbed = true;
            return base.Index();
        }

        [HttpGet]
        public ActionResult GetReportTree(ReportPermission permission, bool includeSavedReports)
        {
            // Returns a freshly constructed tree model wrapped in JsonNetResult, with no report
            // lookup.
            var model = new ReportTreeNodeViewModel();
            return new JsonNetResult { Data = model};
        }

    }
}
