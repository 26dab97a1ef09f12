// Stand-in for the Portable.Licensing library, written from the project's callers.

namespace Portable.Licensing
{
    /// <summary>
    /// Kind of licence; stored in the licence XML by name or number.
    /// </summary>
    public enum LicenseType
    {
        /// <summary>Time-limited trial licence.</summary>
        Trial = 1,

        /// <summary>Full licence.</summary>
        Standard = 2
    }
}
