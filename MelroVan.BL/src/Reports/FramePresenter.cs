/*
 * Turns extracted iframe sub-report data into tab output. The iframe URL becomes the Html and the
 * title becomes the tab name, and every column is marked visible. The user, column and permission
 * arguments are not consulted.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelroVan.BL.Security;
using MelroVan.BL.Services;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Reports
{
	public class FramePresenter : IFramePresenter
	{
		public async Task<IEnumerable<SubReportOutput>> RenderReportData(IEnumerable<SubReportData> reportData,
																		 IEnumerable<UserColumn> userColumnPeference,
																		 bool allowDataInsert, bool allowDataEdit, bool allowDelete, IUser user)
		{
			// Task.Run only builds the deferred Select, so each SubReportOutput is created when
			// the caller enumerates the result.
			return await Task.Run(
				() => reportData.Select(
					x => new SubReportOutput { Html = x.IFrameUrl, TabName = x.Title, DisplayOrder = x.DisplayOrder, ChartScript = x.ChartScript, AllColumnsVisible = true }));
		}
	}
}
