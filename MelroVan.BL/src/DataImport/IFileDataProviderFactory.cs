/*
 * Lets callers obtain a provider by format without constructing it directly.
 */
namespace MelroVan.BL.DataImport
{
    public interface IFileDataProviderFactory
    {
        IFileDataProvider GetFileDataProvider(FileDataProviderType provider);
    }
}
