/*
 * An attribute-reference expression that links to a model EntityAttr and resolves that link from
 * an ID when loading XML, a JSON dictionary or a JSON stream. While an attribute is linked,
 * DataType, Value and Text come from it. Otherwise they come from the values stored in the base
 * class. All of its writers save only the ID.
 */
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// An expression that refers to an attribute of the model. Its value is the attribute's ID and
    /// its text the attribute's caption; an ID that the model lacks gives a ghost attribute.
    /// </summary>
    public class EntityAttrExpr : EqExpression
    {
        private EntityAttr _attribute;

        public EntityAttrExpr(DataModel model) : base(model)
        {
            // Both constructors pass through here, so Kind is always Attribute on a new instance.
            Kind = DataKind.Attribute;
        }

        public EntityAttrExpr(DataModel model, EntityAttr attr) : this(model)
        {
            // Assigns the field directly, so no ContentChange is raised during construction.
            _attribute = attr;
        }

        public override int Tag => ExprTag.EntityAttribute;

        public override EntityAttr Attribute
        {
            get { return _attribute; }
            set
            {
                // A reference comparison, so assigning the attribute that is already linked raises
                // no event.
                if (_attribute != value)
                {
                    _attribute = value;
                    OnContentChange(System.EventArgs.Empty);
                }
            }
        }

        public override DataType DataType
        {
            get { return _attribute != null ? _attribute.DataType : base.DataType; }
            // The stored type is used only while no attribute is linked.
            set { base.DataType = value; }
        }

        public override string Value
        {
            get { return _attribute != null ? _attribute.ID : base.Value; }
            // Setting Value looks up an attribute by that ID instead of storing the string.
            set { SetAttributeById(value); }
        }

        public override string Text
        {
            // Example: with Caption null and ID "Orders.Total", Text is "Orders.Total". With both
            // null it is "".
            get { return _attribute != null ? (_attribute.Caption ?? _attribute.ID ?? "") : base.Text; }
            set { base.Text = value; }
        }

        private void SetAttributeById(string attrId)
        {
            // A null or empty ID, or no model, leaves the current attribute as it is.
            if (string.IsNullOrEmpty(attrId) || Model == null)
                return;
            // An unknown ID gives a ghost attribute, so the ID is kept and written back on saving.
            Attribute = Model.FindEntityAttr(attrId) ?? Model.CreateGhostAttribute(attrId);
        }

        public override void LoadFromXmlReader(XmlReader reader)
        {
            while (reader.MoveToNextAttribute())
            {
                // Both "id" and "value" are accepted. If both are present, the later one in
                // attribute order wins.
                if (reader.Name.TextEq("id") || reader.Name.TextEq("value"))
                    SetAttributeById(reader.Value);
            }
        }

        public override void SaveToXmlWriter(XmlWriter writer, string tagName)
        {
            WriteXmlTagStart(writer, tagName);
            writer.WriteAttributeString("id", Value);
            writer.WriteEndElement();
        }

        public override void LoadFromJsonDict(JsonDict dict)
        {
            object id;
            // A missing or null "id" leaves the attribute unchanged.
            if (dict.TryGetValue("id", out id) && id != null)
                SetAttributeById(id.ToString());
        }

        protected override void SaveToJsonDictCore(JsonDict dict)
        {
            dict["id"] = Value;
        }

        protected override async Task WritePropertiesToJsonAsync(JsonWriter writer)
        {
            await writer.WritePropertyNameAsync("id").ConfigureAwait(false);
            await writer.WriteValueAsync(Value).ConfigureAwait(false);
        }

        protected override async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName)
        {
            // Other properties go to the base class, which reads "dtype" and "kind" and skips the
            // rest.
            if (propName == "id")
                SetAttributeById(await reader.ReadAsStringAsync().ConfigureAwait(false));
            else
                await base.ReadOnePropFromJsonAsync(reader, propName).ConfigureAwait(false);
        }
    }
}
