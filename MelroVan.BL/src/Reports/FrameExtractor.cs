/*
 * Maps each sub-report of the given report to a SubReportData that carries only its iframe URL,
 * title, display order and ids; the LINQ projection is lazy and runs when the result is
 * enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Reports
{
	public class FrameExtractor : IFrameExtractor
	{
		public async Task<IEnumerable<SubReportData>> ExtractData(IEnumerable<IReportParameterForGeneration> parameters, Report report)
		{
			return await Task.Run(
				() => report.SubReports.Select(
					x => new SubReportData { IFrameUrl = x.IframeUrl, Title = x.Title, DisplayOrder = x.DisplayOrder, Id = x.Id, ReportId = report.Id }));
		}
	}
}
