/*
 * Describes an import target for one sub-report: its tab title, table name, primary-key field name
 * and a name-to-value map of import fields.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace MelroVan.BL
{
    [ExcludeFromCodeCoverage]
    public class SubReportImportInfo
    {
        public long SubReportId { get; set; }
        public string TabTitle { get; set; }
        public string ImportPkFieldName { get; set; }
        public string ImportTableName { get; set; }
        public IDictionary<string, object> ImportFields { get; set; }
    }
}
