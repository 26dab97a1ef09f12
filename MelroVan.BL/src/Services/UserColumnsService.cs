/*
 * Stores each user's column visibility choices per report and sub-report through the unit of work.
 * HideColumn updates or inserts one record, and ResetColumns deletes a sub-report's records.
 * CopyUserColumnPreference mirrors one report's records onto another. Each write path ends with
 * Commit, so its changes are saved before it returns.
 */
using System.Collections.Generic;
using System.Linq;
using MelroVan.DAL;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Services
{
    public class UserColumnsService : IUserColumnsService
    {
        private readonly IUnitOfWork _uow;

        public UserColumnsService(IUnitOfWork uow)
        {
            _uow = uow;
        }

        public IEnumerable<UserColumn> GetUserColumns(long reportId, string userName)
        {
            // Returns records for every sub-report of the report; callers filter by SubReportId if
            // they need one sub-report.
            return _uow.Repository.Get<UserColumn>(c => c.ReportId == reportId && c.UserName == userName);
        }

        public void HideColumn(long reportId, long subReportId, string columnName, string userName)
        {
            var userTable = _uow.Repository
                .Get<UserColumn>(x => x.ReportId == reportId && x.SubReportId == subReportId &&
                                      x.ColumnName == columnName && x.UserName == userName).FirstOrDefault();

            if (userTable != null)
            {
                userTable.IsVisible = false;
                _uow.Repository.Update(userTable);
            }
            else
            {
                _uow.Repository.Add(new UserColumn()
                {
                    ReportId = reportId,
                    SubReportId = subReportId,
                    ColumnName = columnName,
                    UserName = userName
                });
            }

            _uow.Commit();
        }

        public void ResetColumns(long reportId, long subReportId, string userName)
        {
            var userTable = _uow.Repository
                .Get<UserColumn>(x => x.ReportId == reportId && x.UserName == userName && x.SubReportId == subReportId)
                .ToList();

            // Commit runs only when something was deleted, so resetting with no saved records
            // writes nothing.
            if (userTable.Count > 0)
            {
                userTable.ForEach(x => { _uow.Repository.Delete(x); });
                _uow.Commit();
            }
        }

        public void CopyUserColumnPreference(string userName, long sourceReportId, long destReportId)
        {
            // Copying a report onto itself is skipped; otherwise SaveUserColumnPreferences would
            // rewrite the same rows.
            if (sourceReportId == destReportId)
                return;
            var userColumnsPref = GetUserColumns(sourceReportId, userName);
            SaveUserColumnPreferences(destReportId, userName, userColumnsPref);
        }

        private void SaveUserColumnPreferences(long reportId, string userName, IEnumerable<UserColumn> columns)
        {
            var savedColumns = GetUserColumns(reportId, userName).ToList();
            // Destination rows whose Id is absent from the incoming set are deleted. Ids are
            // compared across both sets regardless of ReportId.
            savedColumns.Where(c => columns.All(x => x.Id != c.Id)).ToList().ForEach(x => _uow.Repository.Delete(x));
            // columns is the query returned by GetUserColumns, so it is enumerated inside the
            // delete filter above and again here.
            foreach (var userColumn in columns)
            {
                // For example, with saved Ids {7,8} and incoming Ids {8,9}: row 7 is deleted
                // above, 8 is updated in place, and 9 becomes a new row under reportId.
                var currentColumn = savedColumns.FirstOrDefault(e => e.Id == userColumn.Id);
                if (currentColumn == null)
                {
                    // A new row under reportId: re-adding the tracked incoming row would insert its Id again.
                    _uow.Repository.Add(new UserColumn { SubReportId = userColumn.SubReportId, ColumnName = userColumn.ColumnName, IsVisible = userColumn.IsVisible, UserName = userName, ReportId = reportId });
                }
                else
                {
                    currentColumn.IsVisible = userColumn.IsVisible;
                    _uow.Repository.Update(currentColumn);
                }
            }

            // One Commit saves all the deletes, adds and updates together.
            _uow.Commit();
        }
    }
}
