/*
 * Describes one query parameter, with its id, caption, data type, string value, editor id and a
 * flag for whether the builder generated it. It converts that data to and from XML attributes, a
 * JsonDict, and a compact JSON form with short keys. QueryParamList is a collection keyed by id
 * that silently ignores any add whose id is already present. It also generates unique ids, finds
 * "@name" placeholders in expression text, and removes generated entries between builds. Setting
 * Id also resets Caption, so the order in which a loader assigns fields decides which caption
 * survives.
 */
using System;
using System.Xml;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Collections;

namespace Korzh.EasyQuery {
    public class QueryParam {
        
        /// <summary>
        /// A changed id overwrites Caption with the id itself, through GetFriendlyName, which
        /// returns the id unchanged.
        /// </summary>
        public string Id {
            get => _id;
            set {
                if (_id != value) {
                    _id = value;
                    Caption = GetFriendlyName(_id);
                }
            }
        }

        public string Caption { get; set; }

        public DataType DataType { get; set; }

        public string Value {
            get { return _value; }
            set { _value = value; }
        }

        public string EditorId { get; set; }

        /// <summary>
        /// Set only by constructors and CopyFrom. QueryParamList.ClearGeneratedParams removes
        /// entries for which this is true.
        /// </summary>
        public bool IsGenerated => _generated;

        [NonSerialized]
        private string _id;

        [NonSerialized]
        private string _value;

        [NonSerialized]
        private bool _generated;

        public QueryParam() {
            _id = "";
            DataType = DataType.String;
            Caption = "Param";
        }

        public QueryParam(QueryParam src) {
            // Id is assigned before Caption, because the Id setter would otherwise replace the
            // copied caption.
            Id = src.Id;
            Caption = src.Caption;
            DataType = src.DataType;
            EditorId = src.EditorId;
            _generated = src.IsGenerated;
            Value = src.Value;
        }

        public QueryParam(string id, DataType dataType, string value, bool generated) {
            Id = id;
            DataType = dataType;
            Value = value;
            _generated = generated;
        }
        
        private string GetFriendlyName(string ident) {
            return ident;
        }

        /// <summary>
        /// Converts the string value by data type. Integer types use SafeParseInt, and Bool uses
        /// SafeParseBool. Float, Currency and BCD use double.TryParse; if parsing fails, the
        /// original string is returned, so "abc" stays "abc". Date and time types are read from the
        /// internal format.
        /// </summary>
        public object ValueAsObject {
            get {
                object result = Value;
                switch (this.DataType) {
                    case DataType.Byte:
                    case DataType.Word:
                    case DataType.Int32:
                    case DataType.Int64:
                    case DataType.Autoinc:
                        result = Utils.SafeParseInt(Value);
                        break;
                    case DataType.Bool:
                        result = Utils.SafeParseBool(Value);
                        break;
                    case DataType.Float:
                    case DataType.Currency:
                    case DataType.BCD: {
                        double dbl = 0;
                        if (double.TryParse(Value, out dbl))
                            result = dbl;
                        break;
                    }
                    case DataType.Date:
                    case DataType.Time:
                    case DataType.DateTime:
                        result = Utils.InternalFormatToDateTime(Value, DataType);
                        break;
                    default:
                        result = Value;
                        break;
                }
                return result;
            }
        }

        /// <summary>
        /// Reads every attribute of the current element. Unknown attribute names are ignored.
        /// </summary>
        public void LoadFromXmlReader(XmlReader reader) {
            while (reader.MoveToNextAttribute()) {
                CoreReadXmlAttribute(reader.LocalName, reader.Value);
            }
        }

        protected virtual void CoreReadXmlAttribute(string attrName, string attrValue) {
            if (attrName.TextEq("id")) {
                // Writes the field directly and bypasses the Id setter, so a caption attribute is
                // kept whatever the attribute order.
                _id = attrValue;
            }
            else if (attrName.TextEq("dataType")) {
                this.DataType = attrValue.StrToDataType();
            }
            else if (attrName.TextEq("caption")) {
                this.Caption = attrValue;
            }
            else if (attrName.TextEq("value")) {
                this._value = attrValue;
            }
        }

