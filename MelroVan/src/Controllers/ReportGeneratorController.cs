/*
 * Serves the report-running web pages: it renders the landing page, builds parameter panels, runs
 * reports to JSON, streams Excel and CSV exports, and stores per-user saved reports, hidden
 * columns, table state and layouts. Most actions first turn the request identity into an IUser and
 * demand Run permission on the report before touching data. Running and exporting share one
 * pipeline: load the report, swap a saved report for its root, append user-name and role
 * parameters, expand macros in submitted values, map them to generation parameters, then call the
 * generator or export service. The demoMode flag is read once from system settings and keeps runs
 * out of the audit trail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AutoMapper;
using MelroVan.BL;
using MelroVan.BL.Helpers;
using MelroVan.BL.Reports;
using MelroVan.BL.Services;
using MelroVan.BL.Audit;
using MelroVan.BL.Security;
using MelroVan.Configuration;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.DAL.Services;
using MelroVan.Infrastructure;
using MelroVan.Interfaces;
using MelroVan.ViewModels;
using log4net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Portable.Licensing;
using MelroVan.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelroVan.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user; per-report permissions are checked again inside
    /// the actions through accessControlService.
    /// </summary>
    [Authorize]
    public class ReportGeneratorController : Controller
    {
        /// <summary>
        /// Direct repository access, used alongside the services for settings, schedules,
        /// sub-reports, users and report lookups.
        /// </summary>
        protected readonly IUnitOfWork uow;

        protected readonly IReportService reportService;
        protected readonly IReportParamService paramService;
        protected readonly IReportExportService exportService;
        protected readonly IReportGeneratorService generatorService;
        protected readonly IAccessControlService accessControlService;
        protected readonly IMacroService macroService;
        protected readonly ISchedulerService schedulerService;
        protected readonly IReportTreeNodeService treeService;
        /// <summary>
        /// Records each run that is neither in demo mode nor an auto-refresh, failures included,
        /// with start time and duration.
        /// </summary>
        protected readonly IReportGeneratorAuditService auditService;
        /// <summary>
        /// Per-user column choices, keyed by report id and user name; SaveReport copies them onto
        /// the new saved report.
        /// </summary>
        protected readonly IUserColumnsService userColumnsService;
        /// <summary>
        /// Gives AddCurrentUserNameAndRolesParameters the current HttpContext, from which the
        /// user-name and role parameters are built.
        /// </summary>
        protected readonly IHttpContextAccessor accessor;
        protected readonly IMapper mapper;
        protected readonly ILog logger;
        protected readonly IConfigurationRoot configuration;
        protected readonly RoleManager<IdentityRole> roleManager;
        protected readonly AppSettings appSettings;
        protected readonly SystemSettings systemSettings;

        /// <summary>
        /// Protects and unprotects parameter values flagged IsProtected or IsEncrypted, so those
        /// values round-trip between the form and the server.
        /// </summary>
        private readonly IProtectorService protectorService;
        private readonly IUserSubReportService userSubReportService;
        private readonly ITenantService tenantService;
        private readonly ILicenseService licenseService;
        private readonly IUserReportService userReportService;
        /// <summary>
        /// Used only to resolve IConfigurationRoot for each ReportParameterViewModel the mapper
        /// constructs in LoadReportParameters.
        /// </summary>
        protected readonly IServiceProvider serviceProvider;

        /// <summary>
        /// Copied from SystemSettings.DemoMode at construction; when true, report runs are not
        /// audited and the view receives the flag through ViewBag.
        /// </summary>
        protected bool demoMode;

        /// <summary>
        /// All dependencies come from dependency injection; the two options wrappers are unwrapped
        /// once, so settings are read as plain objects for the life of the controller.
        /// </summary>
        public ReportGeneratorController(
            IReportService reportService, 
            IReportParamService paramService,
            IReportExportService exportService,
            IReportGeneratorService generatorService,
            IAccessControlService accessControlService,
            IMacroService macroService,
            IOptions<AppSettings> appSettings,            
            IOptions<SystemSettings> systemSettings,
            ISchedulerService schedulerService,
            IUserColumnsService userColumnsService,
            IHttpContextAccessor accessor,
            IMapper mapper,
            RoleManager<IdentityRole> roleManager,
            IUnitOfWork uow,
            IReportTreeNodeService treeService,
            IReportGeneratorAuditService auditService,
            IConfigurationRoot configuration,
            IProtectorService protectorService,
            IUserSubReportService userSubReportService,
            ITenantService tenantService,
            ILicenseService licenseService,
            IUserReportService userReportService,
            IServiceProvider serviceProvider
            )
        {
            this.reportService = reportService;
            this.paramService = paramService;
            this.exportService = exportService;
            this.generatorService = generatorService;
            this.accessControlService = accessControlService;
            this.macroService = macroService;
            this.systemSettings = systemSettings.Value;
            this.schedulerService = schedulerService;
            this.userColumnsService = userColumnsService;
            this.accessor = accessor;
            this.mapper = mapper;
            this.roleManager = roleManager;
            this.uow = uow;
            this.treeService = treeService;
            this.auditService = auditService;
            this.configuration = configuration;
            this.protectorService = protectorService;
            this.userSubReportService = userSubReportService;
            this.tenantService = tenantService;
            this.licenseService = licenseService;
            this.userReportService = userReportService;
            this.serviceProvider = serviceProvider;
            this.appSettings = appSettings.Value;
            // The logger comes from log4net by type rather than being injected.
            this.logger = LogManager.GetLogger(typeof(ReportGeneratorController));
            // Must follow the assignment of systemSettings above, because it reads from the
            // unwrapped settings object.
            this.demoMode = this.systemSettings.DemoMode;
        }

        /// <summary>
        /// Makes sure the five built-in roles exist before the main page renders, so role checks
        /// elsewhere, such as IsInRole("__admin"), have a role to refer to. Each role is created
        /// only when RoleExistsAsync reports it missing, so repeat visits create nothing.
        /// </summary>
        public virtual async Task<ActionResult> Index()
        {
            bool adminRoleExists = await roleManager.RoleExistsAsync("__admin");
            if (!adminRoleExists) { await roleManager.CreateAsync(new IdentityRole("__admin")); }

            bool runAnyRoleExists = await roleManager.RoleExistsAsync("__run_any");
            if (!runAnyRoleExists) { await roleManager.CreateAsync(new IdentityRole("__run_any")); }

            bool viewAnyRoleExists = await roleManager.RoleExistsAsync("__view_any");
            if (!viewAnyRoleExists) { await roleManager.CreateAsync(new IdentityRole("__view_any")); }

            bool developerRoleExists = await roleManager.RoleExistsAsync("__developer");
            if (!developerRoleExists) { await roleManager.CreateAsync(new IdentityRole("__developer")); }

            bool schedulerRoleExists = await roleManager.RoleExistsAsync("__scheduler");
            if (!schedulerRoleExists) { await roleManager.CreateAsync(new IdentityRole("__scheduler")); }

            // Fills ViewBag with the branding, license and tenant data the Index view reads.
            UnitViewBag();

            return View();
        }

        /// <summary>
        /// Branding settings (logo, favicon, site title) are used only when they are non-blank and
        /// the current license lists the "Customization" feature; otherwise the built-in defaults
        /// apply. For example, a LogoImage setting of "logo2.png" becomes "/uploads/logo2.png" only
        /// under a license with that feature, and stays "/images/logo.png" without it.
        /// </summary>
        private void UnitViewBag()
        {
            // The tenant is resolved from the request's host name; only its Id reaches the view,
            // and a null tenant leaves TenantId null.
            var tenant = tenantService.GetCurrentTenant(Request.Host.Host, false);

            // tenant use custom icons, must add "Customization" in license
            var hasCustomizationFeature = licenseService.GetCurrentLicense()?.ProductFeatures?.Contains("Customization") ?? false;

            // Only a null setting falls back to Defaults.DateFormat; an empty string passes
            // through unchanged, because ?? tests for null alone.
            ViewBag.DateFormat = configuration.GetSetting(SettingKeys.DateFormat) ?? Defaults.DateFormat;
            ViewBag.LogoImage = string.IsNullOrWhiteSpace(configuration.GetSetting(SettingKeys.LogoImage)) || !hasCustomizationFeature ? "/images/logo.png" : "/uploads/" + configuration.GetSetting(SettingKeys.LogoImage);
            ViewBag.Favicon =
                string.IsNullOrWhiteSpace(configuration.GetSetting(SettingKeys.FaviconImage)) || !hasCustomizationFeature
                ? "/images/favicon-32x32.png"
                : "/uploads/" + configuration.GetSetting(SettingKeys.FaviconImage);
            ViewBag.Title = string.IsNullOrWhiteSpace(configuration.GetSetting(SettingKeys.WebsiteName)) || !hasCustomizationFeature ? "MelroVan" : configuration.GetSetting(SettingKeys.WebsiteName);
            ViewBag.DemoMode = demoMode;
            ViewBag.TenantId = tenant?.Id;

            // The subscription key stored in the "System" section takes precedence over the
            // license Id. SingleOrDefault returns null when no row matches and throws when more
            // than one does.
            var licenseId = uow.Repository.Get<Setting>(x => x.Key == SettingKeys.SubscriptionKey && x.Section == "System").SingleOrDefault()?.Value;
            ViewBag.LicenseId = licenseId;

            var license = licenseService.GetCurrentLicense();
            if (license != null)
            {
                // The company name is preferred, with the customer name used when Company is null.
                // The text then gains " (TRIAL)" for trial licenses and always ends with a period,
                // e.g. "Licensed to X (TRIAL).".
                ViewBag.LicenseInfo = "Licensed to " + (license.Customer.Company ?? license.Customer.Name);
                if (string.IsNullOrEmpty(licenseId))
                {
                    // With no stored subscription key, the license's own Id is shown instead.
                    ViewBag.LicenseId = license.Id ;
                }
                if (license.Type == LicenseType.Trial)
                {
                    ViewBag.LicenseInfo += " (TRIAL)";
                }
                ViewBag.LicenseInfo += ".";
            }
            else
            {
                ViewBag.LicenseInfo = "License not found";
            }

            if (license != null && license.Type == LicenseType.Trial)
            {
                // Trial expiry is surfaced only within the last seven days, measured against local
                // time. TotalDays of 6.5, or a negative value once the trial has lapsed, sets
                // TrialExpiration; 8.2 leaves it unset.
                var daysLeft = (license.Expiration - DateTime.Now).TotalDays;
                if (daysLeft <= 7)
                {
                    ViewBag.TrialExpiration = license.Expiration;
                }
            }
            // A null or whitespace LastUpdated setting becomes an empty string, so the view never
            // receives null here.
            ViewBag.ConfigLastUpdated = string.IsNullOrWhiteSpace(configuration.GetSetting(SettingKeys.LastUpdated)) ? "" : configuration.GetSetting(SettingKeys.LastUpdated);

            // Only a query value of exactly "1", as in ?fullscreen=1, switches the page container
            // to the fullscreen class.
            if (Request.Query["fullscreen"] == "1")
                ViewBag.ContainerClass = "fullscreen";
        }


        /// <summary>
        /// Builds the parameter panel for a report. Parameters are loaded, with stored values for a
        /// saved report, then overlaid in order: claim, query or form values from the request, then
        /// submitted parameters, so submitted values win. The permission checks set LockedMode and
        /// choose between the normal and the unauthorized partial view; the model is fully built in
        /// both cases.
        /// </summary>
        [HttpGet]
        [HandleFailure("ParametersError")]
        public async Task<ActionResult> GetReportParameters(int reportId, bool embed = false, 
            ParameterCollection<ReportParameterViewModel> submittedParameters = null)
        {
            var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            var parametersViewModel = await LoadReportParameters(reportId, submittedParameters);
            parametersViewModel.CurrentUserName = user.Name;
            parametersViewModel.IsAdmin = user.IsInRole("__admin");
            // For a saved report the ACL is read from its root report, because saved reports are
            // run through their root; otherwise the requested id is used.
            parametersViewModel.CurrentUserAcl = await accessControlService
                .GetReportAclForUser(parametersViewModel.RootReportId ?? reportId, user.Name);
            parametersViewModel.ViewAny = user.IsAuthorizedFor(GlobalPermission.ReportView);
            // True when at least one sub-report of the requested report allows data import;
            // SubReports is expected to be loaded and non-null here.
            parametersViewModel.AllowDataImport = uow.Repository.GetReport(reportId).SubReports!.Any(x => x.AllowDataImport == true);
            
            if (parametersViewModel.RootReportId != null)
            {
                // A saved report's panel is locked when the user lacks Run permission on the root
                // report, even if they can open the saved copy.
                parametersViewModel.LockedMode = !await (await accessControlService
                    .GetReportAclForUser((long)parametersViewModel.RootReportId, user.Name)).HasPermission(
                    (long)parametersViewModel.RootReportId, user.Name, ReportPermission.Run);
            }

            // Claim, query and form values are applied before the submitted parameters, so the
            // submitted ones overwrite them.
            SetParameterValuesFromRequest(parametersViewModel);

            if (submittedParameters != null && submittedParameters.Any())
            {
                RestoreSubmitedParameters(ref parametersViewModel, submittedParameters);
            }

            ViewBag.IsEmbed = embed;

            if (Request.Query["fullscreen"] == "1")
                ViewBag.ContainerClass = "fullscreen";

            try
            {
                // Only AuthorizationFailureException is turned into the unauthorized partial view;
                // any other exception propagates to the HandleFailure handling.
                await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(reportId, ReportPermission.Run));
            }
            catch (AuthorizationFailureException)
            {
                return PartialView("UnauthorizedReportParameters", parametersViewModel);
            }

            return PartialView("ReportParameters", parametersViewModel);
        }


        [HttpPost]
        [HandleFailure("ParametersError")]
        public async Task<ActionResult> GetReportParameters([FromForm]ReportParametersViewModel formData, bool embed = false)
        {
            // The form-posting variant unpacks the bound model and delegates to the GET overload,
            // so both paths share one implementation.
            return await GetReportParameters(formData.ReportId, embed, formData.Parameters);
        }


        [HandleFailure("GenericFailure")]
        public async Task<ActionResult> GetFolder(int folderId)
        {
            // Returns one folder of the report tree. The tree service filters nodes by Run
            // permission, and the ids of reports the user can Design are passed into the
            // view-model conversion together with the user.
            var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            var root = await treeService.GetFolder(HttpContext.User.Identity, ReportPermission.Run,
                true, folderId);
            var accessibleReportIds = await accessControlService.GetAccessibleReportIds(
                HttpContext.User.Identity.Name, ReportPermission.Design);
            var model = ReportTreeNodeViewModel.ConvertToReportTreeNodeViewModel(root, user, accessibleReportIds);
            return PartialView("Folder", model);
        }

        
        /// <summary>
        /// Runs a report and returns its result as JSON. Run permission is enforced before
        /// validation, so an unauthorized caller gets the exception, not validation errors.
        /// Validation is skipped for the SQL API generator, which does not execute the report and
        /// returns a link to its API documentation instead.
        /// </summary>
        [HttpPost]
        [HandleFailure("ReportFailure")]
        [TypeFilter(typeof(CheckLicenseFilter))]
        public async Task<ActionResult> GetReport([FromForm]ReportParametersViewModel model)
        {
            IUser user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(model.ReportId, ReportPermission.Run));

            ReportResultViewModel result;

            if (!ModelState.IsValid && model.GeneratorId != (long)ReportGeneratorId.SqlApiGenerator)
            {
                // Model-state errors become a JSON map from field key to messages, with ".Value"
                // in keys lowered to ".value"; e.g. "Parameters[0].Value" becomes
                // "Parameters[0].value".
                var errors = ModelState.Where(m => m.Value.Errors.Count > 0)
                    .ToDictionary<KeyValuePair<string, ModelStateEntry>, string, IEnumerable<string>>(
                        k => k.Key.Replace(".Value", ".value"),
                        v => v.Value.Errors.Select(e => e.ErrorMessage)
                    );
                // The header lets the client tell that the JSON body holds validation errors
                // rather than a report result.
                Response.Headers.Add("X-Validation-Failed", "true");
                return Json(errors);
            }

            if (model.GeneratorId == (long)ReportGeneratorId.SqlApiGenerator)
            {
                result = await GetApiHelpResultViewModelAsync(model);
            }
            else
            {
                result = await GetReportResultViewModelAsync(model, user);
            }

            // Generation failures also reach this line, as a result whose ErrorMessage is set,
            // because GetReportResultViewModelAsync catches them.
            return new JsonNetResult { Data = result };
        }

        /// <summary>
        /// Builds an iframe result pointing at the documentation page for the API resource of the
        /// report's first sub-report instead of running the report. For example, resource "Orders"
        /// gives "{scheme}://{host}/api/docs/Orders" for the current request.
        /// </summary>
        private async Task<ReportResultViewModel> GetApiHelpResultViewModelAsync(ReportParametersViewModel model)
        {
            var report = await reportService.LoadReportAsync(model.ReportId, false);
            // First() throws when the report has no sub-reports.
            string apiResource = report.SubReports.First().ApiResourceName!;

            return new ReportResultViewModel
            {
                ReportId = model.ReportId,
                UserOrRootReportId = model.ReportId,
                Generator = ReportGeneratorId.IFrameReportGenerator.ToString(),
                RunInIframe = true,
                Report = new List<SubReportOutput>
                {
                    new SubReportOutput
                    {
                        Html = $"{Request.Scheme}://{Request.Host}/api/docs/{apiResource}",
                        AllColumnsVisible = true
                    }
                }
            };
        }

        /// <summary>
        /// Core run pipeline shared by GetReport and derived controllers. Errors never escape: an
        /// AggregateException becomes its inner messages joined with "&lt;br /&gt;", any other
        /// exception is logged and its message returned, and ErrorMessage is then the only field
        /// set. The inner try exists so the audit trail also records failures, with elapsed time,
        /// before the exception is rethrown to the outer handlers.
        /// </summary>
        protected async Task<ReportResultViewModel> GetReportResultViewModelAsync(ReportParametersViewModel model, IUser user)
        {
            try
            {
                var report = await reportService.LoadReportAsync(model.ReportId);

                //first, map published report to a temp unpublished report
                if (report.RootReportId != null)
                {
                    // The saved report is replaced by its root for generation, while
                    // model.ReportId is still used below for user columns and layout, so those
                    // preferences stay tied to the saved copy.
                    report = await reportService.LoadReportAsync((long)report.RootReportId);
                }
                var userParameters = new ParameterCollection<ReportParameter>();
                // The user-name and role parameters are appended after the submitted ones in the
                // combined list below.
                await AddCurrentUserNameAndRolesParameters(userParameters);
                // Macros are expanded in place in the submitted values before mapping, so the
                // generator and the audit both see the expanded values.
                EvaluateMacros(model.Parameters);
                var parameters = mapper.Map<IEnumerable<ReportParameterForGeneration>>(model.Parameters).Concat(mapper.Map<IEnumerable<ReportParameterForGeneration>>(userParameters)).ToList();
                var userColumns = userColumnsService.GetUserColumns(model.ReportId, user.Name);
                var userReportLayout = userReportService.GetUserReport(model.ReportId, user.Name).FirstOrDefault();

                // The start time is taken in UTC for the audit. The stopwatch covers only
                // GenerateReport, so after a failure Elapsed is the time up to the audit call in
                // the catch block.
                var startTime = System.DateTime.UtcNow;
                var sw = new Stopwatch();
                try
                {
                    sw.Start();
                    var generated = await generatorService.GenerateReport(report, parameters, user, userColumns);
                    sw.Stop();

                    // ReportId is the report actually generated (the root for a saved copy), while
                    // UserOrRootReportId keeps the id the caller asked for.
                    var result = new ReportResultViewModel
                    {
                        ReportId = report.Id,
                        UserOrRootReportId = model.ReportId,
                        Generator = report.Generator!.Name,
                        Report = generated,
                        RunInIframe = report.RunInIframe,
                        UserLayout = userReportLayout?.LayoutData
                    };

                    //do not log an audit trail in demo mode
                    if (!demoMode && model.isAutoRefresh != "1")
                    {
                        // Auto-refresh runs, marked by isAutoRefresh "1", are also kept out of the
                        // audit trail.
                        auditService.Audit(report, user, parameters, startTime, sw.Elapsed);
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    //do not log an audit trail in demo mode
                    if (!demoMode && model.isAutoRefresh != "1")
                    {
                        auditService.Audit(report, user, parameters, startTime, sw.Elapsed, ex);
                    }
                    // Rethrowing hands the exception to the outer handlers, which turn it into an
                    // error result.
                    throw;
                }
            }
            catch (AggregateException aex)
            {
                // Two inner failures with messages A and B give "A<br />B"; unlike the general
                // case below, these are not logged.
                return new ReportResultViewModel { ErrorMessage = string.Join("<br />", aex.InnerExceptions.Select(x => x.Message)) };
            }
            catch (Exception ex)
            {
                logger.Error("Error generating report:", ex);
                return new ReportResultViewModel { ErrorMessage = ex.Message };
            }
        }


        /// <summary>
        /// Streams an Excel export through the same parameter pipeline as a run. The file name is
        /// computed from the requested report's FileName through macros before the swap to the
        /// root, so a saved copy keeps its own name. Validation and generation failures come back
        /// as plain text rather than a file.
        /// </summary>
        [ResponseCache(NoStore = true, Duration = 0)]
        [TypeFilter(typeof(CheckLicenseFilter))]
        [HandleFailure("ExportReportFailure")]
        public virtual async Task<ActionResult> ExportToExcel(ReportParametersViewModel model)
        {
            IUser user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(model.ReportId, ReportPermission.Run));

            if (!ModelState.IsValid)
            {
                // Validation errors are flattened into one message per line.
                var errors = string.Join("\n", ModelState.SelectMany(m => m.Value.Errors.Select(e => e.ErrorMessage)));
                return Content(errors, "text/plain");
            }

            try
            {
                var report = await reportService.LoadReportAsync(model.ReportId);
                var userParameters = new ParameterCollection<ReportParameter>();
                await AddCurrentUserNameAndRolesParameters(userParameters);
                EvaluateMacros(model.Parameters);
                var parameters = mapper.Map<IEnumerable<ReportParameterForGeneration>>(model.Parameters).Concat(mapper.Map<IEnumerable<ReportParameterForGeneration>>(userParameters)).ToList();
                var userColumns = userColumnsService.GetUserColumns(model.ReportId, HttpContext.User.Identity.Name!);
                var fileName = macroService.GetFileName(report.FileName!, report, parameters);
                // The temp name embeds the report id and a fresh GUID, so concurrent exports of
                // the same report write to distinct files.
                var tempFileName = GetTempFileName(report.Id, fileName, "xlsx");

                // generate export from the original report
                if (report.RootReportId != null)
                {
                    report = await reportService.LoadReportAsync((long)report.RootReportId);
                }

                // The stream is left open here because the FileStreamResult returned below reads
                // it after the action completes.
                var outputStream = new FileStream(tempFileName, FileMode.OpenOrCreate);
                await exportService.ExportToExcel(report, parameters, outputStream, userColumns!);

                // Every successful export sets a fileDownload=true cookie scoped to the whole site
                // path.
                Response.Cookies.Append("fileDownload", "true", new CookieOptions { Path = "/" });
                // Rewinding after the export has written the file makes the response start from
                // the first byte.
                outputStream.Seek(0, SeekOrigin.Begin);
                return new FileStreamResult(outputStream,
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
                { FileDownloadName = string.Format("{0}.xlsx", fileName) };
            }
            catch (Exception ex)
            {
                logger.Error("Error generating report:", ex);
                return Content(ex.Message, "text/plain");
            }
        }


        /// <summary>
        /// Streams a CSV export. Packaging depends on the root report: more than one sub-report is
        /// sent as a zip, e.g. three sub-reports give "name.zip" with application/zip, while one
        /// gives "name.csv" with text/csv.
        /// </summary>
        [ResponseCache(NoStore = true, Duration = 0)]
        [HandleFailure("ExportReportFailure")]
        [TypeFilter(typeof(CheckLicenseFilter))]
        public virtual async Task<ActionResult> ExportToCsv(ReportParametersViewModel model)
        {
            IUser user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(model.ReportId, ReportPermission.Run));

            if (!ModelState.IsValid)
            {
                var errors = string.Join("\n", ModelState.SelectMany(m => m.Value.Errors.Select(e => e.ErrorMessage)));
                return Content(errors, "text/plain");
            }

            try
            {
                var report = await reportService.LoadReportAsync(model.ReportId);
                var userParameters = new ParameterCollection<ReportParameter>();
                await AddCurrentUserNameAndRolesParameters(userParameters);
                EvaluateMacros(model.Parameters);
                var parameters = mapper.Map<IEnumerable<ReportParameterForGeneration>>(model.Parameters).Concat(mapper.Map<IEnumerable<ReportParameterForGeneration>>(userParameters)).ToList();
                var fileName = macroService.GetFileName(report.FileName!, report, parameters);
                var userColumns = userColumnsService.GetUserColumns(model.ReportId, HttpContext.User.Identity.Name!);

                // generate export from the original report
                if (report.RootReportId != null)
                {
                    report = await reportService.LoadReportAsync((long)report.RootReportId);
                }

                // The sub-report count is taken after the swap to the root report, so a saved copy
                // is packaged like its root.
                string contentType = report.SubReports.Count > 1 ? "application/zip" : "text/csv";
                string fileExtension = report.SubReports.Count > 1 ? "zip" : "csv";
                string outputFileName = $"{fileName}.{fileExtension}";
                string tempFileName = GetTempFileName(model.ReportId, fileName, fileExtension);
                var outputStream = new FileStream(tempFileName, FileMode.OpenOrCreate);
                await exportService.ExportToCsv(report, parameters, outputStream, userColumns!);
                outputStream.Seek(0, SeekOrigin.Begin);

                Response.Cookies.Append("fileDownload", "true", new CookieOptions { Path = "/" });
                return new FileStreamResult(outputStream, contentType)
                    { FileDownloadName = outputFileName };
            }
            catch (Exception ex)
            {
                logger.Error("Error generating report:", ex);
                return Content(ex.Message, "text/plain");
            }
        }


        /// <summary>
        /// Saves the current parameters as a saved report. The creator-or-admin check applies only
        /// when the loaded report already has a root, that is, when a saved report is being
        /// updated. The user's column preferences are then copied to the result, and both its root
        /// id and its own id are returned for the client.
        /// </summary>
        [HttpPost]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ActionResult> SaveReport(ReportParametersViewModel model)
        {
            var currentUserName = HttpContext.User.Identity.Name;
            if ((await reportService.LoadReportAsync(model.ReportId)).RootReportId != null && !await CanModifySavedReport(model.ReportId))
                return Json(new { status = "fail", message = "You are not allowed to modify this report." });
            Report savedReport = await reportService.SaveReportAsync(
                        model.ReportId,
                        model.GeneratorId!,
                        model.ReportTitle,
                        model.Parameters,
                        currentUserName,
                        model.ReportFileName);

            // Copies preferences from the source report id to the id of the saved report, for the
            // current user only.
            userColumnsService.CopyUserColumnPreference(currentUserName, model.ReportId, savedReport.Id);

            return Json(new { status = "success", RootReportId = savedReport.RootReportId, userReportId = savedReport.Id });
        }

        [HttpPost]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ActionResult> SetReportTitle(int savedReportId, string title)
        {
            try
            {
                // Any exception, including one from this ownership check, produces the "Only saved
                // reports can be renamed." message.
                if (!await CanModifySavedReport(savedReportId))
                    return Json(new { status = "fail", message = "You are not allowed to modify this report." });
                await reportService.SetReportTitleAsync(savedReportId, title);
                return Json(new { status = "success" });
            }
            catch
            {
                return Json(new { status = "fail", message = "Only saved reports can be renamed." });
            }
        }

        [HttpPost]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ActionResult> SetReportFileName(int savedReportId, string fileName)
        {
            try
            {
                // Any exception here produces the saved-reports-only message, whatever its cause.
                if (!await CanModifySavedReport(savedReportId))
                    return Json(new { status = "fail", message = "You are not allowed to modify this report." });
                await reportService.SetReportFileNameAsync(savedReportId, fileName);
                return Json(new { status = "success" });
            }
            catch
            {
                return Json(new { status = "fail", message = "File name can be set for saved reports only." });
            }
        }

        [HttpPost]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ActionResult> DeleteSavedReport(int savedReportId)
        {
            // DeleteSavedReportAsync returns the scheduler task names attached to the report. When
            // there are any, the scheduler is repopulated with an empty schedule list for those
            // names, the removed schedules are deleted, and then DeleteRemovedReportAsync runs, in
            // that order. A denied ownership check and any exception produce the same generic
            // failure message.
            try
            {
                if (!await CanModifySavedReport(savedReportId))
                    return Json(new { success = false, message = "Error deleting the report." });
                // A parent might have more than one schedule assigned
                var taskNames = await reportService.DeleteSavedReportAsync(savedReportId);

                // Delete all schedules assigned to parent and children reports.
                if (taskNames.Any())
                {
                    schedulerService.RepopulateTaskSchedulerTasks(Enumerable.Empty<ReportSchedule>(), taskNames);
                    schedulerService.DeleteRemovedSchedules(taskNames);
                    await reportService.DeleteRemovedReportAsync(savedReportId);
                }
                return Json(new { success = true });
            }
            catch
            {
                return Json(new { success = false, message = "Error deleting the report." });
            }
        }

        /// <summary>
        /// True for members of "__admin", or when the report's Creator equals the user name
        /// ignoring case; e.g. creator "JSmith" matches user "jsmith". A null Creator never matches
        /// a non-null name.
        /// </summary>
        private async Task<bool> CanModifySavedReport(int savedReportId)
        {
            var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            var report = await reportService.LoadReportAsync(savedReportId);
            return user.IsInRole("__admin") || string.Equals(report.Creator, user.Name, StringComparison.OrdinalIgnoreCase);
        }


        [HttpPost]
        [ResponseCache(NoStore = true, Duration = 0)]
        [HandleFailure("GenericFailure")]
        [TypeFilter(typeof(CheckLicenseFilter))]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ActionResult> HideColumn(int reportId, int subReportId, string columnName)
        {
            // Run permission on the report is enough to hide a column; the choice is stored under
            // this user's name for the given sub-report.
            var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(reportId, ReportPermission.Run));

            userColumnsService.HideColumn(reportId, subReportId, columnName, user.Name);

            return Json(new { success = true });
        }



        [HttpPost]
        [ResponseCache(NoStore = true, Duration = 0)]
        [HandleFailure("GenericFailure")]
        [TypeFilter(typeof(CheckLicenseFilter))]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ActionResult> ResetUserReport(int reportId)
        {
            // Removes this user's customization of a report: columns and stored table state for
            // each sub-report, then the report-level layout. The report is loaded only to
            // enumerate its sub-report ids, so a report without sub-reports only loses its layout.
            var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(reportId, ReportPermission.Run));

            var report = await reportService.LoadReportAsync(reportId);
            foreach (var subReport in report.SubReports)
            {
                userColumnsService.ResetColumns(reportId, subReport.Id, user.Name);
                userSubReportService.DeleteUserSubReport(reportId, subReport.Id, user.Name);
            }

            userReportService.DeleteUserReport(reportId, user.Name);

            return Json(new { success = true });
        }


        // adds the current user name and roles to the report parameters mapping list
        public async Task<bool> AddCurrentUserNameAndRolesParameters(ParameterCollection<ReportParameter> parameters)
        {
            // The parameters are built from the current HttpContext through the accessor, not from
            // the argument; each is added to the caller's collection, which is changed in place.
            // The method always returns true.
            var newParams = await paramService.GetUsernameAndRoleParameters(accessor.HttpContext);

            foreach (var newParam in newParams)
            {
                parameters.Add(newParam);
            }
            return true;

        }


        [HttpPost]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        [HandleFailure("GenericFailure")]
        [TypeFilter(typeof(CheckLicenseFilter))]
        public async Task<ActionResult> SaveUserTable(int subReportId, string tableData)
        {
            // The sub-report is loaded fresh (reload: true) only to find its parent report, on
            // which Run permission is then required.
            SubReport subReport = uow.Repository.GetById<SubReport>(subReportId, reload: true);
            IUser user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(subReport.ReportId, ReportPermission.Run));
            userSubReportService.SaveUserSubReport(subReport.ReportId, subReportId, user.Name, null, tableData);
            return Json(new { success = true });
        }


        [HttpPost]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        [HandleFailure("GenericFailure")]
        [TypeFilter(typeof(CheckLicenseFilter))]
        public async Task<ActionResult> SaveUserLayout(int subReportId, string layoutData)
        {
            SubReport subReport = uow.Repository.GetById<SubReport>(subReportId, reload: true);
            IUser user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(subReport.ReportId, ReportPermission.Run));
            // The layout is stored per report, not per sub-report: the sub-report id only locates
            // the parent report, so any sub-report of the same report writes the same layout
            // entry.
            userReportService.SaveUserReport(subReport.ReportId, user.Name, layoutData);
            return Json(new { success = true });
        }




        [HandleFailure("GenericFailure")]
        [TypeFilter(typeof(CheckLicenseFilter))]
        public async Task<IActionResult> GetUserTable(int subReportId)
        {
            // Returns the user's stored table data for one sub-report, or a null result when there
            // is none. Entries are fetched for the whole report, then filtered to this sub-report.
            IUser user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            SubReport subReport = uow.Repository.GetById<SubReport>(subReportId, reload: true);
            await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(subReport.ReportId, ReportPermission.Run));
            var userSubReport = (await userSubReportService.GetUserSubReportsAsync(subReport.ReportId, user.Name))
                .FirstOrDefault(x => x.SubReportId == subReportId);

            return Json(new { result = userSubReport?.TableData });
        }

        [HandleFailure("GenericFailure")]
        [TypeFilter(typeof(CheckLicenseFilter))]
        public async Task<IActionResult> GetUserLayout(int subReportId)
        {
            // Returns the report-level layout, like GetUserLayout's counterpart for tables; the
            // first stored entry is used when several exist, and a null result when none does.
            IUser user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            SubReport subReport = uow.Repository.GetById<SubReport>(subReportId, reload: true);
            await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(subReport.ReportId, ReportPermission.Run));
            var userSubReport = userReportService.GetUserReport(subReport.ReportId, user.Name).FirstOrDefault();

            return Json(new { result = userSubReport?.LayoutData });
        }


        private async Task<ReportParametersViewModel> LoadReportParameters(int reportId, ParameterCollection<ReportParameterViewModel> submittedParameters)
        {
            // Builds the parameter view model. For a saved report, its stored values are read
            // first and the root report then replaces it, so definitions, generator and tree
            // position come from the root while ReportId, title, file name and stored values come
            // from the saved report.
            MelroVan.BL.Security.IUser user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            Report report = await reportService.LoadReportAsync(reportId, true, submittedParameters);
            // Scheduled reflects the requested report id, looked up before any swap to the root.
            bool scheduled = uow.Repository.Get<ReportSchedule>(x => x.ReportId == report.Id).Any();
            var paramValues = new Dictionary<long, ReportParamValue>();
            string reportTitle = report.Title;
            var reportType = TreeNodeType.Report;
            string reportFileName = report.FileName;
            long? rootReportId = report.RootReportId;

            if (rootReportId != null)
            {
                // Stored values are keyed by parameter id, so SetSavedParameterValues can apply
                // them only to root-report parameters with matching ids.
                paramValues = paramService.LoadParamValues(report.Id)!;
                report = await reportService.LoadReportAsync((long)report.RootReportId, true, submittedParameters);
                reportType = TreeNodeType.SavedReport;
            }
            // The creator user is looked up only for its UserName; when no user matches, the raw
            // Creator string is shown.
            var creator = uow.Repository.Get<ApplicationUser>(x => x.UserName == report.Creator).FirstOrDefault();
            var parent = report.ReportTreeNode!.ParentNode!;
            // Folders are encoded as negative ids, e.g. a parent folder with Id 12 gives
            // ParentReportId -12, while a report parent gives its ReportId. Parameters are mapped
            // in DisplayOrder, and each ReportParameterViewModel is constructed with an
            // IConfigurationRoot taken from serviceProvider.
            var model = new ReportParametersViewModel
            {
                ReportId = reportId,
                ReportTitle = reportTitle,
                RootReportId = rootReportId,// Update event will not work with the parameters refresh & hence filling this ID here
                ParentReportId = parent.Type == "Folder" ? -1L * parent.Id : parent.ReportId,
                ParentTitle = parent.Title,
                ReportCreator = creator?.UserName ?? report.Creator,
                GeneratorId = report.GeneratorId,
                GeneratorName = report.Generator!.Name,
                ReportDescription = report.Description,
                RunImmediately = report.RunImmediately,
                AllowScheduling = report.AllowScheduling,
                RefreshInterval = report.RefreshInterval,
                RunInIframe = report.RunInIframe,
                ReportFileName = reportFileName,
                ReportType = reportType,
                Scheduled = scheduled,
                IsAdmin = user.IsInRole("__admin"),
                Parameters = mapper.Map<ParameterCollection<ReportParameterViewModel>>(report.ReportParams.OrderBy(p => p.DisplayOrder),
                        opts => opts.ConstructServicesUsing(t => new ReportParameterViewModel(serviceProvider.GetService<IConfigurationRoot>())))
            };

            foreach (var p in model.Parameters)
            {
                // A parameter is marked referenced when any parameter's PossibleValues contains
                // "$" followed by its name; e.g. PossibleValues containing "$Country" marks
                // Country. The test is a plain substring match.
                p.IsReferenced = report.ReportParams.Any(x => x.PossibleValues?.Contains("$" + p.Name) == true);
            }

            // A plain comma replaces the default whitespace-or-comma split pattern for stored
            // values.
            SetSavedParameterValues(model.Parameters, paramValues, ",");
            return model;
        }

        /// <summary>
        /// Sets the parameter values passed in
        /// </summary>
        protected void SetSavedParameterValues(IEnumerable<ReportParameter> parameters, IDictionary<long, ReportParamValue> paramValues, string splitMultivalueRegex = @"[\s,]+")
        {
            // Applies only to parameters with a stored value; the others are left untouched.
            // Protected parameters get a non-empty value protected, CheckBoxList and Lookup values
            // are split by the pattern with empty pieces dropped, other types get a one-element
            // array, and IsPrepopulated records whether a value resulted. E.g. "a,,b" with ","
            // gives ["a","b"]; with the default pattern "a, b c" gives ["a","b","c"].
            foreach (ReportParameter parameter in parameters)
            {
                if (paramValues.ContainsKey(parameter.Id))
                {
                    string paramValue = paramValues[parameter.Id].ParamValue!;
                    if (parameter.IsProtected && !String.IsNullOrEmpty(paramValue))
                    {
                        paramValue = protectorService.ProtectParameter(paramValue);
                    }
                    parameter.Value = (parameter.Type == InputControlType.CheckBoxList || parameter.Type == InputControlType.Lookup)
                        ? Regex.Split(paramValue, splitMultivalueRegex).Where(s => !string.IsNullOrEmpty(s)).ToArray()
                        : new string[] { paramValue };

                    parameter.IsPrepopulated = !parameter.HasEmptyValue;
                }
            }
        }
        /// <summary>
        /// Restores the submitted parameters
        /// </summary>
        protected void RestoreSubmitedParameters(ref ReportParametersViewModel parametersViewModel, ParameterCollection<ReportParameterViewModel> submittedParameters)
        {
            // Copies submitted values onto same-named parameters; submitted names the model lacks
            // are ignored. Plain values are copied as they are, and encrypted ones are matched
            // against the parameter's possible values.
            foreach (var savedParam in parametersViewModel.Parameters)
            {
                if (submittedParameters.ContainsKey(savedParam.Name))
                {
                    var submittedParam = submittedParameters[savedParam.Name];
                    if (!submittedParam.IsEncrypted)
                    {
                        savedParam.Value = submittedParam.Value;
                    }
                    else
                    {
                        // Only the first submitted value is unprotected. When no possible value
                        // matches, the parameter keeps its earlier value; when several match, the
                        // last one wins.
                        string selectedValue = protectorService.UnprotectParameter(submittedParam.Value[0]);
                        //after report run, selected value should be set to how it appears in possiblevalues, 
                        //to ensure first option reruns don't appear.
                        foreach(var possibleValue in savedParam.PossibleValues.Values)
                        {
                            if(possibleValue.Value != null && protectorService.UnprotectParameter(possibleValue.Value.ToString()) == selectedValue)
                            {
                                savedParam.Value = new string[]{possibleValue.Value.ToString()};
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Expands macros in submitted values. Null values are skipped, and string arrays are
        /// rewritten element by element in the same array, so the caller's model sees the expanded
        /// values. Any other value is converted to a string and replaced by a one-element array
        /// holding its expansion.
        /// </summary>
        protected void EvaluateMacros(IEnumerable<ReportParameter> parameters)
        {
            foreach (var parameter in parameters.Where(parameter => parameter.Value != null))
            {
                if (parameter.Value is string[])
                {
                    string[] values = (string[])parameter.Value;
                    for (int i = 0; i < values.Length; ++i)
                    {
                        values[i] = macroService.GetValue(values[i])!;
                    }
                }
                else
                {
                    //case for encrypted param 
                    parameter.Value = new string[] { macroService.GetValue(parameter.Value.ToString()!)! };
                }
            }
        }

        /// <summary>
        /// Builds a unique temp path in TempFolderLocation, or in the system temp path when that
        /// setting is null. E.g. report 42, name "Sales" and "xlsx" give
        /// "{temp}/42_{guid}_Sales.xlsx"; the file name is used as given.
        /// </summary>
        private string GetTempFileName(long reportId, string fileName, string fileExtension)
        {
            var tempFolder = appSettings.TempFolderLocation ?? Path.GetTempPath();
            string tempFileName = $"{reportId}_{Guid.NewGuid()}_{fileName}.{fileExtension}";
            return Path.Combine(tempFolder, tempFileName);
        }


        /// <summary>
        /// Pre-fills parameters from outside the form, the first source found winning: a claim
        /// named "prm_" plus the parameter name, then a query-string value of that name, then a
        /// form field for POST requests. E.g. a claim prm_Region=West gives West even when
        /// ?Region=East is present. A parameter with none of these keeps its loaded value.
        /// </summary>
        private void SetParameterValuesFromRequest(ReportParametersViewModel model)
        {
            StringValues value;
            foreach (var parameter in model.Parameters)
            {
                // A missing claim yields null, which becomes an empty StringValues, so value.Any()
                // is false and the query string is tried next.
                value = User.Claims.FirstOrDefault(x => x.Type == "prm_" + parameter.Name)?.Value;

                if (!value.Any())
                    Request.Query.TryGetValue(parameter.Name, out value);
                
                // Request.Form is read only for POST requests.
                if (!value.Any() && Request.Method == "POST")
                    Request.Form.TryGetValue(parameter.Name, out value);

                // Only a non-empty result overwrites the loaded value.
                if (value.Any())
                    parameter.Value = value;
            }
        }
    }
} 
