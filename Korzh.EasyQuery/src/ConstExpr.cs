/*
 * Holds a constant operand: a value with display text, a data type and a kind. It is read from and
 * written to XML attributes, a JSON dictionary and streamed JSON properties, all through the same
 * DataType, Kind, Value and Text properties. When Kind is Query, XML carries the value as CDATA
 * element content instead of a "value" attribute.
 */
using System;
using System.Xml;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace Korzh.EasyQuery
{
    public class ConstExpr : EqExpression
    {

        /// <summary>
        /// The main constructor; the other constructors chain here, defaulting to Scalar kind,
        /// String type or an empty value. The fields are assigned directly, so the property setters
        /// do not run.
        /// </summary>
        public ConstExpr(DataModel model, DataType dataType, DataKind aKind, string val): base(model)
        {
            _dataType = dataType;
            _kind = aKind;
            SetContentSilent(val, val);
        }

        public ConstExpr(DataModel model, DataType dataType, DataKind dataKind) : this(model, dataType, dataKind, "")
        {}

        public ConstExpr(DataModel model, DataType dataType) : this(model, dataType, DataKind.Scalar)
        {}
    
        public ConstExpr(DataModel model, DataType dataType, string val) : this(model, dataType, DataKind.Scalar, val)
        {}

        public ConstExpr(DataModel model, string val) : this(model, DataType.String, DataKind.Scalar, val)
        {}

        private DataType _dataType;
        private DataKind _kind;

        public override int Tag => ExprTag.Constant;

        public override DataType DataType
        {
            get => _dataType;
            set
            {
                // Assigns only when the type actually changes, so setting the current type does
                // nothing.
                if (_dataType != value)
                {
                    _dataType = value;
                }
            }
        }

        public override DataKind Kind
        {
            get => _kind;
            set
            {
                _kind = value;
            }
        }

        public override void LoadFromXmlReader(XmlReader reader)
        {
            while (reader.MoveToNextAttribute())
            {
                if (Utils.TextEq(reader.Name, "type"))
                {
                    // "CONST" is this expression's old class name (see ExprTag.TagToOldClassName),
                    // not a data type, so it leaves the current DataType unchanged.
                    if (reader.Value != "CONST") {
                        this.DataType = reader.Value.StrToDataType();
                    }
                }
                else if (Utils.TextEq(reader.Name, "kind"))
                {
                    Kind = Utils.DataKindByName(reader.Value);
                }
                else if (Utils.TextEq(reader.Name, "value"))
                {
                    Value = reader.Value;
                }
                else if (Utils.TextEq(reader.Name, "text"))
                {
                    Text = reader.Value;
                }
            }

            // SaveToXmlWriter writes a query value as CDATA, so the reader goes back to the
            // element and reads its first child node. An empty element, or a first child that is
            // neither CDATA nor text, leaves Value as the attributes set it.
            if (_kind == DataKind.Query)
            {
                reader.MoveToElement();
                if (!reader.IsEmptyElement)
                {
                    reader.Read();
                    if (reader.NodeType == XmlNodeType.CDATA || reader.NodeType == XmlNodeType.Text)
                    {
                        Value = reader.Value;
                    }
                }
            }

            // This runs after every attribute is read, so it sees the final type whatever the
            // attribute order. A value containing "/" is taken as the old date format and
            // rewritten in the internal format.
            if (_dataType == DataType.Date || _dataType == DataType.DateTime)
            {
                if (Value.IndexOf("/") >= 0)
                {
                    var dateTime = Utils.OldFormatToDateTime(Value);
                    Value = Utils.DateTimeToInternalFormat(dateTime, DataType);
                }
            }
        }

        public override void LoadFromJsonDict(JsonDict dict)
        {
            foreach (var kv in dict)
            {
                // Both "type" and "dataType" are accepted, but SaveToJsonDictCore writes only
                // "dataType". Values are converted with ToString(), and unknown keys are ignored.
                if (Utils.TextEq(kv.Key, "type") || Utils.TextEq(kv.Key, "dataType"))
                {
                    this.DataType = kv.Value.ToString().StrToDataType();
                }
                else if (Utils.TextEq(kv.Key, "kind")) Kind = Utils.DataKindByName(kv.Value.ToString());
                else if (Utils.TextEq(kv.Key, "value")) Value = kv.Value.ToString();
                else if (Utils.TextEq(kv.Key, "text")) Text = kv.Value.ToString();
            }
        }

        protected override void SaveToJsonDictCore(JsonDict dict)
        {
            dict.Add("dataType", DataType.ToString());
            dict.Add("kind", Kind.ToString());
            dict.Add("value", Value);
            dict.Add("text", Text);
        }

        public override void SaveToXmlWriter(XmlWriter writer, string tagName)
        {
            WriteXmlTagStart (writer, tagName);
            writer.WriteAttributeString("type", DataType.ToString());
            writer.WriteAttributeString("kind", Kind.ToString());
            // Query values go into CDATA rather than an attribute, matching the read in
            // LoadFromXmlReader.
            if (_kind != DataKind.Query) writer.WriteAttributeString("value", Value);
            writer.WriteAttributeString("text", Text);
            if (_kind == DataKind.Query) writer.WriteCData(Value);
            writer.WriteEndElement(); // const
        }

        // JSON methods

        protected override async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName)
        {
            // Reads the short names "val" and "txt" written by WritePropertiesToJsonAsync; any
            // other name goes to the base reader.
            switch (propName)
            {
                case "val":
                {
                    Value = await reader.ReadAsStringAsync();
                    break;
                }
                case "txt":
                {
                    Text = await reader.ReadAsStringAsync();
                    break;
                }
                default:
                    await base.ReadOnePropFromJsonAsync(reader, propName);
                    break;
            }
        }

        protected override async Task WritePropertiesToJsonAsync(JsonWriter writer)
        {
            await writer.WritePropertyNameAsync("val");
            await writer.WriteValueAsync(Value);

            // Text is not written for Query kind.
            if (_kind != DataKind.Query)
            {
                await writer.WritePropertyNameAsync("txt");
                await writer.WriteValueAsync(Text);
            }
        }
    }
}
