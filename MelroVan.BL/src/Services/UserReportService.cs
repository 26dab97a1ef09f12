/*
 * Keeps one saved layout string per user and report through the unit of work. SaveUserReport
 * updates the first matching record or adds a new one, and DeleteUserReport removes the first
 * match. Both read methods run the same report-and-user query.
 */
using System.Collections.Generic;
using System.Linq;
using MelroVan.DAL;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Services
{
    public class UserReportService : IUserReportService
    {
        private readonly IUnitOfWork uow;

        public UserReportService(IUnitOfWork uow)
        {
            this.uow = uow;
        }

        public IEnumerable<UserReport> GetUserReports(long reportId, string userName)
        {
            return uow.Repository.Get<UserReport>(c => c.ReportId == reportId && c.UserName == userName);
        }

        public IEnumerable<UserReport> GetUserReport(long reportId, string userName)
        {
            return uow.Repository.Get<UserReport>(c => c.ReportId == reportId && c.UserName == userName);
        }

        public void SaveUserReport(long reportId, string userName, string layoutData)
        {
            // Only the first match is changed; if several records exist for a user and report, the
            // rest keep their old layout.
            var report = uow.Repository.Get<UserReport>(x => x.ReportId == reportId && x.UserName == userName)
                .FirstOrDefault();
            if (report != null)
            {
                report.LayoutData = layoutData;
                uow.Repository.Update(report);
            }
            else
            {
                uow.Repository.Add(new UserReport()
                {
                    ReportId = reportId, LayoutData = layoutData, UserName = userName
                });
            }

            uow.Commit();
        }

        /// <summary>
        /// reportId is an int here and is widened when compared with the long ReportId.
        /// </summary>
        public void DeleteUserReport(int reportId, string userName)
        {
            var report = uow.Repository.Get<UserReport>(x => x.ReportId == reportId && x.UserName == userName)
                .FirstOrDefault();

            // Commit runs only when a record was found, so deleting a missing layout saves
            // nothing.
            if (report != null)
            {
                uow.Repository.Delete<UserReport>(report.Id);
                uow.Commit();
            }
        }
    }
}
