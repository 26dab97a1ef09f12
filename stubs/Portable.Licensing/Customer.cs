// Stand-in for the Portable.Licensing library, written from the project's callers.

namespace Portable.Licensing
{
    /// <summary>
    /// The licensee named in the licence; empty values read as null.
    /// </summary>
    public class Customer
    {
        /// <summary>Name of the licensee.</summary>
        public string Name { get; internal set; }

        /// <summary>Company of the licensee.</summary>
        public string Company { get; internal set; }
    }
}
