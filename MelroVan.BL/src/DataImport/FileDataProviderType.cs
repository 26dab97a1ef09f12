/*
 * Selects which file format parser the provider factory returns.
 */
namespace MelroVan.BL.DataImport
{
    public enum FileDataProviderType
    {
        Excel,
        Csv
    }
}
