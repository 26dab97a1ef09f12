using System;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Bit flags; Default turns on quoting only.
    /// </summary>
    [Flags]
    public enum ScalarExprOptions
    {
        Empty = 0,
        CaseInsensative = 0x1,
        Parameterized   = 0x2, 
        Quoting         = 0x4,
        
        Default         = Quoting
    }
}
