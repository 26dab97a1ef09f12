/*
 * Bit flags that tune how scalar expressions are rendered; they combine bitwise, and Default is
 * Quoting alone.
 */
using System;

namespace Korzh.EasyQuery
{
    [Flags]
    public enum ScalarExprOptions
    {
        Empty = 0,
        CaseInsensative = 0x1,
        Parameterized   = 0x2, 
        Quoting         = 0x4,
        
        NoQuote         = 0x8,
        LeaveStar       = 0x10,
        LowerCase       = 0x20,
        CreateBoolConsts = 0x40,
        LowerCaseValueInsteadField = 0x80,
        NoAdjust        = 0x100,
        ProcessFieldValues = 0x200,
        ProcessMacro    = 0x400,
        SimpleFilter    = 0x800,

        /// <summary>
        /// None, CaseInsensitive and CreateAsParam share values with Empty, CaseInsensative and
        /// Parameterized, so either spelling sets the same bit.
        /// </summary>
        None            = Empty,
        CaseInsensitive = CaseInsensative,
        CreateAsParam   = Parameterized,

        Default         = Quoting
    }
}
