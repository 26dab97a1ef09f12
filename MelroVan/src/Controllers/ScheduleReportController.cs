/*
 * Serves a report's schedules as JSON and saves edited ones back through the scheduler service.
 * The read path loads the report and its schedules, reads the access list of the report's root,
 * and turns it into a list of principals allowed to run the report, which is returned alongside
 * the mapped schedules. The save path checks the custom-command permission for each incoming
 * schedule, builds its trigger settings, fills in any missing report id, maps the schedules to
 * data models and stores the whole list for the report. Any exception during saving is turned into
 * a failure alert instead of propagating.
 */
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using MelroVan.BL.Reports;
using MelroVan.BL.Security;
using MelroVan.BL.Services;
using MelroVan.Configuration;
using MelroVan.DAL.Models;
using MelroVan.Infrastructure;
using MelroVan.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using FluentValidation;

namespace MelroVan.Controllers
{
    public class ScheduleReportController : Controller
    {
        private readonly ISchedulerService schedulerService;
        private readonly IAccessControlService accessControlService;
        private readonly IReportService reportService;
        private readonly IMapper mapper;
        private readonly SystemSettings systemSettings;

        public ScheduleReportController(ISchedulerService schedulerService, IAccessControlService accessControlService, IReportService reportService, IMapper mapper, IOptions<SystemSettings> systemSettings)
        {
            this.schedulerService = schedulerService;
            this.accessControlService = accessControlService;
            this.reportService = reportService;
            this.mapper = mapper;
            this.systemSettings = systemSettings.Value;
        }

        public async Task<ActionResult> GetReportSchedules(int reportId)
        {
            var report = await reportService.LoadReportAsync(reportId);
            var schedules = schedulerService.GetReportSchedules(reportId).ToList();
            var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            // A report with a RootReportId uses its root's access list, so derived reports share
            // the root's permissions.
            var acl = await accessControlService.GetReportAcl(report.RootReportId ?? report.Id);
            // Permission names are matched case-insensitively against the Run enum name, then the
            // principals are de-duplicated and sorted; for example (bob, Run), (amy, run), (bob,
            // RUN) and (cat, Edit) give [amy, bob].
            var users = acl.Where(ace => ace.Permission.Equals(ReportPermission.Run.ToString(), StringComparison.OrdinalIgnoreCase)).Select(ace => ace.Principal).Distinct().OrderBy(x => x).ToList();
            var viewModelItems = mapper.Map<System.Collections.Generic.List<ReportScheduleViewModel>>(schedules);
            var scheduleViewModel = new ReportSchedulesViewModel
            {
                ReportId = reportId,
                CanScheduleCustomCommands = user.IsAuthorizedFor(GlobalPermission.ScheduleCustomCommands),
                Schedules = viewModelItems,
                AuthorisedUsers = users
            };
            return new JsonNetResult { Data = scheduleViewModel };
        }

        [HttpPost]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ActionResult> SaveReportSchedules([FromBody] ReportSchedulesViewModel schedulesViewModel)
        {
            var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            
            object result;
            try
            {
                // A null Schedules list skips the loop instead of throwing.
                foreach (var scheduleViewModel in schedulesViewModel.Schedules ?? Enumerable.Empty<ReportScheduleViewModel>())
                {
                    // Kind is compared with the enum name case-sensitively, and throwing here
                    // aborts the whole save before any schedule is stored, because storing happens
                    // only after the loop.
                    if (scheduleViewModel.Kind == ReportScheduleKind.CustomCommand.ToString() && !user.IsAuthorizedFor(GlobalPermission.ScheduleCustomCommands))
                    {
                        throw new AuthorizationFailureException("You are not authorised to schedule custom commands.");
                    }

                    // Settings sent by the client are always replaced here, and the repeat
                    // interval is passed only when IsRepeated is set, so a stale interval on a
                    // non-repeating schedule becomes null.
                    scheduleViewModel.Settings = schedulerService.CreateTaskSettings(
                        scheduleViewModel.TriggerType, 
                        scheduleViewModel.Time, 
                        scheduleViewModel.Days,
                        scheduleViewModel.DaysOfMonth,
                        scheduleViewModel.IsEnabled, 
                        scheduleViewModel.IsRepeated ? scheduleViewModel.RepeatInterval : null
                    );
     
                    // A ReportId of 0 means the schedule was not yet bound, so it inherits the
                    // report id of the enclosing request.
                    if (scheduleViewModel.ReportId == 0)
                    {
                        scheduleViewModel.ReportId = schedulesViewModel.ReportId;
                    }
                }

                var schedules = mapper.Map<System.Collections.Generic.List<MelroVan.DAL.Models.ReportSchedule>>(schedulesViewModel.Schedules);

                string urlSchedule = Url.Action("ExecuteSchedule", "Scheduler", null, HttpContext.Request.Scheme);
                // The full mapped list is handed over together with the report id in a single
                // call.
                schedulerService.SaveReportSchedules(schedulesViewModel.ReportId, schedules);              
                string urlFailed = Url.Action("RepeatFailedCustomCommands", "Scheduler", null, HttpContext.Request.Scheme);
                result = new SuccessAlert<string>("Report schedule successfully saved");
            }
            catch (Exception e)
            {
                // The exception message is sent back inside a FailureAlert payload, so callers
                // must inspect the alert type instead of relying on an exception.
                result = new FailureAlert<string>(e.Message);
            }

            return new JsonNetResult { Data = result };
        }
    }
}
