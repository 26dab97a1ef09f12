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
        Sqlite = 5,
        /// <summary>
        /// Any database through a generic driver (ODBC): plain SQL without paging.
        /// </summary>
        Universal = 6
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



}
