/*
 * Gives the FluentValidation validator for ReportParameter its own interface type.
 */
using MelroVan.BL.Reports;

namespace MelroVan.Validators
{
	public interface IReportParameterValidator : FluentValidation.IValidator<ReportParameter>
	{
	}
}
