namespace Korzh.EasyQuery
{
    /// <summary>
    /// Provides base class for all enumeration editors
    /// </summary>
    /// <seealso cref="Korzh.EasyQuery.ValueEditor" />
    public abstract class ListValueEditor : ValueEditor
    {
        /// <summary>
        /// Inidicates if list is Multi-select
        /// </summary>
        public bool Multiselect { get; set; } = false;

        

        /// <summary>
        /// The control type or value editor will use to show the list of available items.
        /// It can be either "LIST", "LISTBOX" or "MULTILIST".
        /// </summary>
        public string ControlType { get; set; } = "MENU";

        /// <summary>
        /// Initializes a new instance of the <see cref="ListValueEditor" /> class.
        /// </summary>
        /// <param name="id">The identifier.</param>
        public ListValueEditor(string id) : base(id) { }
    }
}
