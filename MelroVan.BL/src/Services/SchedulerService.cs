/*
 * Keeps report schedules in step with Hangfire recurring jobs and runs them when the jobs fire.
 * SaveReportSchedules writes a report's schedules with their subscribers and commands, commits,
 * and then registers or removes one job per schedule. Each job calls ExecuteSchedule, which builds
 * the report file or inline HTML through PrepareReportFile. The result is then emailed to
 * subscribers who may run the report, or passed to external commands whose exit codes are summed.
 * Further methods build trigger settings JSON, retry failed commands from audit log entries, and
 * delete old temporary files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AutoMapper;
using Hangfire;
using Humanizer;
using log4net;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.PlatformAbstractions;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using PreMailer.Net;
using MelroVan.Configuration;
using MelroVan.BL.Helpers;
using MelroVan.BL.Reports;
using MelroVan.BL.Security;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Interfaces;
using Task = System.Threading.Tasks.Task;
using File = System.IO.File;
using Enum = System.Enum;
using AuditLog = MelroVan.DAL.Models.AuditLog;

namespace MelroVan.BL.Services
{
    public class SchedulerService : ISchedulerService
    {
        private readonly IUnitOfWork _uow;
        private readonly IReportService _reportService;
        private readonly IReportParamService _paramService;
        private readonly IReportExportService _exportService;
        private readonly IReportGeneratorService _generatorService;
        private readonly IAccessControlService _accessControlService;
        private readonly IMailService _mailService;
        private readonly ILog _logger;
        private readonly IMacroService _macroService;
        private readonly IProcess _processWrapper;
        private readonly IUserColumnsService _userColumnsService;
        private readonly IMapper _mapper;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IConfigurationRoot _configuration;
        private readonly AppSettings _appSettings;

        /// <summary>
        /// Exit codes are summed across several sends or commands, so -1 per failure and 0 per
        /// success. A total of 0 means every step succeeded.
        /// </summary>
        private const int ErrorExitCode = -1;
        private const int SuccessExitCode = 0;

        public SchedulerService(
            IUnitOfWork uow,
            IReportService reportService,
            IReportParamService paramService,
            IReportExportService exportService,
            IAccessControlService accessControlService,
            IReportGeneratorService generatorService,
            IMailService mailService,
            IMacroService macroService,
            IProcess processWrapper,
            IUserColumnsService userColumnsService,
            IMapper mapper,
            IConfigurationRoot configuration,
            IOptions<AppSettings> appSettings,
            UserManager<ApplicationUser> userManager
            )
        {
            _uow = uow;
            _reportService = reportService;
            _paramService = paramService;
            _exportService = exportService;
            _accessControlService = accessControlService;
            _generatorService = generatorService;
            _mailService = mailService;
            _macroService = macroService;
            // The logger comes from log4net's LogManager rather than from the injected services.
            _logger = LogManager.GetLogger(typeof(SchedulerService));
            _processWrapper = processWrapper;
            _userColumnsService = userColumnsService;
            _mapper = mapper;
            _userManager = userManager;
            _appSettings = appSettings.Value;
            _configuration = configuration;
        }

        /// <summary>
        /// Schedules flagged IsDeleted lose their job, and all others get theirs added or
        /// refreshed. With no argument, every stored schedule is processed, deleted ones included.
        /// </summary>
        public void RepopulateTaskSchedulerTasks(IEnumerable<ReportSchedule> currentSchedules = null, IEnumerable<string> removeScheduleTaskIds = null)
        {
            foreach (var schedule in currentSchedules ?? _uow.Repository.GetAll<ReportSchedule>())
            {
                if (!schedule.IsDeleted)
                {
                    //add or update tasks
                    CreateOrUpdateTask(schedule);
                }
                else
                {
                    //delete tasks
                    DeleteTask(schedule);
                }
            }
        }

        /// <summary>
        /// The job id is the report title run through Humanizer's Dehumanize, then a dash and the
        /// schedule Id. For example, a title of "monthly sales" and Id 7 give "MonthlySales-7". The
        /// cron string comes from the stored settings JSON. A RepeatInterval of 60 is passed to
        /// ToCronString as 59, and any other value passes unchanged.
        /// </summary>
        private void CreateOrUpdateTask(ReportSchedule schedule)
        {
            var taskSettings = EmailScheduleSettings.FromJson(schedule.Settings);
            var report = _uow.Repository.GetById<Report>(schedule.ReportId);
            var reportTitle = report.Title.Dehumanize();
            var jobId = reportTitle + "-" + schedule.Id;
            RecurringJob.AddOrUpdate(jobId, () => ExecuteSchedule(schedule.Id), taskSettings.ToCronString(schedule.RepeatInterval == 60 ? 59 : schedule.RepeatInterval));
        }

        /// <summary>
        /// Rebuilds the job id exactly as CreateOrUpdateTask does, so the two formats must stay
        /// identical for removal to hit the right job. RemoveIfExists makes a second call, or a
        /// call for a never-registered job, a no-op.
        /// </summary>
        public void DeleteTask(ReportSchedule schedule)
        {
            RecurringJob.RemoveIfExists(_uow.Repository.GetById<Report>(schedule.ReportId).Title.Dehumanize() + "-" + schedule.Id);
        }

        /// <summary>
        /// This is the method the recurring job invokes. Hangfire records the call with the
        /// schedule Id as its argument, so the schedule is reloaded from the repository on every
        /// run.
        /// </summary>
        public async Task<long> ExecuteSchedule(long scheduleId)
        {
            var env = new ApplicationEnvironment();
            // Custom command scripts are looked up under this base path, in its App_Scripts
            // folder.
            return await ExecuteScheduleAsync(scheduleId, env.ApplicationBasePath);
        }

        public IEnumerable<ReportSchedule> GetReportSchedules(long reportId)
        {
            // Subscribers and scheduled commands are eager-loaded so callers can read both
            // collections without further queries.
            return _uow.Repository.Get<ReportSchedule>(s => s.ReportId == reportId,
                new System.Linq.Expressions.Expression<Func<ReportSchedule, object>>[]
                {
                    s => s.EmailSubscribers,
                    s => s.ScheduledCommands
                });
        }

        /// <summary>
        /// Save the checked-out version of the Report's schedules.
        /// </summary>
        /// <param name="reportId"></param>
        /// <param name="schedules">A collection of schedule entities. If the schedule has an Id it will be updated. If Id == 0 it will be a new schedule entry.
        /// If an existing schedule is not in the collection it will be deleted.</param>
        public void SaveReportSchedules(long reportId, IEnumerable<ReportSchedule> schedules)
        {
            schedules = schedules ?? Enumerable.Empty<ReportSchedule>();
            var removedTaskScheduleIds = new List<string>();

            // Only subscribers are included here. Commands are replaced through
            // SetScheduledCommands by querying on the schedule Id.
            var persistedSchedules = _uow.Repository.Get<ReportSchedule>(s => s.ReportId == reportId, new System.Linq.Expressions.Expression<Func<ReportSchedule, object>>[] { s => s.EmailSubscribers }).ToList();
            var scheduleArray = schedules as ReportSchedule[] ?? schedules.ToArray();

            //delete deleted schedules
            foreach (var persistedSchedule in persistedSchedules)
            {
                // A stored schedule missing from the incoming set counts as removed. Its
                // subscribers are deleted, its job is dropped and it is soft-deleted. Its task id
                // is remembered so the row can be hard-deleted after the jobs are rebuilt.
                if (!scheduleArray.Any(s => s.Id == persistedSchedule.Id))
                {
                    foreach (var subscriber in persistedSchedule.EmailSubscribers.ToArray())
                    {
                        _uow.Repository.Delete(subscriber);
                    }
                    removedTaskScheduleIds.Add(persistedSchedule.SchedulerTaskId);
                    DeleteTask(persistedSchedule);
                    persistedSchedule.IsDeleted = true;
                }
            }

            foreach (var schedule in scheduleArray)
            {
                var persistedSchedule = persistedSchedules.FirstOrDefault(ps => ps.Id == schedule.Id);
                if (persistedSchedule != null)
                {
                    //update
                    if (schedule.SchedulerTaskId == null)
                    {
                        // This keeps the incoming object's task id equal to the stored one when
                        // the client sent none.
                        schedule.SchedulerTaskId = persistedSchedule.SchedulerTaskId;
                    }
                    persistedSchedule.Settings = schedule.Settings;
                    persistedSchedule.Format = schedule.Format;
                    persistedSchedule.Kind = schedule.Kind;
                    persistedSchedule.IsDeleted = false;
                    persistedSchedule.Description = schedule.Description;
                    persistedSchedule.SendIfEmpty = schedule.SendIfEmpty;
                    persistedSchedule.IsRepeated = schedule.IsRepeated;
                    persistedSchedule.RepeatInterval = schedule.RepeatInterval;

                    // Subscribers and commands are replaced wholesale rather than merged. An empty
                    // or null collection clears them.
                    _uow.Repository.Update(persistedSchedule);
                    SetSubscribers(persistedSchedule, schedule.EmailSubscribers);
                    SetScheduledCommands(persistedSchedule, schedule.ScheduledCommands);
                }
                else
                {
                    //create
                    schedule.Id = 0;
                    // New entries are forced onto this report and get a fresh GUID as task id,
                    // whatever the client sent.
                    schedule.ReportId = reportId;
                    schedule.SchedulerTaskId = Guid.NewGuid().ToString();
                    // SetScheduledCommands commits its deletions on its own, so part of the save
                    // is written before the commit below.
                    SetScheduledCommands(schedule, schedule.ScheduledCommands);
                    _uow.Repository.Add(schedule);
                    SetSubscribers(schedule, schedule.EmailSubscribers);
                }
            }

            // The job id includes schedule.Id, which is 0 for new entries until they are stored,
            // so jobs are registered only after this commit.
            _uow.Commit();

            RepopulateTaskSchedulerTasks(scheduleArray, removedTaskScheduleIds);
            if (removedTaskScheduleIds.Any())
            {
                // Rows soft-deleted above are now removed for good in a second commit, once their
                // jobs are gone.
                var removingSchedulesIds = persistedSchedules.Where(s => removedTaskScheduleIds.Contains(s.SchedulerTaskId)).Select(x => x.Id).ToList();
                removingSchedulesIds.ForEach(id =>
                {
                    _uow.Repository.Delete<ReportSchedule>(id);
                });
                _uow.Commit();
            }
        }

        public string CreateTaskSettings(string triggerType, string time, IEnumerable<string> days, IEnumerable<string> daysOfMonth, bool isEnabled, long? repeatMinutes)
        {
            // The trigger name is parsed without regard to case. An unknown name makes Enum.Parse
            // throw ArgumentException, and a known name other than Weekly or Monthly throws
            // ArgumentException below.
            switch ((ScheduleTriggerType)Enum.Parse(typeof(ScheduleTriggerType), triggerType, true))
            {
                case ScheduleTriggerType.Weekly:
                    return CreateWeeklyTaskSettings(time, days, isEnabled, repeatMinutes);
                case ScheduleTriggerType.Monthly:
                    return CreateMonthlyTaskSettings(time, daysOfMonth, isEnabled, repeatMinutes);
                default:
                    throw new ArgumentException("Unsupported schedule trigger type");
            }
        }

        private static string CreateWeeklyTaskSettings(string time, IEnumerable<string> days, bool isEnabled, long? repeatMinutes)
        {
            // Each DaysOfTheWeek value whose name appears in days is OR-ed into one mask. For
            // example, ["Monday","Friday"] gives Monday|Friday. The name match is case-sensitive,
            // and an empty list gives a mask of 0.
            var weeklyTrigger = new WeeklyTrigger() { DaysOfWeek = (DaysOfTheWeek)Enum.GetValues(typeof(DaysOfTheWeek)).Cast<Enum>().Where(day => days.Contains(day.ToString())).Aggregate(0, (current, day) => current | (Int16)(DaysOfTheWeek)day), Enabled = isEnabled };
            // A start time is set only when one is supplied, so a blank time leaves the trigger's
            // default StartBoundary.
            if (!string.IsNullOrEmpty(time)) weeklyTrigger.StartBoundary = DateTime.Parse(time); //crashes if not specified
            if (repeatMinutes != null)
            {
                // Repeats every repeatMinutes for up to seven days, without stopping running
                // instances when that duration ends.
                weeklyTrigger.Repetition = new RepetitionPattern(TimeSpan.FromMinutes(repeatMinutes.Value), TimeSpan.FromDays(7), false);
            }

            var scheduleSettings = new EmailScheduleSettings()
            {
                TriggerType = TaskTriggerType.Weekly,
                Trigger = weeklyTrigger
            };
            return scheduleSettings.ToJson(Formatting.Indented);
        }

        private static string CreateMonthlyTaskSettings(string time, IEnumerable<string> daysOfMonth, bool isEnabled, long? repeatMinutes)
        {
            var months = daysOfMonth as IList<string> ?? daysOfMonth.ToList();
            // Numeric entries become days of the month. For example, ["1","15","Last"] gives
            // DaysOfMonth [1,15], and "Last" sets RunOnLastDayOfMonth. A number that fits a long
            // but not an int passes TryParse and then makes Convert.ToInt32 throw
            // OverflowException.
            var days = months.Where(x => long.TryParse(x, out _)).Select(n => Convert.ToInt32(n));
            var monthlyTrigger = new MonthlyTrigger(1, MonthsOfTheYear.AllMonths)
            {
                DaysOfMonth = days.ToArray(),
                StartBoundary = DateTime.Parse(time),
                Enabled = isEnabled,
                RunOnLastDayOfMonth = months.Contains("Last"),
            };

            if (repeatMinutes != null)
            {
                // The repetition window here is 31 days, against seven for weekly triggers.
                monthlyTrigger.Repetition = new RepetitionPattern(TimeSpan.FromMinutes(repeatMinutes.Value), TimeSpan.FromDays(31), false);
            }

            var scheduleSettings = new EmailScheduleSettings()
            {
                Trigger = monthlyTrigger,
                TriggerType = TaskTriggerType.Monthly
            };
            return scheduleSettings.ToJson(Formatting.Indented);
        }

        public async Task<long> ExecuteScheduleAsync(long scheduleId, string appPath)
        {
            var schedule = _uow.Repository.GetById<ReportSchedule>(scheduleId);
            var report = await _reportService.LoadReportAsync(schedule.ReportId);
            // Sub-reports are checked on the root report, while generation and permission checks
            // below use the root Id when there is one.
            var actualReport = report.RootReportId != null
                ? await _reportService.LoadReportAsync(report.RootReportId.Value)
                : report;

            // If Kind does not parse, kind keeps the enum's default value, and the switch throws
            // unless that value is a handled case.
            Enum.TryParse<ReportScheduleKind>(schedule.Kind, out var kind);
            long exitCode = 0;
            string recipients = null;
            bool sent = false;

            switch (kind)
            {
                case ReportScheduleKind.Email:
                    var subscribers = _uow.Repository.GetAll<EmailSubscriber>()
                            .Where(s => s.ReportScheduleId == scheduleId)
                            .Select(s => s.UserName)
                        .ToList();
                    var eligibleAddresses = (await GetEligibleAddresses(report.RootReportId ?? report.Id, subscribers)).ToList();
                    // A sub-report query that mentions CURRENT_USER gets one run per recipient,
                    // with that user's name as the parameter, and each result goes only to that
                    // user. The exit codes add up, so two failed sends give -2. This branch leaves
                    // sent false.
                    if (actualReport.SubReports.Any(subreport => !string.IsNullOrWhiteSpace(subreport.SqlQuery) && subreport.SqlQuery.Contains("CURRENT_USER")))
                    {
                        foreach (var eligibleAddress in eligibleAddresses)
                        {
                            var preparedReport = await PrepareReportFile(schedule, report, new ReportParameterForGeneration[]
                            {
                        new ReportParameterForGeneration()
                        {
                            Name = "CURRENT_USER",
                            IsMultiValued = false,
                            Value = new object[]{eligibleAddress.Item1}
                        }}, eligibleAddress.Item1);
                            exitCode += SendReportViaEmail(preparedReport, new[] { eligibleAddress.Item2 });
                        }
                    }
                    else
                    {
                        // All other reports are generated once under the "admin" account and sent
                        // to every eligible address in one message.
                        var preparedReport = await PrepareReportFile(schedule, report, Enumerable.Empty<ReportParameterForGeneration>(), "admin");
                        // With SendIfEmpty off, an error-free result of zero rows sends nothing,
                        // returns 0 and writes no history.
                        if (!schedule.SendIfEmpty && preparedReport.Error == null && preparedReport.RowCount == 0)
                        {
                            exitCode = 0;
                        }
                        else
                        {
                            exitCode = SendReportViaEmail(preparedReport, eligibleAddresses.Select(x => x.Item2));
                            sent = true;
                        }
                    }
                    // The recipient list is stored as "userName <email>" pairs joined by ", ". It
                    // is set on every email run but kept only when sent is true.
                    recipients = string.Join(", ", eligibleAddresses.Select(x => $"{x.Item1} <{ x.Item2 }>"));
                    break;
                case ReportScheduleKind.CustomCommand:
                    // The file is always produced as "admin" with no extra parameters. Commands
                    // then receive its path.
                    var prepared = await PrepareReportFile(schedule, report, Enumerable.Empty<ReportParameterForGeneration>(), "admin");
                    exitCode = ExecuteCustomCommands(prepared, schedule.Id, appPath);
                    sent = true;
                    break;
                default:
                    throw new InvalidOperationException("Unknown report scheduling kind.");
            }

            // History is written only when sent is true, which means a single shared email send or
            // a command run.
            if (sent == true)
            {
                var history = new ScheduleHistory
                {
                    ReportId = schedule.ReportId,
                    ScheduleType = schedule.Kind.ToString(),
                    Timestamp = DateTime.UtcNow,
                    Recipients = recipients
                };
                _uow.Repository.Add(history);
                _uow.Commit();
            }

            return exitCode;
        }

        public string GetTemporaryFile(long auditLogId)
        {
            return GetAuditLogEntry(auditLogId).FileName;
        }

        public void CleanupTemporaryFiles()
        {
            var tempFolderLocation = _appSettings.TempFolderLocation ?? Path.GetTempPath();
            // TempFolderCleanupIntervalDays is parsed as a double in the current culture and
            // defaults to 7 days.
            var interval = double.Parse(_appSettings.TempFolderCleanupIntervalDays ?? "7");
            // Only top-level files are checked. Every file in the folder is a candidate, whatever
            // created it.
            var files = Directory.GetFiles(tempFolderLocation);

            foreach (var file in files)
            {
                var lastWriteTimeUtc = System.IO.File.GetLastWriteTimeUtc(file);

                // With the default of 7, a file last written 8 days ago is deleted and one written
                // 6.5 days ago is kept.
                if ((DateTime.UtcNow - lastWriteTimeUtc).TotalDays > interval)
                {
                    File.Delete(file);
                }
            }
        }

        public long RepeatCustomCommands(long auditLogId, string appPath)
        {
            // This throws FileNotFoundException when the audit entry is missing or its file is
            // gone, so commands are rerun only against an existing file.
            var auditLogEntry = GetAuditLogEntry(auditLogId);
            if (!auditLogEntry.ReportScheduleId.HasValue)
            {
                throw new ArgumentException($"No schedule defined for audit log entry {auditLogId}");
            }

            // The stored file is reused as is. No report is regenerated, and media type and title
            // stay unset because commands only need the path.
            var prepared = new PreparedReport { TempFileName = auditLogEntry.FileName, Error = null };
            return ExecuteCustomCommands(prepared, auditLogEntry.ReportScheduleId.Value, appPath);
        }

        public void RepeatFailedCustomCommands(string appPath)
        {
            //{attempt}={min_passed_from_prev_attempt}
            var retryTimeout = (_configuration["RepeatCustomCommandAttempts"] ?? "1=1,2=5,3=10,4=60,5=120")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(setting => setting.Split(new[] { '=' }))
                .ToDictionary(s => long.Parse(s[0]), s => long.Parse(s[1]));
            // This is the largest attempt number configured, 5 with the default setting.
            var maxRetryAttemts = retryTimeout.Keys.Max();
            // Candidates are entries that recorded a non-zero exit code, still reference a file
            // and have a RetryCount within the configured maximum.
            var query = _uow.Repository.Get<AuditLog>(x =>
                x.ExitCode.HasValue &&
                x.ExitCode != SuccessExitCode &&
                x.FileName != null &&
                x.RetryCount <= maxRetryAttemts);
            foreach (AuditLog auditLog in query)
            {
                // A RetryCount with no key in the setting, such as 0 with the default, is skipped.
                if (retryTimeout.ContainsKey(auditLog.RetryCount))
                {
                    // For example, with RetryCount 2 and Ts at 10:00 UTC, the entry is eligible
                    // after 10:05 UTC.
                    if (auditLog.Ts.AddMinutes(retryTimeout[auditLog.RetryCount]) < DateTime.UtcNow)
                    {
                        RepeatCustomCommands(auditLog.Id, appPath);
                    }
                }
            }
        }

        public void DeleteRemovedSchedules(IEnumerable<string> schedulerTaskIds)
        {
            // Only rows already soft-deleted are removed. A listed task id whose schedule is still
            // active is left alone.
            var removed = _uow.Repository.Get<ReportSchedule>(x => x.IsDeleted && schedulerTaskIds.Contains(x.SchedulerTaskId));
            foreach (var removedItem in removed)
            {
                _uow.Repository.Delete(removedItem);
            }
            _uow.Commit();
        }

        private async Task<PreparedReport> PrepareReportFile(ReportSchedule schedule, Report report, IEnumerable<IReportParameterForGeneration> additionalParameters, string userName)
        {
            var result = new PreparedReport();
            result.Error = null;
            // For a child report this returns the root report, with parameter values taken from
            // the child's stored values.
            var (reportToRun, parameters) = await LoadReportAndParameters(report);
            // User columns come from the report's own CURRENT_USER parameter, looked up before the
            // extra parameters are merged in.
            var currentUser = parameters.FirstOrDefault(p => p.Name == "CURRENT_USER");
            var userColumns = currentUser != null ? _userColumnsService.GetUserColumns(report.Id, currentUser.Values) : null;
            parameters = parameters.Union(additionalParameters).ToArray();

            result.ReportId = report.Id;
            result.ReportTitle = _macroService.GetName(report.Title, report, parameters);
            result.ParentId = reportToRun.Id;
            result.ParentTitle = _macroService.GetName(reportToRun.Title, report, parameters);
            result.FileName = _macroService.GetFileName(report.FileName, report, parameters);
            result.Description = schedule.Description;
            // A mandatory parameter with no values stops generation. The result carries an error
            // message and no file, and senders turn that into an error email or exit code -1.
            if (parameters.Any(p => p.IsOptional == false && p.Values.Length == 0))
            {
                result.Error = "The requested report could not be generated because not all mandatory parameters were supplied.";
                return result;
            }

            // The format name is matched without regard to case. If parsing fails, the enum's
            // default value is used.
            System.Enum.TryParse<ReportFormat>(schedule.Format, true, out var attachmentFormat);
            // Inline HTML produces no temp file. RowCount is the sum over all sub-report outputs,
            // and a TempFileName left null makes SendReportViaEmail embed the HTML instead of
            // attaching a file.
            if (attachmentFormat == ReportFormat.InlineHtml)
            {
                var user = await _accessControlService.GetUser(userName);
                result.ReportOutput = await _generatorService.GenerateReport(reportToRun, parameters, user, userColumns);
                result.RowCount = result.ReportOutput.Sum(x => x.RowCount);
                return result;
            }

            Func<Report, IEnumerable<IReportParameterForGeneration>, Stream, IEnumerable<UserColumn>, Task<long>> func;
            switch (attachmentFormat)
            {
                case ReportFormat.Excel:
                    func = _exportService.ExportToExcel;
                    result.MediaType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    result.FileExtension = "xlsx";
                    break;
                case ReportFormat.CSV:
                    func = _exportService.ExportToCsv;
                    // CSV of a report with several sub-reports is sent as a zip. For example,
                    // three sub-reports give application/zip with extension "zip", and one gives
                    // text/csv.
                    result.MediaType = reportToRun.SubReports.Count > 1 ? "application/zip" : "text/csv";
                    result.FileExtension = reportToRun.SubReports.Count > 1 ? "zip" : "csv";
                    break;
                default:
                    {
                        throw new InvalidDataException("Unsupported attachment format.");
                    }
            }

            result.TempFileName = GetTempFileName(reportToRun.Id, schedule.Id, result.FileName, result.FileExtension);

            // OpenOrCreate does not truncate an existing file, so one left at this path is removed
            // first to keep old bytes from trailing the new content.
            if (File.Exists(result.TempFileName))
                File.Delete(result.TempFileName);

            using (var fileStream = new FileStream(result.TempFileName, FileMode.OpenOrCreate))
            {
                // The exporter writes into the stream and returns the number of rows written,
                // which drives the SendIfEmpty check.
                result.RowCount = await func(reportToRun, parameters, fileStream, userColumns);
                fileStream.Flush();
                fileStream.Close();
            }
            return result;
        }

        private int SendReportViaEmail(PreparedReport preparedReport, IEnumerable<MailAddress> addresses)
        {
            string bodyTemplate;
            string emailBody;
            // Both templates can be overridden in configuration. Their macros are resolved by the
            // macro service against the prepared report.
            string emailBodyError = _configuration["EmailBodyError"] ?? "The following error has occured during report generation: ${Report.Error}. Link to open the report: http://%hostname%:%port%/#${Report.ParentReportLink}-(${Report.ReportLink}) ";
            string emailBodySuccess = _configuration["EmailBodySuccess"] ?? "<a href='https://%hostname%:%port%/#${Report.ParentReportLink}-(${Report.ReportLink})'>https://%hostname%:%port%/#${Report.ParentReportLink}-(${Report.ReportLink})</a><br/><br/>";

            // On error an error message is still mailed, without an attachment, and -1 is
            // returned.
            if (preparedReport.Error != null)
            {
                bodyTemplate = emailBodyError;
                emailBody = _macroService.GetName(bodyTemplate, preparedReport, Enumerable.Empty<IReportParameterForGeneration>());
                EmailReport(addresses, preparedReport.ReportTitle, emailBody);
                return ErrorExitCode;
            }

            Attachment attachment = null;
            bodyTemplate = emailBodySuccess;
            emailBody = _macroService.GetName(bodyTemplate, preparedReport, Enumerable.Empty<IReportParameterForGeneration>());
            // The schedule's description is appended as a paragraph after the link.
            emailBody += $"<p>{preparedReport.Description}</p>";

            if (!string.IsNullOrEmpty(preparedReport.TempFileName))
            {
                // The mail is sent inside the using block because the attachment reads from this
                // stream, which must stay open until sending finishes.
                using (var fileStream = new FileStream(preparedReport.TempFileName, FileMode.Open))
                {
                    attachment = new Attachment(fileStream, $"{preparedReport.FileName}.{preparedReport.FileExtension}", preparedReport.MediaType);
                    EmailReport(addresses, preparedReport.ReportTitle, emailBody, attachment);
                    fileStream.Close();
                }
            }
            else
            {
                // Inline HTML output is rendered into the body. Otherwise the body holds only the
                // link and the description.
                if (preparedReport.ReportOutput != null)
                {
                    emailBody += GenerateEmailHtml(preparedReport.ReportOutput);
                }
                EmailReport(addresses, preparedReport.ReportTitle, emailBody, attachment);
            }
            // Success is reported even when EmailReport returns early for lack of addresses.
            return SuccessExitCode;
        }

        private string GenerateEmailHtml(IEnumerable<SubReportOutput> reportOutput)
        {
            var emailbody = new StringBuilder();
            emailbody.Append(@"<style>
                        table.report {border-collapse:collapse;margin-top:20px; margin-bottom:20px;} 
                        table.report td, table.report th {border: solid 1px #eee;padding:3px;} 
                        table.report th {background-color:#eee;}
                        </style>");
            // Sub-reports without rows are left out. Headings appear only when the output has more
            // than one sub-report, counting empty ones.
            foreach (var output in reportOutput)
            {
                if (output.RowCount > 0)
                {
                    if (reportOutput.Count() > 1)
                        emailbody.AppendFormat("<h3 class='report'>{0}</h3>", output.TabName);
                    emailbody.AppendLine(output.Html);
                }
            }
            // PreMailer moves the CSS from the style block into style attributes on the matching
            // elements.
            var pm = new PreMailer.Net.PreMailer(emailbody.ToString());
            return pm.MoveCssInline().Html;
        }

        /// <summary>
        /// Commands run one after another and exit codes are added up. For example, exits of 0 and
        /// 2 plus one timeout give 0 + 2 - 1 = 1. Any non-zero total shows up in
        /// RepeatFailedCustomCommands' query.
        /// </summary>
        protected virtual long ExecuteCustomCommands(PreparedReport preparedReport, long scheduleId, string appPath)
        {
            List<ScheduledCommand> commands = _uow.Repository.GetAll<ScheduledCommand>().Where(c => c.ReportScheduleId == scheduleId).ToList();
            // When App_Scripts exists under the application path, it becomes each process's
            // working directory. Otherwise an empty working directory is passed.
            string scriptsFolder = Path.Combine(appPath, "App_Scripts");

            // A failed preparation runs no commands at all and counts once as -1.
            if (preparedReport.Error != null)
            {
                _logger.Error(preparedReport.Error);
                return ErrorExitCode;
            }

            _logger.InfoFormat("Running {0} custom command(s) for schedule {1}", commands.Count, scheduleId);

            long exitCodeSum = 0;
            foreach (ScheduledCommand command in commands)
            {
                try
                {
                    // The file path goes last, in single quotes inside double quotes. For example,
                    // CommandArgs "-x" and file /tmp/a.csv give: -x "'/tmp/a.csv'".
                    string args = command.CommandArgs + " \"'" + preparedReport.TempFileName + "'\"";
                    var info = new ProcessStartInfo()
                    {
                        WorkingDirectory = Directory.Exists(scriptsFolder) ? scriptsFolder : string.Empty,
                        FileName = command.CommandLine,
                        Arguments = args,
                        UseShellExecute = false,
                    };

                    _logger.InfoFormat("Running command '{0}' with arguments: {1}", info.FileName, info.Arguments);

                    using (var process = _processWrapper)
                    {
                        process.Start(info);
                        _logger.DebugFormat("Started process with PID {0}", process.Id);
                        // Ten minutes, that is 600,000 milliseconds. A process still running then
                        // adds -1 and the loop moves to the next command.
                        const int Timeout = 10 * 60 * 1000;
                        if (process.WaitForExit(Timeout))
                        {
                            _logger.InfoFormat("Process with PID {0} exited with code {1}", process.Id, process.ExitCode);
                            exitCodeSum += process.ExitCode;
                        }
                        else
                        {
                            _logger.InfoFormat("Process with PID {0} has not exited during the timeout period", process.Id);
                            exitCodeSum += ErrorExitCode;
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Error("Error executing process:", e);
                    exitCodeSum += ErrorExitCode;
                }
            }

            return exitCodeSum;
        }

        private async Task<Tuple<Report, IEnumerable<IReportParameterForGeneration>>> LoadReportAndParameters(Report report)
        {
            IDictionary<long, ReportParamValue> paramValues = null;
            // A report with a root is a stored variant of it. Its saved values are read first,
            // then the root is loaded and run with those values.
            if (report.RootReportId != null)
            {
                paramValues = _paramService.LoadParamValues(report.Id);
                report = await _reportService.LoadReportAsync(report.RootReportId.Value);
            }

            ParameterCollection<ReportParameter> parameters = _mapper.Map<ParameterCollection<ReportParameter>>(report.ReportParams);
            paramValues = paramValues ?? new Dictionary<long, ReportParamValue>();

            //overwrite by param value using what comes from subscription
            foreach (var parameter in parameters)
            {
                if (paramValues.ContainsKey(parameter.Id))
                {
                    // Saved values go through macro expansion. Multi-valued parameters are split
                    // on commas and whitespace, so "a, b  c" becomes ["a","b","c"]. Root
                    // parameters without a saved value keep their mapped defaults.
                    var value = _macroService.GetValue(paramValues[parameter.Id].ParamValue);
                    parameter.Value = parameter.IsMultiValued
                        ? Regex.Split(value, @"[\s,]+").Where(s => !string.IsNullOrEmpty(s)).ToArray()
                        : new[] { value };
                }
            }

            var usedParameters = _mapper.Map<IEnumerable<ReportParameterForGeneration>>(parameters);
            return new Tuple<Report, IEnumerable<IReportParameterForGeneration>>(report, usedParameters);
        }

        /// <summary>
        /// Existing subscribers for the schedule's Id are deleted and the given ones are added with
        /// that Id. Nothing is committed here, so the caller's commit saves it.
        /// </summary>
        private void SetSubscribers(ReportSchedule schedule, IEnumerable<EmailSubscriber> subscribers)
        {
            subscribers = subscribers ?? Enumerable.Empty<EmailSubscriber>();

            foreach (var subscriber in _uow.Repository.Get<EmailSubscriber>(s => s.ReportScheduleId == schedule.Id))
            {
                _uow.Repository.Delete<EmailSubscriber>(subscriber.Id);
            }

            foreach (var subscriber in subscribers)
            {
                subscriber.ReportScheduleId = schedule.Id;
                _uow.Repository.Add(subscriber);
            }
        }

        private void SetScheduledCommands(ReportSchedule schedule, IEnumerable<ScheduledCommand> commands)
        {
            commands = commands ?? Enumerable.Empty<ScheduledCommand>();

            foreach (ScheduledCommand command in _uow.Repository.Get<ScheduledCommand>(s => s.ReportScheduleId == schedule.Id))
            {
                _uow.Repository.Delete<ScheduledCommand>(command.Id);
            }
            // Unlike SetSubscribers, this commits its deletions at once, before the new commands
            // are added.
            _uow.Commit();

            foreach (ScheduledCommand command in commands)
            {
                command.ReportScheduleId = schedule.Id;
                _uow.Repository.Add(command);
            }
        }

        private async Task<IEnumerable<Tuple<string, MailAddress>>> GetEligibleAddresses(long reportId, IEnumerable<string> userNames)
        {
            var result = new List<Tuple<string, MailAddress>>();
            foreach (var userName in userNames)
            {
                // Unknown user names are skipped silently.
                var membershipUser = await _userManager.FindByNameAsync(userName);
                if (membershipUser != null)
                {
                    // A user qualifies only with Run permission on the given report and a
                    // non-blank email. Every "smtp:" occurrence is stripped from the email, and a
                    // malformed address makes MailAddress throw.
                    var eligibleReportIdsForUser =
                        (await _accessControlService.GetAccessibleReportIds(userName, ReportPermission.Run)).ToList();
                    if (membershipUser != null && eligibleReportIdsForUser.Contains(reportId) &&
                        !string.IsNullOrWhiteSpace(membershipUser.Email))
                    {
                        result.Add(Tuple.Create(userName, new MailAddress(membershipUser.Email.Replace("smtp:", string.Empty))));
                    }
                }
            }
            return result;
        }

        private void EmailReport(IEnumerable<MailAddress> addresses, string subject, string body, params Attachment[] attachments)
        {
            // Without recipients nothing is sent, and callers still return their own exit code.
            if (addresses == null || !addresses.Any()) return;
            var subjectPrefix = _configuration["DefaultEmailSubjectPrefix"] ?? "[MelroVan]";
            var message = new MailMessage()
            {
                Subject = subjectPrefix + " " + subject,
                Body = body,
                IsBodyHtml = true,
            };

            // All recipients go in Bcc, so none of them sees the others' addresses.
            foreach (var address in addresses)
                message.Bcc.Add(address);

            foreach (var file in attachments)
            {
                // Null entries are skipped because SendReportViaEmail passes a null attachment
                // when there is no file.
                if (file != null)
                    message.Attachments.Add(file);
            }

            _mailService.Send(message);
        }

        /// <summary>
        /// The name joins report, schedule, a new GUID and the report file name. For example,
        /// report 12, schedule 5, "Sales" and "csv" give 12-5_&lt;guid&gt;_Sales.csv in the
        /// configured folder or the system temp path.
        /// </summary>
        public string GetTempFileName(long reportId, long scheduleId, string fileName, string fileExtension)
        {
            var path = (_appSettings.TempFolderLocation) ?? System.IO.Path.GetTempPath();
            var tempFileName = $"{reportId}-{scheduleId}_{Guid.NewGuid()}_{fileName}.{fileExtension}";
            return Path.Combine(path, tempFileName);
        }

        private AuditLog GetAuditLogEntry(long auditLogId)
        {
            var auditLogEntry = _uow.Repository.GetById<AuditLog>(auditLogId);
            // An entry whose file has been deleted, for example by CleanupTemporaryFiles, is
            // reported the same as a missing entry.
            if (auditLogEntry == null || !File.Exists(auditLogEntry.FileName))
            {
                throw new FileNotFoundException();
            }

            return auditLogEntry;
        }
    }
}
