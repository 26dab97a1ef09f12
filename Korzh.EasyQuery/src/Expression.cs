/*
 * Declares the value vocabulary shared by expressions: DataType codes for the types of columns and
 * values, DataKind for where an expression's value comes from, the delegate for macro request
 * events, and SpecialDateTime names for dates and times relative to the current moment.
 */
using System;

namespace Korzh.EasyQuery
{
    public enum DataType : int
    {
        Unknown = 0,
        /// <summary>Char, WideChar, ... String</summary>
        String = 1,
        /// <summary>Byte, Boolean</summary>
        Byte = 2,
        /// <summary>Int16, WordBool, SmallInt</summary>
        Word = 3,
        /// <summary>Int32, Integer</summary>
        Int32 = 4,
        /// <summary>Int64</summary>
        Int64 = 5,
        Bool = 6,
        /// <summary>Single, Double, Extended</summary>
        Float = 7,
        Currency = 8,
        BCD = 9,
        Date = 10,
        Time = 11,
        DateTime = 12,
        Autoinc = 13,
        Memo = 14,
        Blob = 15,
        FixedChar = 16,
        Guid = 17,
        Geometry = 18,
        Geography = 19
    }

    public enum DataKind
    {
        Scalar = 0,
        Const = 1,
        Attribute = 2,
        List = 4,
        Query = 5,
        /// <summary>
        /// Value and SvList are aliases that reuse the numbers of Scalar and List, so each pair
        /// compares equal and can be used interchangeably.
        /// </summary>
        Value = Scalar,
        SvList = List
    }

    public delegate void MacroRequestEventHandler(object sender, MacroRequestEventArgs e);

    public enum SpecialDateTime
    {
        Today = 0,
        Yesterday = 1,
        Tomorrow = 2,
        FirstDayOfWeek = 3,
        FirstDayOfNextWeek = 4,
        FirstDayOfPrevWeek = 5,
        FirstDayOfMonth = 6,
        FirstDayOfPrevMonth = 7,
        FirstDayOfNextMonth = 8,
        LastDayOfMonth = 9,
        FirstDayOfYear = 10,
        FirstDayOfNextYear = 11,
        FirstDayOfPrevYear = 12,
        Now = 13,
        HourStart = 14,
        Midnight = 15,
        Noon = 16
    }
}
