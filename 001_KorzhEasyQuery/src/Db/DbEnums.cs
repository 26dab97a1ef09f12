using System;


namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// Describes supported SQL-flavours.
    /// </summary>
    public enum FormatType
    {
        /// <summary>
        /// MS Access 2000/2003/XP with jet engine.
        /// </summary>
        MsAccess = 0,
        /// <summary>
        /// MS SQL Server databases of any version.
        /// </summary>
        MsSqlServer = 1,
        /// <summary>
        /// An alias of <see cref="MsSqlServer"/>
        /// </summary>
        SqlServer = 1,
        /// <summary>
        /// Oracle databases of any version.
        /// </summary>
        Oracle = 2,
        /// <summary>
        /// MySql databases of any version.
        /// </summary>
        MySql = 3,
        /// <summary>
        /// PostgreSQL databases with any version.
        /// </summary>
        PostgreSql = 4,
        /// <summary>
        /// SqLite databases with any version.
        /// </summary>
        Sqlite = 5
    }
    
    /// <summary>
    /// Describes how to order output values in <c>ORDER BY</c> clause. 
    /// </summary>
    public enum OrderByStyles
    {
        /// <summary>
        /// All values will be ordered by column position number.
        /// This could be not supported by all SQL flavours 
        /// </summary>
        Numbers,
        /// <summary>
        /// All values will be ordered by column names.
        /// </summary>
        Names,
        /// <summary>
        /// All values will be ordered by column aliases.
        /// Could be not supported by all SQL flavours.
        /// </summary>
        Aliases
    }

    /// <summary>
    /// Describes how tables and their join conditions should be written
    /// </summary>
    public enum JoinsOrder
    {
        /// <summary>
        /// Tables will be listed in the order they appear in the <see cref="DbModel.Tables"/> collection 
        /// identifying the table's position in a join path. Join conditions will be written
        /// immediately when table first appears in the list.
        /// </summary>
        Basic,

        /// <summary>
        /// Tables will be ordered according to their Links topology. If a table appears as 
        /// a Table1 in the link then its join condition will be placed immediately after 
        /// the second table in the JOIN expression.
        /// </summary>
        LinksDirection,

        /// <summary>
        /// Tables will be ordered according to their <see cref="Table.Priority"/>
        /// </summary>
        TablePriority
    }

    /// <summary>
    /// Describes which column aliases should be used in SELECT clause.
    /// </summary>
    public enum ColumnAliasesUsage
    {
        /// <summary>
        /// No custom aliases will be used. When a custom name is given for an attribute 
        /// it will be ignored and for calculated columns method <see cref="EasyDataSqlGenerator.SqlStatement.GetLabel(int)"/> would return null
        /// </summary>
        Never,
        /// <summary>
        /// Attribute aliases will be used only if <see cref="AttrList.AliasesUsage"/> is set to NecessaryOnly.
        /// </summary>
        IfNecessary,
        /// <summary>
        /// Attribute aliases will be always used in SQL.
        /// </summary>
        Always
    }

    /// <summary>
    /// Specifies what should be added to the end of each line in generated SQL.
    /// </summary>
    public enum EOLSymbol
    {
        /// <summary>
        /// Nothing will be added
        /// </summary>
        None,
        /// <summary>
        /// Adds a pair CR-LF ( or  "\r\n" in C# )
        /// </summary>
        CRLF,
        /// <summary>
        /// Adds only LF (or '\n' in C#)
        /// </summary>
        LF,
        /// <summary>
        /// Adds only CR (or '\r' in C#)
        /// </summary>
        CR
    }

}
