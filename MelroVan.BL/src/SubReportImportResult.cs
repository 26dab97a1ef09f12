/*
 * Tallies an import's outcome: inserted, updated and skipped row counts plus errors, each an
 * integer paired with a message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace MelroVan.BL
{
    [ExcludeFromCodeCoverage]
    public class SubReportImportResult
    {
        public SubReportImportResult()
        {
            // Starts as an empty list rather than null, so errors can be added straight away.
            Errors = new List<Tuple<int, string>>();
        }

        public long RowsInserted { get; set; }
        public long RowsUpdated { get; set; }
        public long RowsSkipped { get; set; }
        public IList<Tuple<int, string>> Errors { get; set; }
    }
}
