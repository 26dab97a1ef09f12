/*
 * A contract for exporting a data reader's contents to a stream, either synchronously or
 * asynchronously and with optional formats, and for reporting the content type of the output.
 */
using System.Data;
using System.IO;
using System.Threading.Tasks;

namespace Korzh.EasyQuery.Services
{
    public interface IDataExporter
    {
        void Export(IDataReader dataRead, Stream stream);
        void Export(IDataReader dataReader, Stream stream, IDataExporterFormats formats);
        Task ExportAsync(IDataReader dataReader, Stream stream);
        Task ExportAsync(IDataReader dataReader, Stream stream, IDataExporterFormats formats);

        string GetContentType();
    }
}
