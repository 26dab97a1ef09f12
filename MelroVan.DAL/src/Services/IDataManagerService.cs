/*
 * Declares one operation: exporting a given data source as a stream.
 */
using System.IO;

namespace MelroVan.DAL.Services
{
    public interface IDataManagerService
    {
        Stream ExportData(string dataSource);
    }
}
