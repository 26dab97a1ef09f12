/*
 * Report queries built straight on the repository's exposed DbContext, eager-loading what a report
 * needs.
 */
using Microsoft.EntityFrameworkCore;
using MelroVan.DAL.Models;
using System.Collections.Generic;
using System.Linq;

namespace MelroVan.DAL
{
    public static class RepositoryExtensions
    {
        /// <summary>
        /// Loads a report with generator, parameters, tree node and parent, ACEs, and sub-reports
        /// with connection strings and output columns; null if no report has the id.
        /// </summary>
        public static Report GetReport(this IGenericRepository repository, long id) => repository.DbContext.Report
            .Include(report => report.Generator)
            .Include(report => report.ReportParams)
            .Include(report => report.ReportTreeNode).ThenInclude(node => node.ParentNode)
            .Include(report => report.ReportAces)
            .Include(report => report.SubReports).ThenInclude(subreport => subreport.ConnectionString)
            .Include(report => report.SubReports).ThenInclude(subreport => subreport.OutputColumns)
            .SingleOrDefault(r => r.Id == id);

        /// <summary>
        /// Returns an unexecuted query that hits the database on each enumeration, so the context
        /// must still be alive then.
        /// </summary>
        public static IEnumerable<ReportTreeNode> GetReportTreeNode(this IGenericRepository repository, System.Linq.Expressions.Expression<System.Func<ReportTreeNode, bool>> predicate) => repository.DbContext.ReportTreeNode
                .Include(x => x.Report).ThenInclude(x => x.Generator)
                .Include(x => x.Report).ThenInclude(x => x.ReportSchedules)
                .Include(x => x.Report).ThenInclude(x => x.SubReports)
                .Where(predicate);
    }
}
