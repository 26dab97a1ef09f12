/*
 * Pairs a table with the link that led to it, for TableSplitter's alias bookkeeping.
 */
namespace Korzh.EasyQuery.Db
{
    internal class TableLinkPair
    {
        public TableLinkPair(Table table, TableLink link)
        {
            Table = table;
            Link = link;
        }

        public Table Table { get; set; }
        public TableLink Link { get; set; }
    }
}
