/*
 * Defines the numeric codes for report generators, audit results, output formats, schedule kinds
 * and permissions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MelroVan.DAL.Models
{
    public enum ReportGeneratorId : long
    {
        SqlReportGenerator = 1,
        IFrameReportGenerator = 2,
        SqlApiGenerator = 3
    };
    
    public enum AuditLogStatus
    {
        Success = 0,
        Error = 1
    }
    
    public enum ReportFormat
    {
        Excel = 0,
        /// <summary>
        /// Values are explicit, so CSV stays 2 and InlineHtml 1 whatever the declaration order.
        /// </summary>
        CSV = 2,
        InlineHtml = 1
    }
    
    public enum CustomCommandFileFormat
    {
        Excel = 0,
        CSV = 2
    }

    public enum ReportScheduleKind
    {
        Email = 0,
        CustomCommand = 1
    }
    
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ReportPermission
    {
        Run = 0,
        Design = 1,
        Grant = 2,
        DataEdit = 3,
        DataInsert = 4,
        DataRemove = 5,
        DataImport = 6,
        /// <summary>
        /// View takes the next implicit value, 7, and the converter writes permissions to JSON as
        /// names.
        /// </summary>
        View
    }

}
