/*
 * Flags that select which parts of a query are read or written; they are combined bitwise.
 */
using System;
using System.ComponentModel;


namespace Korzh.EasyQuery
{
    /// <summary>
    ///  Options to read/write Query
    /// </summary>
    [Flags]
    public enum QueryReadWriteOptions
    {
        Conditions  = 0x1,
        Columns     = 0x2,
        Description = 0x4,
        /// <summary>
        /// Content is 0x7, the union of Conditions, Columns and Description.
        /// </summary>
        Content     = 0x7,

        Options     = 0x8,
        Formats     = 0x10,

        ClientSide  = 0x20,
        ClientSideContent = ClientSide  | Content,

        All  = 0xFFF
    }
}
