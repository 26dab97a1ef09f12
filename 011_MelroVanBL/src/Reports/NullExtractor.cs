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
			// Returns a null task rather than a completed one, so a caller that awaits this result
			// directly will throw.
			return null;
		}
	}
}
