/*
 * Holds a tree of tables for a query result: each node keeps its table, the link that joins it to
 * its parent, and its child nodes. AddChildTable creates and appends a child and returns it, so
 * further tables can be hung below that child. FindTableByAlias checks the node itself and then
 * each child subtree depth-first, returning the first match or null.
 */
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery.Db
{
    public class ResultTable
    {
        private Table table;
        private TableLink link;
        private ResultTableList childTables;

        public Table Table
        {
            get { return table; }
        }

        public TableLink Link
        {
            get
            {
                return link;
            }
            set
            {
                if (value != link)
                {
                    link = value;
                }
            }
        }
    
        public ResultTableList ChildTables
        {
            get { return childTables; }
        }

        public ResultTable(Table aTable, TableLink aLink)
        {
            table = aTable;
            link = aLink;
            childTables = new ResultTableList();
        }

        public ResultTable AddChildTable(Table aTable, TableLink aLink)
        {
            ResultTable child = new ResultTable(aTable, aLink);
            childTables.Add(child);
            return child;
            
        }

        /// <summary>
        /// Aliases are compared with ordinal string equality, so case must match; the root is
        /// checked before any child.
        /// </summary>
        public ResultTable FindTableByAlias(string alias)
        {
            if (this.Table.Alias == alias)
                return this;

            foreach (ResultTable rt in childTables)
            {
                ResultTable rtResult = rt.FindTableByAlias(alias);
                if (rtResult != null)
                    return rtResult;
            }
            return null;
        }
    }

    public class ResultTableList : Collection<ResultTable>
    {
        public ResultTableList() { }
    }
}
