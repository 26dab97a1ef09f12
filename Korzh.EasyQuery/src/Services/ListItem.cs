/*
 * Represents a list entry with an id, text and optional child items. Entries are compared by id
 * and text alone, ignoring their children, so duplicates can be removed with Distinct.
 */
using System.Collections.Generic;

namespace Korzh.EasyQuery.Services
{
public class ListItem
    {
        public string id { get; set; }
        public string text { get; set; }
        public IEnumerable<ListItem> items { get; set; }

        public ListItem(string id, string text, IEnumerable<ListItem> items)
        {
            this.id = id;
            this.text = text;
            this.items = items;
        }

        public ListItem(string id, string text) : this(id, text, null) { }
        /// <summary>
        /// The single-string form uses the same string as both id and text and leaves items null.
        /// </summary>
        public ListItem(string idAndText) : this(idAndText, idAndText) { }
    }

    public class ListItemComparer : IEqualityComparer<ListItem>
    {
        public bool Equals(ListItem x, ListItem y)
        {
            return x.id == y.id && x.text == y.text;
        }

        public int GetHashCode(ListItem obj)
        {
            // Both id and text must be non-null, because GetHashCode is called on each of them.
            return obj.id.GetHashCode() ^ obj.text.GetHashCode();
        }
    }
}
