/*
 * Reads, saves and deletes a user's layout data for a report; GetUserReports and GetUserReport
 * take the same arguments and return the same type.
 */
using System.Collections.Generic;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Services
{
    public interface IUserReportService
    {
        IEnumerable<UserReport> GetUserReports(long reportId, string userName);
        IEnumerable<UserReport> GetUserReport(long reportId, string userName);
        void SaveUserReport(long reportId, string userName, string layoutData);
        void DeleteUserReport(int reportId, string userName);
    }
}
