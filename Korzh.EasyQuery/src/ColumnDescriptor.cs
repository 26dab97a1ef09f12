/*
 * Describes how to create one column: by an attribute ID with an optional aggregate function ID,
 * by an expression, or by raw SQL. It also gives the caption, sort direction and visibility; the
 * struct implements this with settable properties.
 */
namespace Korzh.EasyQuery
{
    /// <summary>
    /// Describes a column to create: by attribute (and aggregate function), by expression or by SQL.
    /// </summary>
    public interface IColumnDescriptor
    {
        string AttrId { get; }

        string Caption { get; }

        string FuncId { get; }

        string Sql { get; }

        EqExpression Expr { get; }

        SortDirection Sorting { get; }

        bool IsHidden { get; }
    }

    public struct ColumnDescriptor : IColumnDescriptor
    {
        /// <summary>
        /// Builds an expression-based descriptor: attribute, function and SQL are null, sorting is
        /// None, and the column is visible.
        /// </summary>
        public ColumnDescriptor(EqExpression expr, string caption)
        {
            AttrId = null;
            FuncId = null;
            Sql = null;
            Expr = expr;
            Caption = caption;
            Sorting = SortDirection.None;
            IsHidden = false;
        }

        public string AttrId { get; set; }
        public string Caption { get; set; }
        public string FuncId { get; set; }
        public string Sql { get; set; }
        public EqExpression Expr { get; set; }
        public SortDirection Sorting { get; set; }
        public bool IsHidden { get; set; }
    }
}
