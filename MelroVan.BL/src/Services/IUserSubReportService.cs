/*
 * Keeps chart and table data for sub-reports per user, while SaveSubReport takes no user name.
 * Only reading is asynchronous, and tableData defaults to null when saving.
 */
using System.Collections.Generic;
using MelroVan.DAL.Models;
using System.Threading.Tasks;

namespace MelroVan.BL.Services
{
    public interface IUserSubReportService
    {
        Task<IEnumerable<UserSubReport>> GetUserSubReportsAsync(long reportId, string userName);
        void SaveUserSubReport(long reportId, long subReportId, string userName, string chartData, string tableData = null);
        void SaveSubReport(long reportId, long subReportId, string chartData);
        void DeleteUserSubReport(long reportId, long subReportId, string userName);
    }
}
