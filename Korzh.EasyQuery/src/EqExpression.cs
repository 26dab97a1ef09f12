using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Base of all query expressions: constants, attribute references, aggregate functions and sub
    /// queries. Each kind has a numeric tag (ExprTag) and an old class name; both are written with
    /// the expression so that readers can create the right subclass.
    /// </summary>
    public abstract class EqExpression
    {
        private static readonly List<IExpressionCreator> _creators = new List<IExpressionCreator>();

        private DataType _dataType = DataType.Unknown;
        private DataKind _kind = DataKind.Scalar;
        private string _value = "";

        protected string _text = "";

        protected EqExpression(DataModel model)
        {
            Model = model;
        }

        public DataModel Model { get; private set; }

        public abstract int Tag { get; }

        protected virtual string TagToOldClassName(int tag)
        {
            return ExprTag.TagToOldClassName(tag);
        }

        public virtual DataType DataType
        {
            get { return _dataType; }
            set { _dataType = value; }
        }

        public virtual DataKind Kind
        {
            get { return _kind; }
            set { _kind = value; }
        }

        public virtual bool IsAggregate => false;

        /// <summary>
        /// The model attribute the expression refers to (none in the base class).
        /// </summary>
        public virtual EntityAttr Attribute
        {
            get { return null; }
            set { }
        }

        /// <summary>
        /// Whether the expression holds a sub-query.
        /// </summary>
        public virtual bool HasSubQuery => false;

        /// <summary>
        /// Setting a different value raises ContentChange.
        /// </summary>
        public virtual string Value
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    _value = value;
                    OnContentChange(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The text shown for the value; setting a different text raises ContentChange.
        /// </summary>
        public virtual string Text
        {
            get { return _text; }
            set
            {
                if (_text != value)
                {
                    _text = value;
                    OnContentChange(EventArgs.Empty);
                }
            }
        }

        public event EventHandler ContentChange;

        protected virtual void OnContentChange(EventArgs e)
        {
            ContentChange?.Invoke(this, e);
        }

        /// <summary>
        /// Sets value and text without raising ContentChange.
        /// </summary>
        public virtual void SetContentSilent(string val, string txt)
        {
            _value = val;
            _text = txt;
        }

        #region Creation

        /// <summary>
        /// The last registered creator is asked first; the first non-null result wins.
        /// </summary>
        public static void RegisterCreator(IExpressionCreator creator)
        {
            lock (_creators)
            {
                _creators.Insert(0, creator);
            }
        }

        public static EqExpression Create(DataModel model, int tag)
        {
            lock (_creators)
            {
                foreach (var creator in _creators)
                {
                    var expr = creator.Create(model, tag);
                    if (expr != null) return expr;
                }
            }
            throw new EqExpressionException("Unknown expression tag: " + tag);
        }

        public static EqExpression CreateByClassName(DataModel model, string className)
        {
            lock (_creators)
            {
                foreach (var creator in _creators)
                {
                    var expr = creator.CreateByClassName(model, className);
                    if (expr != null) return expr;
                }
            }
            throw new EqExpressionException("Unknown expression class: " + className);
        }

        #endregion

        #region XML

        /// <summary>
        /// The reader is on the expression's element; the base reads the type, kind, value and
        /// text attributes.
        /// </summary>
        public virtual void LoadFromXmlReader(XmlReader reader)
        {
            while (reader.MoveToNextAttribute())
            {
                if (reader.Name.TextEq("type"))
                {
                    var dataType = reader.Value.StrToDataType();
                    if (dataType != DataType.Unknown) DataType = dataType;
                }
                else if (reader.Name.TextEq("kind"))
                    Kind = Utils.DataKindByName(reader.Value);
                else if (reader.Name.TextEq("value"))
                    _value = reader.Value;
                else if (reader.Name.TextEq("text"))
                    _text = reader.Value;
            }
        }

        public void SaveToXmlWriter(XmlWriter writer)
        {
            SaveToXmlWriter(writer, "Expr");
        }

        public virtual void SaveToXmlWriter(XmlWriter writer, string tagName)
        {
            WriteXmlTagStart(writer, tagName);
            writer.WriteAttributeString("type", DataType.ToString());
            writer.WriteAttributeString("kind", Kind.ToString());
            writer.WriteAttributeString("value", Value);
            writer.WriteAttributeString("text", Text);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Starts the element and writes the "class" attribute (the old class name) that readers
        /// use to create the expression.
        /// </summary>
        protected void WriteXmlTagStart(XmlWriter writer, string tagName)
        {
            writer.WriteStartElement(tagName);
            writer.WriteAttributeString("class", TagToOldClassName(Tag));
        }

        #endregion

        #region JSON dictionary

        public virtual void LoadFromJsonDict(JsonDict dict)
        {
        }

        /// <summary>
        /// Adds "typeName" (the old class name), then the subclass's own keys.
        /// </summary>
        public void SaveToJsonDict(JsonDict dict)
        {
            dict["typeName"] = TagToOldClassName(Tag);
            SaveToJsonDictCore(dict);
        }

        protected virtual void SaveToJsonDictCore(JsonDict dict)
        {
        }

        #endregion

        #region JSON

        /// <summary>
        /// Writes one object: "tag" first (the reader needs it to create the expression), then
        /// "dtype" and "kind", then the subclass's properties.
        /// </summary>
        public async Task WriteToJsonAsync(JsonWriter writer)
        {
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            await writer.WritePropertyNameAsync("tag").ConfigureAwait(false);
            await writer.WriteValueAsync(Tag).ConfigureAwait(false);
            await writer.WritePropertyNameAsync("dtype").ConfigureAwait(false);
            await writer.WriteValueAsync((int)DataType).ConfigureAwait(false);
            await writer.WritePropertyNameAsync("kind").ConfigureAwait(false);
            await writer.WriteValueAsync((int)Kind).ConfigureAwait(false);
            await WritePropertiesToJsonAsync(writer).ConfigureAwait(false);
            await writer.WriteEndObjectAsync().ConfigureAwait(false);
        }

        protected virtual Task WritePropertiesToJsonAsync(JsonWriter writer)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handles "dtype" and "kind"; other properties are skipped with their values.
        /// </summary>
        protected virtual async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName)
        {
            switch (propName)
            {
                case "dtype":
                    DataType = ((await reader.ReadAsInt32Async().ConfigureAwait(false)) ?? 0).IntToDataType();
                    break;
                case "kind":
                    Kind = (DataKind)((await reader.ReadAsInt32Async().ConfigureAwait(false)) ?? 0);
                    break;
                default:
                    await reader.SkipAsync().ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Reads an expression object written by WriteToJsonAsync. The reader must be on its
        /// StartObject and is left on its EndObject.
        /// </summary>
        public static async Task<EqExpression> ReadFromJsonAsync(DataModel model, JsonReader reader)
        {
            if (reader.TokenType != JsonToken.StartObject)
                throw new BadJsonFormatException(reader.Path);

            await reader.ReadAsync().ConfigureAwait(false);
            if (reader.TokenType != JsonToken.PropertyName || reader.Value.ToString() != "tag")
                throw new BadJsonFormatException(reader.Path);

            var tag = await reader.ReadAsInt32Async().ConfigureAwait(false);
            var expr = Create(model, tag ?? ExprTag.Unknown);
            while (await reader.ReadAsync().ConfigureAwait(false) && reader.TokenType != JsonToken.EndObject)
            {
                await expr.ReadOnePropFromJsonAsync(reader, reader.Value.ToString()).ConfigureAwait(false);
            }
            return expr;
        }

        #endregion
    }
}