        public void SaveToXmlWriter(XmlWriter writer) {

            writer.WriteStartElement("Param");

            writer.WriteAttributeString("id", this.Id);
            writer.WriteAttributeString("dataType", DataType.ToString());
            writer.WriteAttributeString("caption", this.Caption);
            writer.WriteAttributeString("value", this.Value);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Uses the long key names and the data type's enum name. The editor is looked up in the
        /// model and embedded as a whole, not just by id.
        /// </summary>
        public JsonDict SaveToJsonDict(DataModel model) {
            var result = new JsonDict();
            
            result.Add("id", this.Id);
            result.Add("dataType", DataType.ToString());
            result.Add("caption", this.Caption);
            result.Add("value", this.Value);

            if (EditorId != null) {
                var editorJsonDict = model.Editors.FindByID(EditorId).SaveToJsonDict();
                result.Add("editor", editorJsonDict);
            }

            return result;
        }

        public void LoadFromJsonDict(JsonDict paramDict) {
            object val;
            // The id is read before the caption so that a stored caption replaces the one the Id
            // setter derives from the id.
            if (paramDict.TryGetValue("id", out val)) {
                Id = val.ToString();
            }

            if (paramDict.TryGetValue("caption", out val)) {
                Caption = val.ToString();
            }

            if (paramDict.TryGetValue("dataType", out val)) {
                // Parses the enum name ignoring case. An unknown name makes Enum.Parse throw.
                DataType = (DataType)Enum.Parse(typeof(DataType), val.ToString(), true);
            }

            if (paramDict.TryGetValue("value", out val)) {
                Value = val.ToString();
            }
        }

        /// <summary>
        /// Id is assigned before Caption for the same reason as in the copy constructor. EditorId
        /// is left as it is.
        /// </summary>
        public void CopyFrom(QueryParam param) {
            Id = param.Id;
            DataType = param.DataType;
            _generated = param.IsGenerated;
            Caption = param.Caption;
            Value = param.Value;
            return;
        }

        /// <summary>
        /// Writes only the properties. The caller opens and closes the JSON object. The short keys
        /// and the integer data type must match what ReadFromJsonAsync expects.
        /// </summary>
        internal async Task WriteToJsonAsync(JsonWriter writer) {
            await writer.WritePropertyNameAsync("id");
                await writer.WriteValueAsync(Id);
            await writer.WritePropertyNameAsync("dt");
                await writer.WriteValueAsync((int)DataType);
            await writer.WritePropertyNameAsync("cptn");
                await writer.WriteValueAsync(Caption);
            await writer.WritePropertyNameAsync("val");
                await writer.WriteValueAsync(Value);

            if (EditorId != null) {
                await writer.WritePropertyNameAsync("edtr");
                await writer.WriteValueAsync(EditorId);
            }
        }

        /// <summary>
        /// Expects the reader to be on the object's StartObject token. Each loop step lands on a
        /// property name, and the ReadAs call moves to its value. Unknown properties are skipped.
        /// An "id" that comes after "cptn" replaces that caption.
        /// </summary>
        internal async Task ReadFromJsonAsync(JsonReader reader) {
            if (reader.TokenType != JsonToken.StartObject)
                throw new BadJsonFormatException(reader.Path);
            while (await reader.ReadAsync() && reader.TokenType != JsonToken.EndObject) {
                switch (reader.Value.ToString()) {
                    case "id":
                        Id = await reader.ReadAsStringAsync();
                        break;
                    case "dt":
                        DataType = ((int)await reader.ReadAsInt32Async()).IntToDataType();
                        break;
                    case "cptn":
                        Caption = await reader.ReadAsStringAsync();
                        break;
                    case "val":
                        Value = await reader.ReadAsStringAsync();
                        break;
                    case "edtr":
                        EditorId = await reader.ReadAsStringAsync();
                        break;
                    default:
                        await reader.SkipAsync();
                        break;
                }
            }
        }
    }

    public class QueryParamList : Collection<QueryParam> {

        /// <summary>
        /// Counter behind "Param0", "Param1" and so on. It is used only when no id base is given.
        /// </summary>
        private int _lastParamNum;

        public void ResetParamIdGenerator() {
            _lastParamNum = 0;
        }

        /// <summary>
        /// The ID of the number-th value of a list parameter (0 = a single value).
        /// </summary>
        public string GenNextParamId(string paramIdBase, int number, out string suffix) {
            return GenNextParamId(number > 0 ? paramIdBase + "_" + number : paramIdBase, out suffix);
        }

