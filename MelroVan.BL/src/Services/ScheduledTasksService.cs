/*
 * Mirrors report schedules into Hangfire recurring jobs, each keyed by its schedule's Id as a
 * string. Repopulation walks the given schedules, or every stored schedule when none are given. It
 * adds or updates jobs for live schedules and removes jobs for deleted ones. Each job runs
 * ExecuteSchedule, which gets the scheduler service from the global resolver and waits for it to
 * finish.
 */
using System.Collections.Generic;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Configuration;
using Hangfire;
using Microsoft.Extensions.PlatformAbstractions;

namespace MelroVan.BL.Services
{
  public class ScheduledTasksService : IScheduledTasksService
  {
    readonly IUnitOfWork _uow;
    public ScheduledTasksService(IUnitOfWork uow)
    {
      _uow = uow;
    }

    public void RepopulateTaskSchedulerTasks(IEnumerable<ReportSchedule> currentSchedules = null, IEnumerable<string> removeScheduleTaskIds = null)
    {
      foreach (var schedule in currentSchedules ?? _uow.Repository.GetAll<ReportSchedule>())
      {
        if (!schedule.IsDeleted)
          CreateOrUpdateTask(schedule);
        else
          DeleteTask(schedule);
      }
    }

    public void UpdateFailedTaskRepeatSchedule(string repeatFailedTasksUrl)
    {
    }

    public void CreateOrUpdateTask(ReportSchedule schedule)
    {
      EmailScheduleSettings settings = EmailScheduleSettings.FromJson(schedule.Settings);

      // Hangfire stores only the Id argument, so each run reads the schedule's current data, and
      // reusing an Id replaces the existing job.
      RecurringJob.AddOrUpdate(schedule.Id.ToString(), () => ExecuteSchedule(schedule.Id), settings.ToCronString(schedule.RepeatInterval));
    }

    public void DeleteTask(ReportSchedule schedule)
    {
      RecurringJob.RemoveIfExists(schedule.Id.ToString());
    }

    public void ExecuteSchedule(long scheduleId)
    {
      ApplicationEnvironment appEnv = new ApplicationEnvironment();
      ISchedulerService schedulerService = (ISchedulerService)MelroVan.Configuration.DependencyResolver.Current.GetService(typeof(ISchedulerService));

      // Blocks until the run finishes, so the Hangfire job ends only when it does.
      schedulerService.ExecuteScheduleAsync(scheduleId, appEnv.ApplicationBasePath).GetAwaiter().GetResult();
    }
  }
}
