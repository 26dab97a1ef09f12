/*
 * Maps a FileDataProviderType to a new provider instance, creating a fresh one on each call.
 */
using System;

namespace MelroVan.BL.DataImport
{
    public class FileDataProviderFactory : IFileDataProviderFactory
    {
        public IFileDataProvider GetFileDataProvider(FileDataProviderType provider)
        {
            switch (provider)
            {
                case FileDataProviderType.Excel:
                    return new ExcelFileDataProvider();
                case FileDataProviderType.Csv:
                    return new CsvFileDataProvider();
            }

            // Any value other than Excel or Csv, such as an out-of-range integer cast to the enum,
            // reaches this throw.
            throw new ApplicationException($"Unsupported File Data Provider {provider}");
        }
    }
}
