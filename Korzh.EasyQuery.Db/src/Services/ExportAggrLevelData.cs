/*
 * Holds one grouping level's running row count and its aggregate values, keyed by column id.
 */
using System.Collections.Generic;

namespace Korzh.EasyQuery.Services
{
    public class ExportAggrLevelData
    {
        public int Count { get; set; }
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
    }
}
