/*
 * Supplies report extraction that ignores its parameters and report and yields no sub-report data.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelroVan.BL.Security;
using MelroVan.BL.Services;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Reports
{
	public class NullExtractor : INullExtractor
	{
		public Task<IEnumerable<SubReportData>> ExtractData(IEnumerable<IReportParameterForGeneration> parameters, Report report)
		{
			// Returns an already-completed task, so awaiting callers continue without suspending.
			return Task.FromResult(Enumerable.Empty<SubReportData>());
		}
	}
}
