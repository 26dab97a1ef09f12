/*
 * Carries one parameter for report generation: id, name, DbType, an object array Value, a
 * read-only Values string, and multi-valued and optional flags.
 */
using System.Data;

namespace MelroVan.BL.Reports
{
    public interface IReportParameterForGeneration
    {
        long Id { get; set; }
        string Name { get; set; }
        DbType DbType { get; set; }
        object[] Value { get; set; }
        string Values { get; }
        bool IsMultiValued { get; set; }
        bool IsOptional { get; set; }
    }
}
