/*
 * Defines the concrete value editors. Each one gives the Tag it is stored under and the IDBase
 * prefix for its generated ids. The three list editors add their own data to the base class's save
 * and load paths: XML attributes or child elements during SaveToXmlWriter and LoadFromXmlReader,
 * and JSON properties written after tag, id and defaults, then read back one property at a time.
 * Their ReadOnePropFromJsonAsync overrides, and the LoadAttribute override, pass every name they
 * do not own to the base, so id and default values are still loaded.
 */
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A plain text box.
    /// </summary>
    public class TextValueEditor : ValueEditor
    {
        /// <summary>
        /// Id stays null here; it is filled later from the "id" attribute in XML or the "id"
        /// property in JSON.
        /// </summary>
        public TextValueEditor() : base()
        {
        }

        public TextValueEditor(string id) : base(id)
        {
        }

        /// <summary>
        /// This is written as "type" in XML and as "tag" in JSON; ValueEditor.ReadFromJsonAsync
        /// passes it to Create to choose the class.
        /// </summary>
        public override string Tag => EditorTags.Text;

        public override string IDBase => "TVE";
    }

    /// <summary>
    /// A date and/or time picker; SubType (Date, Time or DateTime) decides the tag.
    /// </summary>
    public class DateTimeValueEditor : ValueEditor
    {
        public DateTimeValueEditor() : base()
        {
        }

        public DateTimeValueEditor(string id, DataType subType) : base(id)
        {
            // The subtype alone picks the tag, so an editor built with DataType.Date is saved as
            // EditorTags.Date.
            SubType = subType;
        }

        /// <summary>
        /// No code here writes or reads SubType; only the Tag derived from it is stored.
        /// </summary>
        public DataType SubType { get; set; } = DataType.DateTime;

        /// <summary>
        /// Date gives EditorTags.Date and Time gives EditorTags.Time. Any other value, the default
        /// DateTime included, falls through to EditorTags.DateTime.
        /// </summary>
        public override string Tag => SubType == DataType.Date ? EditorTags.Date : (SubType == DataType.Time ? EditorTags.Time : EditorTags.DateTime);

        public override string IDBase => "DTVE";
    }

    /// <summary>
    /// An editor that the client side provides on its own.
    /// </summary>
    public class CustomValueEditor : ValueEditor
    {
        public CustomValueEditor() : base()
        {
        }

        public CustomValueEditor(string id) : base(id)
        {
        }

        public override string Tag => EditorTags.Custom;

        public override string IDBase => "CVE";
    }

    /// <summary>
    /// A list of fixed values kept in the model; the control type gives the tag (LIST, LISTBOX or
    /// MULTILIST).
    /// </summary>
    public class ConstListValueEditor : ListValueEditor
    {
        public ConstListValueEditor() : base(null)
        {
        }

        public ConstListValueEditor(string id) : base(id)
        {
        }

        /// <summary>
        /// The list is never replaced. The XML and JSON loaders add items to it without clearing it
        /// first.
        /// </summary>
        public ConstValueList Values { get; } = new ConstValueList();

        /// <summary>
        /// Only the two other list control types are kept as the tag. Any other ControlType, null
        /// included, is saved as EditorTags.ConstList.
        /// </summary>
        public override string Tag => ControlType == EditorTags.ConstListBox || ControlType == EditorTags.ConstListMulty ? ControlType : EditorTags.ConstList;

        public override string IDBase => "CLVE";

        protected override void LoadNode(XmlReader reader)
        {
            // Only Item child elements count; other child elements are skipped. Each Item adds one
            // value from its id and text attributes.
            if (reader.Name.TextEq("Item"))
                Values.Add(reader.GetAttribute("id"), reader.GetAttribute("text"));
        }

        protected override void SaveNodes(XmlWriter writer)
        {
            // Items are written as child elements in list order, after the base attributes, so
            // LoadNode reads them back in the same order.
            foreach (var item in Values)
            {
                writer.WriteStartElement("Item");
                writer.WriteAttributeString("id", item.Id);
                writer.WriteAttributeString("text", item.Text);
                writer.WriteEndElement();
            }
        }

        protected override void SaveToJsonDictCore(JsonDict dict)
        {
            base.SaveToJsonDictCore(dict);
            // The type is spelled out in full because this file does not import
            // System.Collections.Generic.
            var values = new System.Collections.Generic.List<JsonDict>();
            foreach (var item in Values)
                values.Add(new JsonDict { { "id", item.Id }, { "text", item.Text } });
            dict["values"] = values;
        }

        protected override async Task WritePropertiesToJsonAsync(JsonWriter writer)
        {
            await base.WritePropertiesToJsonAsync(writer).ConfigureAwait(false);
            // The values array comes after the base's properties, and it is written even when the
            // list is empty.
            await writer.WritePropertyNameAsync("values").ConfigureAwait(false);
            await writer.WriteStartArrayAsync().ConfigureAwait(false);
            foreach (var item in Values)
            {
                await writer.WriteStartObjectAsync().ConfigureAwait(false);
                await writer.WritePropertyNameAsync("id").ConfigureAwait(false);
                await writer.WriteValueAsync(item.Id).ConfigureAwait(false);
                await writer.WritePropertyNameAsync("text").ConfigureAwait(false);
                await writer.WriteValueAsync(item.Text).ConfigureAwait(false);
                await writer.WriteEndObjectAsync().ConfigureAwait(false);
            }
            await writer.WriteEndArrayAsync().ConfigureAwait(false);
        }

        protected override async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName)
        {
            // The reader is on the property name; any other property goes to the base, which skips
            // names it does not know.
            if (propName != "values")
            {
                await base.ReadOnePropFromJsonAsync(reader, propName).ConfigureAwait(false);
                return;
            }
            // This step moves the reader onto StartArray. JObject.Load then reads each element up
            // to its EndObject, so the next ReadAsync lands on the next object or on EndArray. For
            // example, "values":[{"id":"1","text":"One"}] adds ("1", "One").
            await reader.ReadAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false) && reader.TokenType != JsonToken.EndArray)
            {
                var item = Newtonsoft.Json.Linq.JObject.Load(reader);
                Values.Add((string)item["id"], (string)item["text"]);
            }
        }
    }

    /// <summary>
    /// A list whose values a resolver supplies by ListName (e.g. "LOOKUP:Customer.Country").
    /// </summary>
    public class CustomListValueEditor : ListValueEditor
    {
        public CustomListValueEditor() : base(null)
        {
        }

        public CustomListValueEditor(string id, string listName, string controlType) : base(id)
        {
            ListName = listName;
            // ControlType belongs to the list base class; this constructor is the only place here
            // that sets it.
            ControlType = controlType;
        }

        public string ListName { get; set; }

        public override string Tag => EditorTags.CustomList;

        public override string IDBase => "CLSTVE";

        protected override void LoadAttribute(string name, string value)
        {
            // The list name is taken from the listName attribute; id and the defaults are left to
            // the base.
            if (name.TextEq("listName"))
                ListName = value;
            else
                base.LoadAttribute(name, value);
        }

        protected override void SaveAttributes(XmlWriter writer)
        {
            base.SaveAttributes(writer);
            // This runs inside SaveToXmlWriter after type, id and the defaults, so LoadAttribute
            // meets listName among the other attributes.
            writer.WriteAttributeString("listName", ListName);
        }

        protected override void SaveToJsonDictCore(JsonDict dict)
        {
            base.SaveToJsonDictCore(dict);
            dict["listName"] = ListName;
        }

        protected override async Task WritePropertiesToJsonAsync(JsonWriter writer)
        {
            await base.WritePropertiesToJsonAsync(writer).ConfigureAwait(false);
            await writer.WritePropertyNameAsync("listName").ConfigureAwait(false);
            await writer.WriteValueAsync(ListName).ConfigureAwait(false);
        }

        protected override async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName)
        {
            // The key matches the one WritePropertiesToJsonAsync writes; everything else goes to
            // the base.
            if (propName == "listName")
                ListName = await reader.ReadAsStringAsync().ConfigureAwait(false);
            else
                await base.ReadOnePropFromJsonAsync(reader, propName).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A list filled by an SQL statement.
    /// </summary>
    public class SqlListValueEditor : ListValueEditor
    {
        public SqlListValueEditor() : base(null)
        {
        }

        public SqlListValueEditor(string id, string sql) : base(id)
        {
            SQL = sql;
        }

        public string SQL { get; set; }

        public override string Tag => EditorTags.SqlList;

        public override string IDBase => "SQLVE";

        protected override void LoadNode(XmlReader reader)
        {
            // GetElementContentAsString reads the element's text and moves the reader past its end
            // tag before LoadFromXmlReader's loop reads on.
            if (reader.Name.TextEq("SQL"))
                SQL = reader.GetElementContentAsString();
        }

        protected override void SaveNodes(XmlWriter writer)
        {
            // The statement is written as the text of an SQL child element, escaped by the
            // XmlWriter.
            writer.WriteElementString("SQL", SQL);
        }

        protected override void SaveToJsonDictCore(JsonDict dict)
        {
            base.SaveToJsonDictCore(dict);
            dict["sql"] = SQL;
        }

        protected override async Task WritePropertiesToJsonAsync(JsonWriter writer)
        {
            await base.WritePropertiesToJsonAsync(writer).ConfigureAwait(false);
            await writer.WritePropertyNameAsync("sql").ConfigureAwait(false);
            await writer.WriteValueAsync(SQL).ConfigureAwait(false);
        }

        protected override async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName)
        {
            if (propName == "sql")
                SQL = await reader.ReadAsStringAsync().ConfigureAwait(false);
            else
                await base.ReadOnePropFromJsonAsync(reader, propName).ConfigureAwait(false);
        }
    }
}
