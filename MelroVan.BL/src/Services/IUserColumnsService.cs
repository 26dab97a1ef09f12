/*
 * Keeps per-user column preferences for a report: reading them, hiding one column of a sub-report,
 * resetting a sub-report, and copying preferences from one report to another.
 */
using System.Collections.Generic;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Services
{
    public interface IUserColumnsService
    {
        IEnumerable<UserColumn> GetUserColumns(long reportId, string userName);
        void HideColumn(long reportId, long subReportId, string columnName, string userName);
        void ResetColumns(long reportId, long subReportId, string userName);
        void CopyUserColumnPreference(string userName, long sourceReportId, long destReportId);
    }
}
