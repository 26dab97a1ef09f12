namespace Korzh.EasyQuery
{
    /// <summary>
    /// Specifies the SQL syntax that is used for generated queries
    /// </summary>
    public enum SqlSyntax
    {
        /// <summary>use standard SQL syntax that can be interpreted by most database engines</summary>
        SQL1,
        /// <summary>
        /// SQL2 has no note of its own.
        /// </summary>
        SQL2,
        /// <summary>uses some peculiarities of Oracle</summary>
        Oracle,
        /// <summary>Uses Entity Framework 4.0 syntax (EntitySQL)</summary>
        EntitySQL,
        /// <summary>ANSI SQL-92 with JOIN clauses (the database layer's default).</summary>
        Ansi,
        Ansi92 = Ansi,
        /// <summary>Names quoted as the dialect quotes them (Oracle).</summary>
        Backquote,
        /// <summary>JSON paths instead of table names.</summary>
        Json,
        /// <summary>OData filters.</summary>
        OData,
        Entity = EntitySQL,
        EntitySql = EntitySQL,
    }

    /// <summary>
    /// Whether column aliases are written.
    /// </summary>
    public enum ColumnAliasesUsage
    {
        Never = 0,
        IfNecessary = 1,
        Always = 2
    }

}
