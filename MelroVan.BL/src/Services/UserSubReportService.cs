/*
 * Persists per-user chart and table settings for a sub-report through the unit of work. It also
 * writes chart data onto the SubReport entity itself. Reads filter by report and user, and the
 * single lookup also filters by sub-report id. Save methods find the first match, change or add
 * it, then Commit, while DeleteUserSubReport commits only when it finds a record.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelroVan.DAL;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Services
{
    public class UserSubReportService : IUserSubReportService
    {
        private readonly IUnitOfWork uow;

        public UserSubReportService(IUnitOfWork uow)
        {
            this.uow = uow;
        }

        public async Task<IEnumerable<UserSubReport>> GetUserSubReportsAsync(long reportId, string userName)
        {
            return await uow.Repository
                .GetAsync<UserSubReport>(c => c.ReportId == reportId && c.UserName == userName);
        }

        public IEnumerable<UserSubReport> GetUserSubReport(long reportId, long subReportid, string userName)
        {
            return uow.Repository
                .Get<UserSubReport>(c => c.ReportId == reportId && c.UserName == userName &&
                                         c.SubReportId == subReportid);
        }

        public void SaveUserSubReport(long reportId, long subReportId, string userName, string chartData,
            string tableData = null)
        {
            var report = uow.Repository.Get<UserSubReport>(x =>
                x.ReportId == reportId && x.SubReportId == subReportId && x.UserName == userName).FirstOrDefault();
            if (report != null)
            {
                // A null or empty argument leaves the stored value untouched, so a caller can
                // update one field without erasing the other. For example, passing only chartData
                // keeps the old TableData.
                if (!string.IsNullOrEmpty(chartData))
                {
                    report.ChartData = chartData;
                }

                if (!string.IsNullOrEmpty(tableData))
                {
                    report.TableData = tableData;
                }

                uow.Repository.Update(report);
            }
            else
            {
                // A new record stores the arguments as given, so a null tableData is saved as
                // null.
                uow.Repository.Add(new UserSubReport()
                {
                    ReportId = reportId,
                    SubReportId = subReportId,
                    ChartData = chartData,
                    TableData = tableData,
                    UserName = userName
                });
            }

            uow.Commit();
        }


        /// <summary>
        /// Writes onto the SubReport entity matched by its Id and report, not onto a per-user
        /// record.
        /// </summary>
        public void SaveSubReport(long reportId, long subReportId, string chartData)
        {
            var report = uow.Repository
                .Get<SubReport>(x => x.Id == subReportId && x.ReportId == reportId).FirstOrDefault();
            // Unlike the other save methods, this sets the property without calling Update. Commit
            // runs even when no sub-report matched.
            if (report != null)
            {
                report.ChartData = chartData;
            }

            uow.Commit();
        }

        public void DeleteUserSubReport(long reportId, long subReportId, string userName)
        {
            var report = uow.Repository
                .Get<UserSubReport>(x =>
                    x.ReportId == reportId && x.SubReportId == subReportId && x.UserName == userName).FirstOrDefault();
            if (report != null)
            {
                uow.Repository.Delete<UserSubReport>(report.Id);
                uow.Commit();
            }
        }
    }
}
