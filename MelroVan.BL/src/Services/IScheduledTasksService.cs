/*
 * Declares how scheduled background tasks are kept in step with report schedules: rebuilding them
 * in bulk, creating, updating or deleting one, and setting a repeat for failed tasks.
 */
using System.Collections.Generic;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Services
{
  public interface IScheduledTasksService
  {
    void RepopulateTaskSchedulerTasks(IEnumerable<ReportSchedule> currentSchedules = null, IEnumerable<string> removeScheduleTaskIds = null);
    void UpdateFailedTaskRepeatSchedule(string repeatFailedTasksUrl);
    void CreateOrUpdateTask(ReportSchedule schedule);
    void DeleteTask(ReportSchedule schedule);
  }
}