        /// <summary>
        /// Tries the base name first, then appends 2, 3 and so on until no entry has that id. For
        /// example, with "Param0" taken, an empty base yields "Param02" and the suffix "2".
        /// </summary>
        public string GenNextParamId(string paramIdBase, out string suffix) {

            string baseName = !string.IsNullOrEmpty(paramIdBase) ? paramIdBase.StrToIdentifier() : "Param" + _lastParamNum++;

            int cnt = 1;
            string resName = baseName;
            while (IndexById(resName) >= 0) {
                cnt++;
                resName = baseName + cnt;
            }
            suffix = cnt > 1 ? cnt.ToString() : "";
            return resName;
        }

        public void ExtractFromExpr(string expr) {
          
            var paramsRX = @"@\b\w+\b";
            var matches = Regex.Matches(expr, paramsRX);
            foreach (var m in matches) {
                var prm = new QueryParam(((Match)m).Value.Substring(1), DataType.Unknown, "", false);
                this.Add(prm);
            }
        }

        public void ClearGeneratedParams() {
            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = Count - 1; i >= 0; i--) {
                if (this[i].IsGenerated) {
                    this.RemoveAt(i);
                }
            }
        }

        public int IndexById(string paramId) {

            for (int i = 0; i < Count; i++) {
                if (this[i].Id.TextEq(paramId)) {
                    return i;
                }
            }
            return -1;
        }

        public QueryParam FindById(string paramId) {
            var index = IndexById(paramId);
            return index >= 0 ? this[index] : null;
        }

        /// <summary>
        /// Add and Insert both go through here, so an item whose id is already present is dropped
        /// without an error.
        /// </summary>
        protected override void InsertItem(int index, QueryParam item) {
            if (IndexById(item.Id) < 0)
                base.InsertItem(index, item);
        }
        
        /// <summary>
        /// Clears the list, then reads Param elements until the first end-element node.
        /// SaveToXmlWriter writes each Param with attributes only, so it is self-closing, and that
        /// node is the closing of Params.
        /// </summary>
        public void LoadFromXmlReader(XmlReader reader) {
            
            this.Clear();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.LocalName.TextEq("Param"))
                    {
                        var prm = new QueryParam();
                        prm.LoadFromXmlReader(reader);
                        this.Add(prm);
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            }
        }

        public void SaveToXmlWriter(XmlWriter writer) {
            writer.WriteStartElement("Params");

            foreach (var prm in this) {
                prm.SaveToXmlWriter(writer);
            }

            writer.WriteEndElement();
        }        
              
        public void LoadFromJsonDict(IEnumerable paramList) {
            foreach (JsonDict itmDict in paramList) {
                var param = new QueryParam();
                param.LoadFromJsonDict(itmDict);
                this.Add(param);
            }
        }

        public IEnumerable SaveToJsonDict(DataModel model) {
            var result = new List<Object>();
            foreach (var prm in this) {
                var param = prm.SaveToJsonDict(model);
                result.Add(param);
            }
            return result;
        }

        /// <summary>
        /// A parameter id that is not yet present is added as a full copy. For an id already
        /// present, only the value is taken over, and its data type and caption stay as they were.
        /// </summary>
        public void CopyFrom(QueryParamList prms, bool clearFirst = false) {
            if (clearFirst) {
                Clear();
            }
            foreach (var prm in prms) {
                var myParam = FindById(prm.Id);
                if (myParam == null) {
                    myParam = new QueryParam();                    
                    myParam.CopyFrom(prm);
                    Add(myParam);
                }
                else {
                    myParam.Value = prm.Value;
                }
            }
        }

        public async Task WriteToJsonAsync(JsonWriter writer) {
            await writer.WriteStartArrayAsync();
            foreach (var prm in this) {
                await writer.WriteStartObjectAsync();
                await prm.WriteToJsonAsync(writer);
                await writer.WriteEndObjectAsync();
            }
            await writer.WriteEndArrayAsync();
        }

        /// <summary>
        /// Expects the reader to be on StartArray, and adds each object in turn to the existing
        /// entries without clearing them first. ReadAsync moves onto each StartObject before the
        /// parameter reads it.
        /// </summary>
        public async Task ReadFromJsonAsync(JsonReader reader) {
            if (reader.TokenType != JsonToken.StartArray)
                throw new BadJsonFormatException(reader.Path);
            while (await reader.ReadAsync() && reader.TokenType != JsonToken.EndArray) {
                var param = new QueryParam();
                await param.ReadFromJsonAsync(reader);
                Add(param);
            }
        }
    }

}
