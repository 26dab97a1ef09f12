using System;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// A chain of tables used when composing a SQL request.
    /// </summary>
    public class Path: TableList
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Path"/> class.
        /// </summary>
        public Path() {}

        /// <summary>
        /// Initializes a new instance of the <see cref="Path"/> class.
        /// </summary>
        /// <param name="path">The path.</param>
        public Path(Path path) {
            // The source's tables are shared, not cloned. A path with repeated aliases throws
            // here.
            AddRange(path);
            Weight = path.Weight;
        }

        

        /// <summary>
        /// Gets the path start table.
        /// </summary>
        public Table StartPoint
        {
            get
            {
                if (Count > 0)
                    return this[0];
                else
                    return null;
            }
        }
        
        /// <summary>
        /// Gets the path end table.
        /// </summary>
        public Table EndPoint
        {
            get
            {
                if (Count > 0)
                    return this[Count - 1];
                else
                    return null;
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            if (Count == 0)
            {
                return "";
            }

            // Tables are joined by name, e.g. "Orders - Customers".
            var s = this[0].GetTableName();
            for (int i = 1; i < Count; i++)
            {
                s = s + " - " + this[i].GetTableName();
            }

            return s;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public string Printed
        {
            get { return ToString(); }
        }

        /// <summary>
        /// Gets the weight of the path.
        /// </summary>
        /// <value>
        /// The weight.
        /// </value>
        public int Weight { get; internal set; }
    }
}
