/*
 * Represents an aggregate call as an expression node that wraps one argument expression and a
 * function ID looked up in the model's AggrFunctions. Its data type, value and text are computed
 * from FuncId and the argument on every read rather than stored, and the Attribute, Value and Text
 * setters discard what they get. It persists in three forms: XML (func and distinct attributes
 * plus an "Arg" child), a JsonDict (func, distinct, arg) and streamed JSON. In streamed JSON,
 * ReadOnePropFromJsonAsync handles its three properties and hands any other to the base class.
 */
using System;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// An aggregate function (COUNT, SUM...) over one argument expression, e.g. SUM(Order.Amount).
    /// </summary>
    public class AggrFuncExpr : EqExpression
    {
        /// <summary>
        /// Only the Argument setter raises a content change. The constructor and the loaders assign
        /// this field directly, so they notify nothing.
        /// </summary>
        private EqExpression _argument;

        public AggrFuncExpr(DataModel model) : base(model)
        {
        }

        public AggrFuncExpr(DataModel model, string funcId, EqExpression argument) : base(model)
        {
            FuncId = funcId;
            _argument = argument;
        }

        public override int Tag => ExprTag.AggregateFunction;

        public override bool IsAggregate => true;

        public string FuncId { get; set; }

        /// <summary>
        /// The model's function with FuncId, or null when the model lacks it.
        /// </summary>
        public AggrFunction Function
        {
            // Also null when Model is null. The setter keeps only the function's ID, and a null
            // function clears FuncId.
            get { return Model?.AggrFunctions.FindByID(FuncId); }
            set { FuncId = value?.ID; }
        }

        public EqExpression Argument
        {
            get { return _argument; }
            set
            {
                _argument = value;
                // Reports the change through OnContentChange; code that writes _argument directly
                // skips this notice.
                OnContentChange(EventArgs.Empty);
            }
        }

        public bool Distinct { get; set; }

        public bool IsDistinct => Distinct;

        /// <summary>
        /// The attribute that the function aggregates.
        /// </summary>
        public override EntityAttr Attribute
        {
            get { return Argument?.Attribute; }
            // Ignored: the attribute always comes from the argument.
            set { }
        }

        /// <summary>
        /// Counts are Int64; other functions take the argument's type.
        /// </summary>
        public override DataType DataType
        {
            get
            {
                // "COUNT" or "CNTDST" gives Int64 whatever the argument is; for example, COUNT
                // over a date attribute is still Int64. Any other function takes the argument's
                // type, or the base type when there is no argument.
                if (FuncId.TextEq("COUNT") || FuncId.TextEq("CNTDST"))
                    return DataType.Int64;
                return _argument != null ? _argument.DataType : base.DataType;
            }
            set { base.DataType = value; }
        }

        public override string Value
        {
            // For example, FuncId "SUM" with an argument whose value is "Order.Amount" gives
            // "SUM(Order.Amount)"; with no argument it gives "SUM()".
            get { return FuncId + "(" + (_argument != null ? _argument.Value : "") + ")"; }
            set { }
        }

        public override string Text
        {
            // Uses the model function's caption when the function is found, else the raw FuncId,
            // followed by " of " and the argument's text.
            get { return (Function?.Caption ?? FuncId) + " of " + (_argument != null ? _argument.Text : ""); }
            set { }
        }

        public override void LoadFromXmlReader(XmlReader reader)
        {
            // Attributes are read first. MoveToElement then returns the reader to the element
            // itself so that IsEmptyElement and Depth describe it.
            while (reader.MoveToNextAttribute())
            {
                if (reader.Name.TextEq("func"))
                    FuncId = reader.Value;
                else if (reader.Name.TextEq("distinct"))
                    Distinct = reader.Value.SafeParseBool();
            }
            reader.MoveToElement();
            if (reader.IsEmptyElement) return;
            int depth = reader.Depth;
            // Only direct children (depth + 1) become the argument; if there are several, the last
            // one wins.
            while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth + 1)
                {
                    // Read before loading, because the child's loader moves the reader and
                    // IsEmptyElement would then no longer describe the child.
                    bool empty = reader.IsEmptyElement;
                    // The argument's class comes from the child's "class" attribute, falling back
                    // to "type".
                    _argument = CreateByClassName(Model, reader.GetAttribute("class") ?? reader.GetAttribute("type"));
                    _argument.LoadFromXmlReader(reader);
                    if (!empty)
                    {
                        // Skips forward to the child's end tag if its loader stopped inside it;
                        // the outer loop's Read then moves past that tag. An empty child has no
                        // end tag, so this is not done for it.
                        while (!(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth + 1) && reader.Read()) { }
                    }
                }
            }
        }

        public override void SaveToXmlWriter(XmlWriter writer, string tagName)
        {
            WriteXmlTagStart(writer, tagName);
            writer.WriteAttributeString("func", FuncId);
            if (Distinct)
                writer.WriteAttributeString("distinct", "true");
            // Distinct is written only when true, and the argument is written as an "Arg" child
            // only when present.
            _argument?.SaveToXmlWriter(writer, "Arg");
            writer.WriteEndElement();
        }

        public override void LoadFromJsonDict(JsonDict dict)
        {
            object obj;
            if (dict.TryGetValue("func", out obj) && obj != null)
                FuncId = obj.ToString();
            if (dict.TryGetValue("distinct", out obj) && obj != null)
                Distinct = obj.ToString().SafeParseBool();
            JsonDict argDict;
            // The argument is replaced only when "arg" is a JsonDict that carries a typeName;
            // otherwise _argument keeps its current value.
            if (dict.TryGetValue("arg", out obj) && (argDict = obj as JsonDict) != null && argDict.TryGetValue("typeName", out obj))
            {
                _argument = CreateByClassName(Model, obj.ToString());
                _argument.LoadFromJsonDict(argDict);
            }
        }

        protected override void SaveToJsonDictCore(JsonDict dict)
        {
            dict["func"] = FuncId;
            // Unlike the XML and streamed JSON writers, this one writes distinct even when false.
            dict["distinct"] = Distinct;
            if (_argument != null)
            {
                var argDict = new JsonDict();
                _argument.SaveToJsonDict(argDict);
                dict["arg"] = argDict;
            }
        }

        protected override async Task WritePropertiesToJsonAsync(JsonWriter writer)
        {
            await writer.WritePropertyNameAsync("func").ConfigureAwait(false);
            await writer.WriteValueAsync(FuncId).ConfigureAwait(false);
            if (Distinct)
            {
                await writer.WritePropertyNameAsync("distinct").ConfigureAwait(false);
                await writer.WriteValueAsync(true).ConfigureAwait(false);
            }
            if (_argument != null)
            {
                await writer.WritePropertyNameAsync("arg").ConfigureAwait(false);
                await _argument.WriteToJsonAsync(writer).ConfigureAwait(false);
            }
        }

        protected override async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName)
        {
            switch (propName)
            {
                case "func":
                    FuncId = await reader.ReadAsStringAsync().ConfigureAwait(false);
                    break;
                case "distinct":
                    // A null boolean counts as false.
                    Distinct = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)) ?? false;
                    break;
                case "arg":
                    // Moves onto the argument's first token before the static reader parses it.
                    await reader.ReadAsync().ConfigureAwait(false);
                    _argument = await ReadFromJsonAsync(Model, reader).ConfigureAwait(false);
                    break;
                default:
                    await base.ReadOnePropFromJsonAsync(reader, propName).ConfigureAwait(false);
                    break;
            }
        }
    }
}
