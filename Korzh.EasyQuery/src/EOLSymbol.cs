/*
 * Lists the line-ending choices: none, CR followed by LF, LF alone, or CR alone.
 */
namespace Korzh.EasyQuery
{
    public enum EOLSymbol
    {
        None = 0,
        CRLF = 1,
        LF = 2,
        CR = 3
    }
}
