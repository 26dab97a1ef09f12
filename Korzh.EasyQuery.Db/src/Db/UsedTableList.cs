namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// Represents the list of tables used in the list
    /// </summary>
    public class UsedTableList : TableList
    {
        /// <summary>
        /// Duplicate aliases are silently ignored. Appends are placed after all tables with
        /// priority greater or equal, so order is by descending priority and stable among ties.
        /// </summary>
        protected override void InsertItem(int index, Table item)
        {
            if (FindByAlias(item.Alias) != null)
            {
                //NOTE: we do nothing here for optimization.
                //      But remember to check if item exists in the list before using this!
                return;
            }

            //we'll always put tables with higher Priority ahead of the others
            if (index >= Count)
            {
                // Only appends at the end are repositioned; an explicit insert index is kept as
                // given.
                index = 0;
                foreach (var nextTbl in this)
                {
                    if (nextTbl.Priority < item.Priority)
                        break;
                    index++;
                }
            }

            base.InsertItem(index, item);
        }
    }
}
