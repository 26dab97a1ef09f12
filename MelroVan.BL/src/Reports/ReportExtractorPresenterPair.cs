/*
 * Pairs an extractor type with a presenter type through generic arguments and exposes both as Type
 * objects at runtime.
 */
using System;

namespace MelroVan.BL.Reports
{
	public class ReportExtractorPresenterPair<TExtractor, TPresenter> : IReportExtractorPresenterPair
			where TExtractor : IReportDataExtractor
			where TPresenter : IReportDataPresenter
	{

		public Type Extractor => typeof(TExtractor);
		public Type Presenter => typeof(TPresenter);
	}
}
