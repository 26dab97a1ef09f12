/*
 * Names a group of tables. Equality and hash code depend only on Name and use ordinal,
 * case-sensitive string comparison, so instances with the same name count as one in sets and
 * dictionaries.
 */
using System;
using System.Collections.Generic;

namespace Korzh.EasyQuery.Db
{
    public class TableCategory: IEquatable<TableCategory>
    {

        public string Name { get; private set; }

        public TableCategory(string name)
        {
            Name = name;
        }

        #region Comparer implementation

        public bool Equals(TableCategory other)
        {
            return Name.Equals(other.Name);
        }

        /// <summary>
        /// Any object that is not a TableCategory, including null, compares unequal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            var categ = obj as TableCategory;
            if (categ == null)
                return false;
            else
                return Name.Equals(categ.Name);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }

        #endregion


    }
}
