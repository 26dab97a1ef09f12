/*
 * Bundles a data-layer report with id/name pairs for its connections and a numeric version.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using MelroVan.DAL.Models;

namespace MelroVan.BL
{
    public class ReportDefinition
    {
        public Report Report { get; set; }
        public IEnumerable<IdNamePair> Connections { get; set; }
        public double Version { get; set; }
    }
}
