/*
 * Holds export formatting: whether column names are written, plus the date and time format
 * strings.
 */
namespace Korzh.EasyQuery.Services
{
    public interface IDataExporterFormats {
        bool ShowColumnNames { get; set; }

        string DateFormat { get; set; }

        string TimeFormat { get; set; }
    }
}
