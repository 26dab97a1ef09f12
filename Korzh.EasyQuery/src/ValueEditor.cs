using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Describes how a value is entered for an operand or an attribute: a text box, a date picker,
    /// a list... The Tag (see EditorTags) names the kind and is stored with the editor; the model
    /// keeps its editors in DataModel.Editors, and operands and attributes refer to them by Id.
    /// </summary>
    public abstract class ValueEditor
    {
        private static readonly List<IValueEditorCreator> _creators = new List<IValueEditorCreator> { new BasicValueEditorsCreator() };

        private string _defaultValue = "";
        private string _defaultText = "";

        protected ValueEditor() : this(null)
        {
        }

        protected ValueEditor(string id)
        {
            Id = id;
        }

        public string Id { get; set; }

        public abstract string Tag { get; }

        /// <summary>
        /// The prefix of generated ids.
        /// </summary>
        public virtual string IDBase => "VE";

        public virtual string XmlDefinition => "<" + Tag + " />";

        public virtual string DefaultValue
        {
            get { return _defaultValue; }
            set { _defaultValue = value; }
        }

        public virtual string DefaultText
        {
            get { return _defaultText; }
            set { _defaultText = value; }
        }

        /// <summary>
        /// Set by the model's ValueEditorStore when the editor is added to it.
        /// </summary>
        public DataModel Model { get; set; }

        /// <summary>
        /// The last registered creator is asked first; BasicValueEditorsCreator knows the editors
        /// of this assembly. Null for an unknown tag.
        /// </summary>
        public static void RegisterCreator(IValueEditorCreator creator)
        {
            lock (_creators)
            {
                _creators.Insert(0, creator);
            }
        }

        public static ValueEditor Create(string tag)
        {
            lock (_creators)
            {
                foreach (var creator in _creators)
                {
                    var editor = creator.Create(tag);
                    if (editor != null) return editor;
                }
            }
            return null;
        }

        #region XML

        /// <summary>
        /// The reader is on the editor's element (or one of its attributes, e.g. "type"); all the
        /// element is read and the reader is left on its end (or on it, when empty).
        /// </summary>
        public void LoadFromXmlReader(XmlReader reader)
        {
            reader.MoveToElement();
            while (reader.MoveToNextAttribute())
            {
                LoadAttribute(reader.Name, reader.Value);
            }
            reader.MoveToElement();
            if (reader.IsEmptyElement) return;
            int depth = reader.Depth;
            while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
            {
                if (reader.NodeType == XmlNodeType.Element)
                    LoadNode(reader);
            }
        }

        protected virtual void LoadAttribute(string name, string value)
        {
            if (name.TextEq("id"))
                Id = value;
            else if (name.TextEq("defValue") || name.TextEq("defVal"))
                DefaultValue = value;
            else if (name.TextEq("defText"))
                DefaultText = value;
        }

        protected virtual void LoadNode(XmlReader reader)
        {
        }

        public void SaveToXmlWriter(XmlWriter writer, string elementName = "Editor")
        {
            writer.WriteStartElement(elementName);
            writer.WriteAttributeString("type", Tag);
            writer.WriteAttributeString("id", Id);
            if (!string.IsNullOrEmpty(DefaultValue))
                writer.WriteAttributeString("defValue", DefaultValue);
            if (!string.IsNullOrEmpty(DefaultText))
                writer.WriteAttributeString("defText", DefaultText);
            SaveAttributes(writer);
            SaveNodes(writer);
            writer.WriteEndElement();
        }

        protected virtual void SaveAttributes(XmlWriter writer)
        {
        }

        protected virtual void SaveNodes(XmlWriter writer)
        {
        }

        #endregion

        #region JSON

        public JsonDict SaveToJsonDict()
        {
            var dict = new JsonDict();
            dict["tag"] = Tag;
            dict["id"] = Id;
            if (!string.IsNullOrEmpty(DefaultValue))
                dict["defValue"] = DefaultValue;
            if (!string.IsNullOrEmpty(DefaultText))
                dict["defText"] = DefaultText;
            SaveToJsonDictCore(dict);
            return dict;
        }

        protected virtual void SaveToJsonDictCore(JsonDict dict)
        {
        }

        /// <summary>
        /// One object with "tag" first, then "id", the defaults and the subclass's properties.
        /// </summary>
        public async Task WriteToJsonAsync(JsonWriter writer)
        {
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            await writer.WritePropertyNameAsync("tag").ConfigureAwait(false);
            await writer.WriteValueAsync(Tag).ConfigureAwait(false);
            await writer.WritePropertyNameAsync("id").ConfigureAwait(false);
            await writer.WriteValueAsync(Id).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(DefaultValue))
            {
                await writer.WritePropertyNameAsync("defval").ConfigureAwait(false);
                await writer.WriteValueAsync(DefaultValue).ConfigureAwait(false);
            }
            if (!string.IsNullOrEmpty(DefaultText))
            {
                await writer.WritePropertyNameAsync("deftxt").ConfigureAwait(false);
                await writer.WriteValueAsync(DefaultText).ConfigureAwait(false);
            }
            await WritePropertiesToJsonAsync(writer).ConfigureAwait(false);
            await writer.WriteEndObjectAsync().ConfigureAwait(false);
        }

        protected virtual Task WritePropertiesToJsonAsync(JsonWriter writer)
        {
            return Task.CompletedTask;
        }

        protected virtual async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName)
        {
            switch (propName)
            {
                case "id":
                    Id = await reader.ReadAsStringAsync().ConfigureAwait(false);
                    break;
                case "defval":
                    DefaultValue = await reader.ReadAsStringAsync().ConfigureAwait(false);
                    break;
                case "deftxt":
                    DefaultText = await reader.ReadAsStringAsync().ConfigureAwait(false);
                    break;
                default:
                    await reader.SkipAsync().ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Reads an editor object written by WriteToJsonAsync; the reader goes from its StartObject
        /// to its EndObject.
        /// </summary>
        public static async Task<ValueEditor> ReadFromJsonAsync(JsonReader reader)
        {
            if (reader.TokenType != JsonToken.StartObject)
                throw new BadJsonFormatException(reader.Path);
            await reader.ReadAsync().ConfigureAwait(false);
            if (reader.TokenType != JsonToken.PropertyName || reader.Value.ToString() != "tag")
                throw new BadJsonFormatException(reader.Path);
            var tag = await reader.ReadAsStringAsync().ConfigureAwait(false);
            var editor = Create(tag);
            if (editor == null)
                throw new EqValueEditorException("Unknown value editor: " + tag);
            while (await reader.ReadAsync().ConfigureAwait(false) && reader.TokenType != JsonToken.EndObject)
            {
                await editor.ReadOnePropFromJsonAsync(reader, reader.Value.ToString()).ConfigureAwait(false);
            }
            return editor;
        }

        #endregion
    }

    /// <summary>
    /// Editors looked up by Id (case-insensitive); FindByID gives null when none matches.
    /// </summary>
    public class ValueEditorList : Collection<ValueEditor>
    {
        public ValueEditor FindByID(string id)
        {
            foreach (var editor in this)
            {
                if (editor.Id.TextEq(id))
                    return editor;
            }
            return null;
        }

        public async Task WriteToJsonAsync(JsonWriter writer)
        {
            await writer.WriteStartArrayAsync().ConfigureAwait(false);
            foreach (var editor in this)
                await editor.WriteToJsonAsync(writer).ConfigureAwait(false);
            await writer.WriteEndArrayAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The reader is on the array's StartArray; an editor whose Id is already here is dropped.
        /// </summary>
        public async Task ReadFromJsonAsync(JsonReader reader)
        {
            if (reader.TokenType != JsonToken.StartArray)
                throw new BadJsonFormatException(reader.Path);
            while (await reader.ReadAsync().ConfigureAwait(false) && reader.TokenType != JsonToken.EndArray)
            {
                var editor = await ValueEditor.ReadFromJsonAsync(reader).ConfigureAwait(false);
                if (FindByID(editor.Id) == null)
                    Add(editor);
            }
        }
    }
}
