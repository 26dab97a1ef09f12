/*
 * Represents a sub-query used as an expression value and stores it in Value. Value holds query
 * JSON in Content form, or raw SQL text when IsPlainSql is set. Every loader (XML, JSON dictionary
 * and streaming JSON) parses incoming query markup through a fresh Query from CreateQuery and
 * saves it again as JSON. The Query property parses Value on each read and serializes on each
 * write. The savers choose between the SQL form and the query form by IsPlainSql.
 */
using System;
using System.Xml;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Query (sub-query) embedded in the data model
    /// </summary>
    public class QueryExpr : EqExpression
    {
        private DataType _dataType;

        /// <summary>
        /// Constructor initializes data model.
        /// </summary>
        public QueryExpr(DataModel model) : base(model)
        {
        }

        #region Properties

        public override int Tag => ExprTag.Query;

        protected override string TagToOldClassName(int tag)
        {
            return ExprTag.TagToOldClassName(tag);
        }

        /// <summary>
        /// Type of the data model element
        /// </summary>
        public override DataKind Kind => DataKind.Query;

        public override DataType DataType
        {
            get => _dataType;
            set
            {
                if (_dataType != value)
                {
                    _dataType = value;
                }
            }
        }

        /// <summary>
        /// Set when the XML held an SQL element and no query markup, or the JSON an "sql" property,
        /// in which case Value keeps raw SQL text rather than query JSON.
        /// </summary>
        public bool IsPlainSql { get; private set; }

        /// <summary>
        /// Returns new query component to lazy-load it from value
        /// </summary>
        protected virtual Query CreateQuery()
        {
            // Passes null to the model's factory; every caller in this class clears the new
            // query's ID afterwards.
            return Model.CreateQuery(null);
        }

        /// <summary>
        /// Parsed value of Query component in JSON format
        /// </summary>
        public Query Query
        {
            get
            {
                // A new Query is built on every read, so edits to the returned object do not reach
                // Value unless it is assigned back through the setter.
                Query query = this.CreateQuery();
                query.ID = null;
                // An empty Value yields a blank query instead of a parse attempt.
                if (!string.IsNullOrEmpty(Value))
                    query.LoadFromJsonString(Value, QueryReadWriteOptions.All);
                return query;
            }
            set
            {
                // This setter is the only place that clears IsPlainSql; assigning null stores an
                // empty Value.
                IsPlainSql = false;
                if (value != null)
                    this.Value = value.SaveToJsonString(QueryReadWriteOptions.Content);
                else
                    this.Value = "";
            }
        }

        #endregion

        #region Serialize methods

        public override void LoadFromXmlReader(XmlReader reader)
        {
            while (reader.MoveToNextAttribute())
            {
                if (Utils.TextEq(reader.Name, "text"))
                    Text = reader.Value;
                else if (Utils.TextEq(reader.Name, "type"))
                {
                    // A type of CONST leaves DataType unchanged.
                    if (reader.Value != "CONST")
                        DataType = CommonExtensions.StrToDataType(reader.Value);
                }
            }

            reader.MoveToElement();
            // A self-closing element has no content to read.
            if (reader.IsEmptyElement) return;

            string metaDataStr = null;
            string sqlText = null;

            while (reader.Read())
            {
                // CDATA content is taken as query XML; a plain text node is too, with its line
                // feeds widened to CR LF.
                if (reader.NodeType == XmlNodeType.CDATA)
                {
                    metaDataStr = reader.Value;
                    continue;
                }
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (Utils.TextEq(reader.Name, "query"))
                    {
                        // ReadOuterXml consumes the whole element and leaves the reader on the
                        // following node; if that is this expression's end tag, reading stops
                        // here.
                        metaDataStr = reader.ReadOuterXml();
                        if (reader.NodeType == XmlNodeType.EndElement)
                            break;
                        continue;
                    } 
                    if (Utils.TextEq(reader.Name, "SQL"))
                    {
                        // The SQL element's inner XML, markup included, becomes the SQL text.
                        sqlText = reader.ReadInnerXml();
                        if (reader.NodeType == XmlNodeType.EndElement)
                            break;
                        continue;
                    }
                 } 
                else if (reader.NodeType == XmlNodeType.Text)
                    metaDataStr = reader.Value.Replace("\n", "\r\n");
                else if (reader.NodeType == XmlNodeType.EndElement)
                    break;
            }

            // Query markup takes precedence over an SQL element when both are present.
            if (metaDataStr != null)
            {
                var query = CreateQuery();
                query.ID = null;
                query.LoadFromXmlString(metaDataStr, QueryReadWriteOptions.All);
                // .Result blocks until the async JSON save completes.
                Value = query.SaveToJsonStringAsync(QueryReadWriteOptions.Content).Result;
            }
            else if (sqlText != null)
            {
                Value = sqlText;
                IsPlainSql = true;
            }
        }

        public override void SaveToXmlWriter(XmlWriter writer, string tagName)
        {
            WriteXmlTagStart(writer, tagName);
                // DataType is written with its enum name.
                writer.WriteAttributeString("type", DataType.ToString());
                writer.WriteAttributeString("text", Text);
                if (IsPlainSql)
                {
                    // Written back as read: Value holds the SQL element's inner XML.
                    writer.WriteStartElement("SQL");
                        writer.WriteRaw(Value);
                }
                else
                {
                    WriteXmlTagStart(writer, "query");
                        Query?.SaveToXmlWriter(writer, QueryReadWriteOptions.Content);
                }
                // Closes whichever of the SQL or query elements was opened; the next call closes
                // the outer tag.
                writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public override void LoadFromJsonDict(JsonDict dict)
        {
            foreach(var pair in dict)
            {
                // Keys are compared with Utils.TextEq; unrecognized keys are ignored.
                if (Utils.TextEq(pair.Key, "dataType"))
                {
                    DataType = CommonExtensions.StrToDataType(pair.Value.ToString());
                }
                else if (Utils.TextEq(pair.Key, "value"))
                {
                    var query = CreateQuery();
                    query.ID = null;
                    // The value is read as a nested JSON dictionary and saved again as query JSON
                    // text.
                    query.LoadFromJsonDict(pair.Value as JsonDict);
                    Value = query.SaveToJsonStringAsync(QueryReadWriteOptions.Content).Result;
                }
                else if (Utils.TextEq(pair.Key, "sql"))
                {
                    Value = pair.Value.ToString();
                    IsPlainSql = true;
                }
                else if (Utils.TextEq(pair.Key, "text"))
                {
                    // A nested object under text yields an empty Text.
                    if (!(pair.Value is JsonDict))
                        Text = pair.Value.ToString();
                    else
                        Text = "";
                }
            }
        }

        protected override void SaveToJsonDictCore(JsonDict dict)
        {
            dict.Add("dataType", DataType.ToString());
            // In SQL mode the raw text goes under sql and Value is not parsed.
            if (IsPlainSql)
            {
                dict.Add("sql", Value);
                dict.Add("text", _text);
                return;
            }

            var query = CreateQuery();
            query.ID = null;
            // Value is parsed and saved again as a dictionary, so the output nests the query as an
            // object rather than a string.
            query.LoadFromJsonStringAsync(Value, QueryReadWriteOptions.All).Wait();
          
            var queryDict = query.SaveToJsonDict();

            dict.Add("value", queryDict);
            dict.Add("text", _text);
        }

        protected override async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName)
        {
            switch (propName)
            {
                case "dtype":
                    // dtype holds the enum's integer value; a JSON null makes k.Value throw
                    // InvalidOperationException.
                    int? k = await reader.ReadAsInt32Async();
                    DataType = (DataType) k.Value;
                    break;
                case "txt":
                    string str = await reader.ReadAsStringAsync();
                    Text = str;
                    break;
                case "sql":
                    Value = await reader.ReadAsStringAsync();
                    IsPlainSql = true;
                    break;
                case "query":
                    var query = CreateQuery();
                    query.ID = null;
                    // Advances from the property name to its value before the query reads it.
                    await reader.ReadAsync();
                    await query.ReadFromJsonAsync(reader, QueryReadWriteOptions.All);
                    Value = await query.SaveToJsonStringAsync(QueryReadWriteOptions.Content);
                    break;
                default:
                    await base.ReadOnePropFromJsonAsync(reader, propName);
                    break;
            }
        }

        protected override async Task WritePropertiesToJsonAsync(JsonWriter writer)
        {
            await writer.WritePropertyNameAsync("dtype");
            // Boxed to object; ReadOnePropFromJsonAsync reads it back as an integer under dtype.
            await writer.WriteValueAsync((object)DataType);
            await writer.WritePropertyNameAsync("txt");
            await writer.WriteValueAsync(this._text);
            if (IsPlainSql)
            {
                await writer.WritePropertyNameAsync("sql");
                await writer.WriteValueAsync(Value);
                return;
            }
            await writer.WritePropertyNameAsync("query");
            // The Query getter parses Value again here and writes the result straight into the
            // stream.
            await this.Query.WriteToJsonAsync(writer, QueryReadWriteOptions.Content);
        }

        #endregion
    }
}
