using System;

namespace Korzh.EasyQuery.Services
{
    /// <summary>
    /// One stored query as shown in a query list, built from its id, name and description.
    /// </summary>
    public class QueryListItem
    {
        /// <summary>
        /// Kept so callers reading text still work; it always returns name.
        /// </summary>
        [Obsolete("Use 'name' property instead")]
        public string text => name;
        /// <summary>
        /// Gets or sets the unique identifier.
        /// </summary>
        public string id { get; set; }
        /// <summary>
        /// Gets or sets the displyed text.
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Query description shown in the list (optional)
        /// </summary>
        public string description { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="QueryListItem" /> class.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="desc">The description.</param>
        public QueryListItem(string id, string name, string desc)
        {
            this.id = id;
            this.name = name;
            this.description = desc;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="QueryListItem" /> class.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="name">The name.</param>
        public QueryListItem(string id, string name) : this (id, name, ""){}
    }
}
