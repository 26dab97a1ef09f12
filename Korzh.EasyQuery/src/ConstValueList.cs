using System.Collections.ObjectModel;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Represents one item that can be added ConstListValueEditor
    /// </summary>
    public class ConstValueItem
    {
        /// <summary>
        /// Gets or sets the identifier - usually it is a value that will be passed to the query when the item is selected.
        /// </summary>
        public virtual string Id { get; set; }
        /// <summary>
        /// Gets or sets the text that will be shown in the list or menu.
        /// </summary>
        public virtual string Text { get; set; }
    }

    /// <summary>
    /// Collection of ConstValueItems. It is used by ConstListValueEditor to populate a combo box.
    /// </summary>
    /// <seealso cref="Collection{ConstValueItem}" />
    public class ConstValueList : Collection<ConstValueItem>
    {
        /// <summary>
        /// Adds the specified identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public int Add(string id, string text)
        {
            var rec = new ConstValueItem();
            rec.Id = id;
            rec.Text = text;
            base.Add(rec);
            // Collection<T>.Add appends to the end, so Count - 1 is the index of the new item. Ids
            // are not checked for duplicates, so adding the same id twice gives two items.
            return (Count - 1);
        }
    }
}
