/*
 * Supplies report rendering that ignores the data, column preferences, permission flags and user,
 * and produces no sub-report output.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelroVan.DAL.Models;
using MelroVan.BL.Security;
using MelroVan.BL.Services;

namespace MelroVan.BL.Reports
{
	public class NullPresenter : INullPresenter
	{
		public Task<IEnumerable<SubReportOutput>> RenderReportData(IEnumerable<SubReportData> reportData,
																	IEnumerable<UserColumn> userColumnPeference,
																	bool allowDataInsert, bool allowDataEdit, bool allowDelete, IUser user)
		{
			// An already-completed task holding an empty sequence, so awaiting it never suspends.
			return Task.FromResult(Enumerable.Empty<SubReportOutput>());
		}
	}
}
