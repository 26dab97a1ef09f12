using System;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Options to read/write to EasyQuery.DataModel
    /// </summary>
    [Flags]
    public enum ModelReadWriteOptions
    {
        /// <summary>
        /// Bit flags; KeepCurrent lies outside All.
        /// </summary>
        DbInfo = 0x1,
        Operators = 0x2, 
        Editors = 0x4, 
        Entities = 0x8, 
        AggrFunctions = 0x10,
        Description = 0x20,
        DefQueryPath = 0x40,
        DMEOptions = 0x80,

        DbParams = 0x100,
        CustomInfo = 0x200,

        ClientSide = 0x400,
        /// <summary>
        /// Content sent to the client; it leaves out DbInfo, DbParams and CustomInfo.
        /// </summary>
        ClientSideContent = ClientSide | Operators | Editors | Entities | AggrFunctions | Description,

        KeepCurrent = 0x1000,
        /// <summary>
        /// All covers the low 12 bits, so it includes every flag up to 0x800 but not KeepCurrent.
        /// </summary>
        All = 0xFFF
    }


    /// <summary>
    /// When no path is defined is a query what to do
    /// </summary>
    public enum NoPathResolution
    {
        /// <summary>
        /// Throw an exception
        /// </summary>
        ThrowException,
        /// <summary>
        /// Create a dummy cartesian product join
        /// </summary>
        CartesianProduct,
        /// <summary>
        /// Create flexible data model by adding extra links to the query on the run 
        /// </summary>
        FlexibleModel,
        Exception = ThrowException,
        AddCrossJoins = CartesianProduct
    }
}
