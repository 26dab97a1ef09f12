using Newtonsoft.Json;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// Describes a relation type between two tables in EasyQuery infrastructure.
    /// </summary>
    public enum TableLinkType
    {
        /// <summary>
        /// An inner join.
        /// </summary>
        Inner = 0,
        /// <summary>
        /// A left outer join 
        /// </summary>
        Left = 1,
        /// <summary>
        /// A right outer join
        /// </summary>
        Right = 2,
        /// <summary>
        /// A full outer join
        /// </summary>
        Full = 3,
        /// <summary>
        /// Cross join 
        /// </summary>
        Cross = 4,
        /// <summary>
        /// Cross apply clause
        /// </summary>
        CrossApply = 5,
        /// <summary>
        /// A junction (the way to join two tables that have no direct relations between each other)
        /// </summary>
        Junction = 11
    }

    /// <summary>
    /// Represents all types of conditions that can be used in table links (joins).
    /// </summary>
    public enum LinkCondType
    {
        /// <summary>
        /// table field = table field
        /// </summary>
        FieldField = 0,

        /// <summary>
        /// table field = expression
        /// </summary>
        FieldExpr = 1,

        /// <summary>
        /// expression = table field
        /// </summary>
        ExprField = 2,

        /// <summary>
        /// expression = expression
        /// </summary>
        ExprExpr = 3,

        /// <summary>
        /// custom user-defined join expression
        /// </summary>
        CustomExpr = 4
    }


}
