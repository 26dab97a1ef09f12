/*
 * Asynchronously renders SubReportData for one user into SubReportOutput, given column preferences
 * and three flags for allowing insert, edit and delete.
 */
using System.Collections.Generic;
using MelroVan.BL.Security;
using MelroVan.BL.Services;
using System.Threading.Tasks;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Reports
{
    public interface IReportDataPresenter
    {
        Task<IEnumerable<SubReportOutput>> RenderReportData(IEnumerable<SubReportData> reportData, IEnumerable<UserColumn> userColumnPeference, bool allowDataInsert, bool allowDataEdit, bool allowDelete, IUser user);
    }
}
