/*
 * Describes one operand slot by its data type, kind, value editor and default value, and moves it
 * to and from JSON, XML and a JsonDict. OperandList holds the operands of one DataModel. It builds
 * each operand with Operand(DataModel) and then fills it from XML or JSON. On every insertion it
 * stamps a 1-based index and passes the editor to the model. Editors are found by ID in
 * Model.Editors while reading, so the model's editors must be loaded first. XML may also hold an
 * inline Editor element, which is created and added to the model.
 */
using Korzh.EasyQuery;
using System;
using System.Xml;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace Korzh.EasyQuery
{
	public class Operand
	{
        /// <summary>
        /// Explicit default only; null means DefaultValue falls back to the editor. The JSON and
        /// XML writers emit just this field, never the fallback.
        /// </summary>
        internal string _defaultValue;

        /// <summary>
        /// 1-based position stamped by OperandList.InsertItem. ToString uses it when Name is empty,
        /// so the third operand added prints as "Operand3".
        /// </summary>
        protected internal int index;

        public Operand(DataModel model, DataType dataType, DataKind kind, ValueEditor editor) 
        {
            Model = model;
            DataType = dataType;
            Kind = kind;
            Editor = editor;
        }

        /// <summary>
        /// Copies the model, type, kind, editor reference and explicit default, but not Name or
        /// index.
        /// </summary>
        public Operand(Operand source)
        {
            Model = source.Model;
            DataType = source.DataType;
            Kind = source.Kind;
            Editor = source.Editor;
            _defaultValue = source._defaultValue;
        }

        /// <summary>
        /// Starts with an Unknown type, Scalar kind and no editor; the readers fill the real values
        /// afterwards.
        /// </summary>
        public Operand(DataModel model) : this(model, DataType.Unknown, DataKind.Scalar, null)
		{
           
		}
       
		public string Name { get; set; }        

        public DataType DataType { get; set; }

        public DataKind Kind { get; set; }

		public ValueEditor Editor { get; set; }

		/// <summary>
		/// Value that will be selected in node's editor by default.
		/// </summary>
		public string DefaultValue 
		{
            get
            {
                // Chooses the explicit value first, then the editor's default, and returns an
                // empty string when neither is there.
                var defValue = "";
                if (_defaultValue != null)
                    defValue = _defaultValue;
                else if (Editor != null)
                    defValue = Editor.DefaultValue;
                return defValue;
            }

		    set
            {
                _defaultValue = value;
            } 
		}

		public string DefaultText
		{
			get
			{
			    // Whenever an editor exists its DefaultText wins, even over an explicit default
			    // value; without an editor the text equals DefaultValue.
			    var defText = DefaultValue;
				if (Editor != null) 
					defText = Editor.DefaultText;
				return defText;
			}
		}

        public async Task WriteToJsonAsync(JsonWriter writer)
        {
            await writer.WriteStartObjectAsync();

            await writer.WritePropertyNameAsync("dtype");
            // The enums are written as values that ReadFromJsonAsync reads back with
            // ReadAsInt32Async.
            await writer.WriteValueAsync(DataType);

            await writer.WritePropertyNameAsync("kind");
            await writer.WriteValueAsync(Kind);
            
            if (_defaultValue != null)
            {
                await writer.WritePropertyNameAsync("defVal");
                await writer.WriteValueAsync(_defaultValue);
            }

            if (Editor != null)
            {
                await writer.WritePropertyNameAsync("editor");
                await writer.WriteValueAsync(Editor.Id);
            }

            await writer.WriteEndObjectAsync();
        }

        /// <summary>
        /// Expects the reader to sit on StartObject and leaves it on the matching EndObject. Any
        /// token other than a property name, or a start that is not an object, throws
        /// BadJsonFormatException.
        /// </summary>
        public async Task ReadFromJsonAsync(JsonReader reader)
        {
            if (reader.TokenType == JsonToken.StartObject)
            {
                while (await reader.ReadAsync() && reader.TokenType != JsonToken.EndObject)
                {
                    if (reader.TokenType == JsonToken.PropertyName)
                    {
                        switch (reader.Value.ToString())
                        {
                            case "dtype":
                                var dTypeInt = await reader.ReadAsInt32Async();
                                DataType = (DataType)dTypeInt;
                                break;

                            case "kind":
                                var kindInt = await reader.ReadAsInt32Async();
                                Kind = (DataKind)kindInt;
                                break;

                            case "defVal":
                                var defVal = await reader.ReadAsStringAsync();
                                _defaultValue = defVal;
                                break;

                            case "editor":
                                var edId = await reader.ReadAsStringAsync();
                                // Resolves the ID against the model's editors, so those editors
                                // must already be read.
                                Editor = Model.Editors.FindByID(edId);
                                break;

                            default:
                                // Skips the value of an unknown property, so later properties
                                // still line up.
                                await reader.SkipAsync();
                                break;
                        }
                    }
                    else throw new BadJsonFormatException(reader.Path);
                }

            }
            else throw new BadJsonFormatException(reader.Path);
        }

		/// <summary>
		/// Unlike the JSON form, the XML form stores the enum names as text.
		/// </summary>
		public void SaveToXmlWriter(XmlWriter writer) 
		{
			writer.WriteStartElement("Operand");
			writer.WriteAttributeString("type", DataType.ToString());
			writer.WriteAttributeString("kind", Kind.ToString());
			if (_defaultValue != null) 
				writer.WriteAttributeString("defVal", _defaultValue);
			if (Editor != null) 
				writer.WriteAttributeString("editor", Editor.Id);
			writer.WriteEndElement();
		}

		/// <summary>
		/// Expects the reader on an Operand element. "defDefValue" is accepted as a second name for
		/// the default value.
		/// </summary>
		public void LoadFromXmlReader(XmlReader reader) 
		{
			while (reader.MoveToNextAttribute()) 
			{
				if (Utils.TextEq(reader.Name, "type")) 
				{
					DataType = CommonExtensions.StrToDataType(reader.Value);
				} else if (Utils.TextEq(reader.Name, "kind")) 
				{
					Kind = Utils.DataKindByName(reader.Value);
				} else if (Utils.TextEq(reader.Name, "defVal") || Utils.TextEq(reader.Name, "defDefValue"))
				{
					DefaultValue = reader.Value;
				} else if (Utils.TextEq(reader.Name, "editor")) 
				{
					Editor = Model.Editors.FindByID(reader.Value);
				}
			}
			// Returns from the attributes to the element so that IsEmptyElement reports on the
			// element itself.
			reader.MoveToElement();
			
			if (!reader.IsEmptyElement)
			    LoadNodes(reader);
		}

        public DataModel Model { get; private set; }

        /// <summary>
        /// Reads children until the first end tag, which is expected to close the Operand. An
        /// inline Editor element is used only when no editor came from an attribute. The editor is
        /// built from its type attribute, loaded, and registered in the model.
        /// </summary>
        protected virtual void LoadNodes(XmlReader reader) 
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element) 
                {
                    if (Utils.TextEq(reader.Name, "Editor") && Editor == null) 
                    {
                        if (Utils.MoveToAttribute(reader, "type")) 
                        {
                            Editor = ValueEditor.Create(reader.Value);
                            if (Editor != null) 
                            {
                                Editor.LoadFromXmlReader(reader);
                                Model.Editors.Add(Editor);
                            }
                        }
                    }
                } else if (reader.NodeType == XmlNodeType.EndElement) 
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Unlike the other writers, this one uses the DefaultValue property, editor fallback
        /// included, and omits it when empty. It also embeds the editor's full dictionary rather
        /// than its ID.
        /// </summary>
        public JsonDict SaveToJsonDict()
        {
            JsonDict result = new JsonDict();
            result.Add("kind", Kind.ToString());
            result.Add("dataType", DataType.ToString());
            if (Editor != null)
            {
                result.Add("editor", Editor.SaveToJsonDict());
            }
            if (!string.IsNullOrEmpty(DefaultValue))
            {
                result.Add("defValue", DefaultValue);
            }
            return result;
        }

        public override string ToString()
        {
			if (!string.IsNullOrEmpty(Name)) return Name;
			return "Operand" + index;
        }

    }

    public class OperandList : System.Collections.ObjectModel.Collection<Operand>
    {
        public OperandList(DataModel model)
        {
            Model = model;
        }

        public DataModel Model { get; private set; }

        public void LoadFromXmlReader(XmlReader reader) 
        {
            // An empty list element has no children or end tag; reading on would consume sibling
            // nodes.
            if (reader.IsEmptyElement) 
                return;
            // Each Operand child consumes its own content, so the first end tag met here closes
            // the list.
            while (reader.Read()) 
            {
                if (reader.NodeType == System.Xml.XmlNodeType.Element) 
                {
                    if (Utils.TextEq(reader.Name, "Operand")) 
                    {
                        var opnd = new Operand(Model);
                        opnd.LoadFromXmlReader(reader);
                        Add(opnd);
                    }
                } else if (reader.NodeType == System.Xml.XmlNodeType.EndElement) {
                    break;
                }
            }                
        }

        public void SaveToXmlWriter(XmlWriter writer) 
        {
            foreach (Operand opnd in this) 
            {
                opnd.SaveToXmlWriter(writer);
            }        
        }

        /// <summary>
        /// Reads one token first, so the reader must sit just before the array, for example on its
        /// property name.
        /// </summary>
        public async Task ReadFromJsonAsync(JsonReader reader)
        {
            await reader.ReadAsync();

            if (reader.TokenType == JsonToken.StartArray)
            {
                while (await reader.ReadAsync() && reader.TokenType != JsonToken.EndArray)
                {
                    if (reader.TokenType == JsonToken.StartObject)
                    {
                        var op = new Operand(Model);
                        await op.ReadFromJsonAsync(reader);
                        Add(op);
                    }
                    else
                    {
                        throw new BadJsonFormatException(reader.Path);
                    }
                }
            }
            else throw new BadJsonFormatException(reader.Path);
        }

        public async Task WriteToJsonAsync(JsonWriter writer)
        {
            await writer.WriteStartArrayAsync();
            foreach (var op in this)
            {
                await op.WriteToJsonAsync(writer);

            }
            await writer.WriteEndArrayAsync();
        }

        /// <summary>
        /// Index comes from the insertion position, so adding to a two-item list stamps 3; the
        /// editor is then passed to the model.
        /// </summary>
        protected override void InsertItem(int index, Operand item)
        {
            base.InsertItem(index, item);
            item.index = index + 1;
            Model.EnsureEditorExistance(item.Editor);
        }
    }

}
