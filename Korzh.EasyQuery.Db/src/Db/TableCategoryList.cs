using System.Collections.Generic;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// A class representing a list of <see cref="TableCategory"/>
    /// </summary>
    public class TableCategoryList: List<TableCategory>
    {

        /// <summary>
        /// Initializes a new instance of <see cref="TableCategoryList"/> class.
        /// </summary>
        public TableCategoryList() : base() { }

        /// <summary>
        /// Initializes a new instance of <see cref="TableCategoryList"/> class.
        /// </summary>
        /// <param name="items"></param>
        public TableCategoryList(IEnumerable<TableCategory> items) : base(items) { }

        /// <summary>
        /// Finds <see cref = "TableCategory" /> by its name.
        /// </summary>
        /// <param name="name">Category name.</param>
        /// <returns>Returns {{link|TableCategory}} if found or null otherwise.</returns>
       public TableCategory FindByName(string name)
        {
            // Case-sensitive match; throws if any category in the list has a null Name.
            foreach(var categ in this)
            {
                if (categ.Name.Equals(name))
                    return categ;
            }
            return null;
        }

    }

}
