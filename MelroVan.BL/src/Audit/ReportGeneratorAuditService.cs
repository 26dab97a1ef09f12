/*
 * Writes one AuditLog row per report generation, holding its start time, duration, user, report
 * identity, visible parameters and outcome. The caller supplies the timing and any exception. The
 * service works out who ran the report and commits the row immediately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using MelroVan.BL.Reports;
using MelroVan.BL.Security;
using MelroVan.DAL;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Audit
{
    public interface IReportGeneratorAuditService
    {
        void Audit(Report reportId, IUser user, IEnumerable<IReportParameterForGeneration> reportParameters, DateTime startTime, TimeSpan elapsed, Exception exception = null);
    }

    public class ReportGeneratorAuditService : IReportGeneratorAuditService
    {
        private readonly IUnitOfWork _uow;
        private readonly IHttpContextAccessor httpContextAccessor;

        public ReportGeneratorAuditService(IUnitOfWork uow, IHttpContextAccessor httpContextAccessor)
        {
            _uow = uow;
            this.httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// The user name is resolved in this order: the given user's Name, else the HTTP context
        /// identity name, else the Values of the CURRENT_USER report parameter, else an empty
        /// string. reportParameters must not be null, since it is also enumerated unconditionally
        /// when building EventData.
        /// </summary>
        public void Audit(Report report, IUser currentUser, IEnumerable<IReportParameterForGeneration> reportParameters, DateTime startTime, TimeSpan elapsed, Exception exception)
        {
            var user = "";

            if (currentUser == null && httpContextAccessor.HttpContext?.User != null)
            {
                user = httpContextAccessor.HttpContext.User.Identity.Name;
            }
            else if (currentUser == null)
            {
                var userParameter = reportParameters.FirstOrDefault(x => x.Name == Constants.CurrentUserParameterName);
                if (userParameter != null)
                {
                    user = userParameter.Values;
                }
            }
            else
            {
                user = currentUser.Name;
            }

            // Duration is truncated to whole milliseconds, so 1234.9 ms is stored as 1234.
            // Parameters whose names start with two underscores are left out of EventData, and a
            // null report gives a null Report entry and a null ReportId. Status depends only on
            // whether an exception was passed. The exception text comes from ExceptionFormatter,
            // which appends inner exceptions recursively.
            var auditLog = new AuditLog
            {
                Ts = startTime,
                EventType = "GenerateReport",
                Duration = (int)elapsed.TotalMilliseconds,
                User = user,
                ReportId = report?.Id,
                EventData = JsonConvert.SerializeObject(new
                {
                    Report = report == null ? null : new
                    {
                        report.Title,
                        report.Id,
                        report.RootReportId
                    },
                    Parameters = reportParameters.Where(x=>!x.Name.StartsWith("__")).Select(p => new
                    {
                        p.Name,
                        p.IsMultiValued,
                        p.Value
                    })
                }, Formatting.Indented),
                Status = exception == null ? AuditLogStatus.Success.ToString() : AuditLogStatus.Error.ToString(),
                Exception = ExceptionFormatter.ToReadableString(exception)
            };

            // The row is committed as soon as it is added, so each generation becomes its own
            // saved audit record.
            _uow.Repository.Add(auditLog);
            _uow.Commit();
        }

        private int? GetScheduleId(string fileName)
        {
            if(string.IsNullOrWhiteSpace(fileName)) return null;
            fileName = Path.GetFileName(fileName);

            var parts = fileName.Substring(0, fileName.IndexOf('_')).Split('-');
            if (parts.Length > 1 && int.TryParse(parts[1], out var id))
            {
                return id;
            }

            return null;
        }
    }
}
