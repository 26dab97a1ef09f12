/*
 * Serves the chart page and JSON endpoints for reading and saving sub-report charts. Each data
 * endpoint first builds the user from the request identity and checks access to the report, then
 * works through the sub-report service. A chart exists at two levels: a shared one stored on the
 * sub-report and a per-user override keyed by user name, and reads prefer the override. Saving the
 * shared chart also clears the caller's own override.
 */
using AutoMapper;
using log4net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using MelroVan.BL;
using MelroVan.BL.Helpers;
using MelroVan.BL.Reports;
using MelroVan.BL.Services;
using MelroVan.Infrastructure;
using MelroVan.Interfaces;
using MelroVan.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelroVan.Controllers
{
    public class ChartController : Controller
    {
        readonly MelroVan.BL.Services.IAccessControlService accessControlService;
        readonly MelroVan.BL.Services.IUserSubReportService userSubReportService;
        readonly MelroVan.BL.Services.IReportService reportService;
        readonly IConfigurationRoot configuration;


        public ChartController(MelroVan.BL.Services.IAccessControlService accessControlService, MelroVan.BL.Services.IUserSubReportService userSubReportService, MelroVan.BL.Services.IReportService reportService, IConfigurationRoot configuration)
        {
            this.accessControlService = accessControlService;
            this.userSubReportService = userSubReportService;
            this.reportService = reportService;
            this.configuration = configuration;			
		}

        [HandleFailure("ReportFailure")]
		[TypeFilter(typeof(CheckLicenseFilter))]
		[ResponseCache(NoStore = true, Duration = 0)]
		public IActionResult Index()
        {
            // Falls back to the built-in default when the setting is absent, so the view always
            // receives a date format.
            ViewBag.DateFormat = configuration.GetSetting(SettingKeys.DateFormat) ?? Defaults.DateFormat;
            return View();
        }

        [HttpPost]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        [HandleFailure("GenericFailure")]
        [TypeFilter(typeof(CheckLicenseFilter))]
        public async Task<ActionResult> SaveUserChart(int reportId, int subReportId, string chartData)
        {
            var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            // Only plain report access is requested here, not Design, so any user who can open the
            // report may keep a personal chart.
            await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(reportId));
            // Stored under the caller's user name, so this changes only the caller's view of the
            // sub-report.
            userSubReportService.SaveUserSubReport(reportId, subReportId, user.Name, chartData);
            return Json(new { success = true });
        }

        [HttpPost]		
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
		[TypeFilter(typeof(CheckLicenseFilter))]
		[HandleFailure("GenericFailure")]
        public async Task<ActionResult> DeleteUserChart(int reportId, int subReportId)
        {
            var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(reportId));
            // Once the override is removed, GetUserChart returns the sub-report's shared chart
            // again.
            userSubReportService.DeleteUserSubReport(reportId, subReportId, user.Name);
            return Json(new { success = true });
        }

        
        [HandleFailure("GenericFailure")]
		[TypeFilter(typeof(CheckLicenseFilter))]
		public async Task<IActionResult> GetUserChart(int reportId, int subReportId)
        {
            var currentUser = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            await currentUser.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(reportId));
            var report = await reportService.LoadReportAsync(reportId);
            // Single throws when the sub-report id does not belong to this report, so a mismatched
            // pair fails instead of returning some other chart.
            var subReport = report.SubReports.Single(x => x.Id == subReportId);
            var userSubReport = (await userSubReportService.GetUserSubReportsAsync(reportId, currentUser.Name)).FirstOrDefault(x => x.SubReportId == subReportId);
            // A user's saved chart takes precedence over the shared one; with no override, the
            // shared chart is returned.
            var chartData = userSubReport?.ChartData ?? subReport.ChartData;

            var isAdmin = await currentUser.IsAuthorizedFor(accessControlService.CreateReportAccessRequest(reportId, MelroVan.DAL.Models.ReportPermission.Design));
            // Example: a user without Design, on a sub-report with AllowModifyChart false and no
            // saved chart, gets the shared chart with canModify false and hasUserChart false.
            var canModify = isAdmin || subReport.AllowModifyChart;
            return Json(new { chartData = chartData, canModify = canModify, hasUserChart = userSubReport?.ChartData != null });
        }

        [HttpPost]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<IActionResult> SaveChart(int reportId, int subReportId, string chartData)
        {
            var currentUser = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            // Design permission is required because this replaces the chart that every user
            // without an override sees.
            await currentUser.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(reportId, MelroVan.DAL.Models.ReportPermission.Design));
            userSubReportService.SaveSubReport(reportId, subReportId, chartData);
            // Removes only the caller's own override, so the caller then sees the chart just
            // saved, while other users keep theirs. The call repeats DeleteUserChart's own access
            // check.
            await DeleteUserChart(reportId, subReportId);
            return Json(new { success = true });
        }
    }
}
