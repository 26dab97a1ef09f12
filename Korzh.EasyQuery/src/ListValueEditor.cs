namespace Korzh.EasyQuery
{
    /// <summary>
    /// Provides base class for all enumeration editors
    /// </summary>
    /// <seealso cref="Korzh.EasyQuery.ValueEditor" />
    public abstract class ListValueEditor : ValueEditor
    {
        /// <summary>
        /// Extra parameters of the list: a column name and the attribute whose value filters it.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, string> ExtraParams { get; } = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// The ID of the attribute whose value filters this list.
        /// </summary>
        public string DependsOnAttrId { get; set; }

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

        protected override void LoadAttribute(string name, string value)
        {
            if (name.TextEq("ctrl"))
                ControlType = value;
            else if (name.TextEq("multi"))
                Multiselect = value.SafeParseBool();
            else
                base.LoadAttribute(name, value);
        }

        protected override void SaveAttributes(System.Xml.XmlWriter writer)
        {
            writer.WriteAttributeString("ctrl", ControlType);
            if (Multiselect)
                writer.WriteAttributeString("multi", "true");
        }

        protected override void SaveToJsonDictCore(JsonDict dict)
        {
            dict["ctrl"] = ControlType;
            dict["multi"] = Multiselect;
        }

        protected override async System.Threading.Tasks.Task WritePropertiesToJsonAsync(Newtonsoft.Json.JsonWriter writer)
        {
            await writer.WritePropertyNameAsync("ctrl").ConfigureAwait(false);
            await writer.WriteValueAsync(ControlType).ConfigureAwait(false);
            if (Multiselect)
            {
                await writer.WritePropertyNameAsync("multi").ConfigureAwait(false);
                await writer.WriteValueAsync(true).ConfigureAwait(false);
            }
        }

        protected override async System.Threading.Tasks.Task ReadOnePropFromJsonAsync(Newtonsoft.Json.JsonReader reader, string propName)
        {
            if (propName == "ctrl")
                ControlType = await reader.ReadAsStringAsync().ConfigureAwait(false);
            else if (propName == "multi")
                Multiselect = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)) ?? false;
            else
                await base.ReadOnePropFromJsonAsync(reader, propName).ConfigureAwait(false);
        }
    }
}
