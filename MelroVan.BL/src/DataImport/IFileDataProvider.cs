/*
 * Contract for turning a file stream into rows of column name to value. The CSV provider ignores
 * the sheet name.
 */
using System.Collections.Generic;
using System.IO;
using MelroVan.Interfaces;

namespace MelroVan.BL.DataImport
{
    public interface IFileDataProvider
    {
        IEnumerable<IOrderedDictionary<string, object>> GetRowData(Stream fileContents, string dataSheetName = null);
    }
}
