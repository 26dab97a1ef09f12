/*
 * Compares values for equality: two strings are equal when they match ordinally ignoring case
 * ("Abc" equals "aBC"), and any other pair defers to the first value's own Equals.
 */
using System.Collections.Generic;

namespace MelroVan.DAL
{
    public sealed class CaseInsensitiveComparer<T> : IEqualityComparer<T>
    {
        public bool Equals(T x, T y)
        {
            if (x is string xStr && y is string yStr)
            {
                return xStr.Equals(yStr, System.StringComparison.OrdinalIgnoreCase);
            }
            return x.Equals(y);
        }

        public int GetHashCode(T obj)
            => base.GetHashCode();
    }
}
