namespace MelroVan.BL.Reports
{
    // Marker interfaces that name each extractor, presenter and updater, so that a generator's
    // ReportExtractorPresenterPair resolves its parts from the container by type.

    public interface INullExtractor : IReportDataExtractor
    {
    }

    public interface IFrameExtractor : IReportDataExtractor
    {
    }

    public interface INullPresenter : IReportDataPresenter
    {
    }

    public interface IFramePresenter : IReportDataPresenter
    {
    }

    public interface IApiPresenter : IReportDataPresenter
    {
    }

    public interface IDataTableHtmlPresenter : IReportDataPresenter
    {
    }

    public interface ISqlDataUpdater : IDataUpdater
    {
    }
}
