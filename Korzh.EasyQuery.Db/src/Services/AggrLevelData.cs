/*
 * Supplies the keys and storage for per-level aggregate lookups. AggrKeyBuilder turns a row's
 * grouping values at a given level into an AggrGroupKey. That key compares by content, so
 * AggrLevelData can map each group to its aggregate values by column id.
 */
using System;
using System.Collections.Generic;
using EasyData;
using EasyData.Aggregation;

namespace Korzh.EasyQuery.Services
{
    public class AggrLevelData : Dictionary<AggrGroupKey, Dictionary<string, object>>{}

    public class AggrGroupKey : Dictionary<string, object>
    {
        /// <summary>
        /// Two keys are equal when they hold the same column ids with values equal under
        /// object.Equals, whatever order the entries were added in.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is AggrGroupKey key)
            {
                if (key.Count != Count) return false;
                foreach (var pair in this)
                {
                    if (!key.ContainsKey(pair.Key)) return false;
                    if (!Equals(key[pair.Key], pair.Value)) return false;
                }

                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // XOR of the per-pair hashes does not depend on order, which matches Equals: {a:1,
            // b:2} hashes the same whichever entry was added first. Null values contribute 0.
            var hash = Count;
            foreach (var pair in this)
            {
                hash ^= pair.Key.GetHashCode() ^ (pair.Value?.GetHashCode() ?? 0);
            }

            return hash;
        }
    }

    public class AggrKeyBuilder
    {
        private readonly AggregationSettings _aggrSettings;

        private readonly List<DataGroup> _groups;

        private readonly Dictionary<string, int> _colIdIndex;

        public AggrKeyBuilder(
            AggregationSettings aggrSettings,
            List<DataGroup> groups,
            Dictionary<string, int> colIdIndex
            )
        {
            _aggrSettings = aggrSettings;
            _groups = groups;
            _colIdIndex = colIdIndex;
        }

        public AggrGroupKey BuildKey(EasyDataRow row, int level)
        {
            var result = new AggrGroupKey();
            // Level 0 (grand totals) yields an empty key, so every row shares one entry. Level n
            // uses the columns of group n-1.
            if (level > 0)
            {
                foreach (var colId in _groups[level - 1].Columns)
                {
                    var item = row[_colIdIndex[colId]];
                    // let's normalize all string values to lower case for case insensitive groups until group DataColumn Type is defined
                    if (item is string && !_aggrSettings.CaseSensitiveGroups)
                        item = item.ToString().ToLowerInvariant();
                    result[colId] = item;
                }
            }

            return result;
        }
    }
}
