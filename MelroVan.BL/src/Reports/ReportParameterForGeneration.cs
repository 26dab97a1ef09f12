/*
 * Carries a parameter in the typed form used to build database parameters: a name, a DbType, a
 * multi-value flag and object values.
 */
using System.Data;
using System.Diagnostics;
using System.Linq;


namespace MelroVan.BL.Reports
{
	[DebuggerDisplay("{Name} = {Values}")]
	public class ReportParameterForGeneration : IReportParameterForGeneration
	{
		public ReportParameterForGeneration()
		{
			// Starting with an empty array lets Values join to an empty string instead of
			// throwing.
			Value = new object[0];
		}

		public long Id{ get; set; }
		public string Name { get; set; }
		public DbType DbType { get; set; }
		public bool IsMultiValued { get; set; }
		public bool IsOptional { get; set; }
		public object[] Value { get; set; }

		/// <summary>
		/// Null entries become empty strings, so {1, null, 3} becomes "1,,3".
		/// </summary>
		public string Values => string.Join(",", Value.Select(value => (value ?? string.Empty).ToString()));
	}
}
