/*
 * Stores report schedules and turns trigger settings into a settings string. It keeps
 * task-scheduler tasks in step with the schedules and runs schedules. It also manages temporary
 * files and repeats of custom commands tied to audit log entries.
 */
using MelroVan.DAL.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelroVan.BL.Services
{
    public interface ISchedulerService
    {
        IEnumerable<ReportSchedule> GetReportSchedules(long reportId);
        void SaveReportSchedules(long reportId, IEnumerable<ReportSchedule> schedules);
        string CreateTaskSettings(string triggerType, string time, IEnumerable<string> days, IEnumerable<string> daysOfMonth, bool isEnabled, long? repeatMinutes);
        /// <summary>
        /// Both lists default to null, so callers may pass either, both or neither.
        /// </summary>
        void RepopulateTaskSchedulerTasks(IEnumerable<ReportSchedule> currentSchedules = null, IEnumerable<string> removeScheduleTaskIds = null);
        Task<long> ExecuteScheduleAsync(long scheduleId, string appPath);
        string GetTemporaryFile(long auditLogId);
        void CleanupTemporaryFiles();
        long RepeatCustomCommands(long auditLogId, string appPath);
        void RepeatFailedCustomCommands(string appPath);
        void DeleteRemovedSchedules(IEnumerable<string> schedulerTaskIds);
    }
}
