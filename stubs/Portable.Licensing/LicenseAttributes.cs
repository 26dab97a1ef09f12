// Stand-in for the Portable.Licensing library, written from the project's callers.

using System;
using System.Collections.Generic;

namespace Portable.Licensing
{
    /// <summary>
    /// Named string values of a licence (product features or additional attributes). Names are
    /// compared case-insensitively, because callers look up capitalised names of features that
    /// are stored lower-case.
    /// </summary>
    public class LicenseAttributes
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Tells whether a value with the given name exists.
        /// </summary>
        public bool Contains(string key)
        {
            return key != null && this.values.ContainsKey(key);
        }

        /// <summary>
        /// Returns the value with the given name, or null when there is none.
        /// </summary>
        public string Get(string key)
        {
            string value;
            return key != null && this.values.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Returns a copy of all values by name.
        /// </summary>
        public IDictionary<string, string> GetAll()
        {
            return new Dictionary<string, string>(this.values, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds the value, or overwrites the one already stored under that name. Changes only this
        /// object: the signed licence XML stays as loaded.
        /// </summary>
        public void Add(string key, string value)
        {
            this.values[key] = value;
        }
    }
}
