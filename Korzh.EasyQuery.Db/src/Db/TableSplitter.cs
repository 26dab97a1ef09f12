/*
 * Gives separate aliases to one target table when several links join the same table pair. Links
 * are grouped by (Table1, Table2) and only groups with more than one link are processed. The first
 * link that reaches a not-yet-processed table keeps it and renames its alias from the first
 * condition's Expr1 minus a trailing "ID". A later link reuses a table created for a link in the
 * same group with the same source table and matching first condition. Failing that, it gets a new
 * alias from CreateTableAlias. Processed pairs accumulate across groups, so a table handled in an
 * earlier group counts as already used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using static System.String;

namespace Korzh.EasyQuery.Db
{

    internal class TableSplitter
    {
        private readonly DbModel _model;

        public TableSplitter(DbModel model)
        {
            _model = model;
        }

        public void SplitTablesIntoAliases()
        {    
            // ToList fixes the groups before the loop reassigns link.Table2.
            var tableLinks = _model.Links
                .GroupBy( l => new { l.Table1, l.Table2})
                .Where(g => g.Count() > 1).ToList();
            
            var processedAliases = new List<TableLinkPair>();
            foreach (var group in tableLinks)
            {
                var groupLinks = group.ToList();
                var firstLink = groupLinks[0];

                foreach (var link in groupLinks)
                {
                    if (processedAliases.Any(pt => pt.Table == link.Table2))
                    {
                        var similarLink = FindSimilar(processedAliases.Where(pt => groupLinks.Contains(pt.Link)).ToList(), link);
                        if (similarLink != null)
                        {
                            link.Table2 = similarLink;
                        }
                        else
                        {
                            // The predicate is true for any link whose table pair differs from the
                            // first link's.
                            Func<TableLink, bool> check = (tl) => tl.Table1 != firstLink.Table1 || tl.Table2 != firstLink.Table2;
                            link.Table2 = _model.CreateTableAlias(
                                firstLink.Table2 as DbTable,
                                DbModelExtractorUtils.RemoveID(link.Conditions[0].Expr1), false, null, check);
                        }
                    }
                    else
                    {
                        link.Table2.Alias = _model.Tables.GetUniqueAlias(DbModelExtractorUtils.RemoveID(firstLink.Conditions[0].Expr1));
                    }

                    // Records the table the link points to after any reassignment.
                    processedAliases.Add(new TableLinkPair(link.Table2, link));
                }
            }
        }


        /// <summary>
        /// Compares only first conditions, by Expr1 and Expr2; a link without conditions never
        /// matches.
        /// </summary>
        private Table FindSimilar(List<TableLinkPair> processedAliases, TableLink link)
        {
            var condition = link.Conditions.FirstOrDefault();
            if (condition != null)
            {
                var suitablePairs = processedAliases.Where(alp => alp.Link.Table1 == link.Table1);
                foreach (var pair in suitablePairs)
                {
                    var pairCondition = pair.Link.Conditions.FirstOrDefault();
                    if (pairCondition != null && condition.Expr1 == pairCondition.Expr1 && condition.Expr2 == pairCondition.Expr2)
                    {
                        return pair.Table;
                    }
                }
            } 
            return null;
        }
    }
}
