/*
 * Holds a query's SQL options and converts them to and from XML and JSON. Every reader passes each
 * name/value pair through SetOption, which matches names case-insensitively and ignores unknown
 * ones. The writers emit only the four options. IsParamMode, Query and QueryParams are never
 * persisted; CopyFrom is the only member here that carries them over.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Newtonsoft.Json;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// The SQL options of a query (DISTINCT, TOP, LIMIT, lazy joins), kept with the query under
    /// "Options", and the state a sub-query needs while its SQL is built.
    /// </summary>
    public class SqlExtras
    {
        public bool SelectDistinct { get; set; }

        public string SelectTop { get; set; } = "";

        public string LimitClause { get; set; } = "";

        public bool LazyJoins { get; set; }

        public bool IsParamMode { get; set; }

        public DbQuery Query { get; set; }

        public QueryParamList QueryParams { get; set; }

        public void CopyFrom(SqlExtras source)
        {
            SelectDistinct = source.SelectDistinct;
            SelectTop = source.SelectTop;
            LimitClause = source.LimitClause;
            LazyJoins = source.LazyJoins;
            IsParamMode = source.IsParamMode;
            Query = source.Query;
            QueryParams = source.QueryParams;
        }

        /// <summary>
        /// An unknown name is ignored. For the two text options, a null value becomes an empty
        /// string. The two flags go through SafeParseBool.
        /// </summary>
        private void SetOption(string name, string value)
        {
            if (name.TextEq("SelectDistinct")) SelectDistinct = value.SafeParseBool();
            else if (name.TextEq("SelectTop")) SelectTop = value ?? "";
            else if (name.TextEq("LimitClause")) LimitClause = value ?? "";
            else if (name.TextEq("LazyJoins")) LazyJoins = value.SafeParseBool();
        }

        /// <summary>
        /// The reader is on the options element; it is left on its end.
        /// </summary>
        public void LoadOptionsFromXmlReader(XmlReader reader)
        {
            // An empty options element has no end tag to stop at, so reading on would consume the
            // nodes after it; returning here leaves the reader on it.
            if (reader.IsEmptyElement) return;
            int depth = reader.Depth;
            // The loop ends only at the end tag at the options element's own depth, so end tags of
            // the option children don't stop it early.
            while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
            {
                // Each child element is one option, named by its tag, with its content as the
                // value.
                if (reader.NodeType == XmlNodeType.Element)
                    SetOption(reader.Name, reader.GetElementContentAsString());
            }
        }

        public void SaveToXmlWriter(XmlWriter writer, string tag)
        {
            writer.WriteStartElement(tag);
            // bool.ToString writes "True" or "False" here, whereas the JSON writer emits real
            // booleans.
            writer.WriteElementString("SelectDistinct", SelectDistinct.ToString());
            writer.WriteElementString("SelectTop", SelectTop);
            writer.WriteElementString("LimitClause", LimitClause);
            writer.WriteElementString("LazyJoins", LazyJoins.ToString());
            writer.WriteEndElement();
        }

        /// <summary>
        /// The reader is on the start of the options object; it is left on its end.
        /// </summary>
        public async Task ReadFromJsonAsync(JsonReader reader, CancellationToken ct = default)
        {
            // The caller must already have the reader on the options' StartObject; any other token
            // is rejected with the reader's path.
            if (reader.TokenType != JsonToken.StartObject)
                throw new BadJsonFormatException(reader.Path);

            // The loop runs only while the next token is a property name, so it stops on the
            // object's EndObject and leaves the reader there.
            while (await reader.ReadAsync(ct).ConfigureAwait(false) && reader.TokenType == JsonToken.PropertyName)
            {
                var name = reader.Value.ToString();
                await reader.ReadAsync(ct).ConfigureAwait(false);
                // With the invariant culture, a JSON boolean becomes "True" or "False" and a
                // number becomes culture-neutral text. A JSON null gives an empty string.
                SetOption(name, Convert.ToString(reader.Value, System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public async Task WriteToJsonAsync(JsonWriter writer, CancellationToken ct = default)
        {
            await writer.WriteStartObjectAsync(ct).ConfigureAwait(false);
            // The property names are camelCase, and SetOption matches names case-insensitively, so
            // they read back.
            await writer.WritePropertyNameAsync("selectDistinct", ct).ConfigureAwait(false);
            await writer.WriteValueAsync(SelectDistinct, ct).ConfigureAwait(false);
            await writer.WritePropertyNameAsync("selectTop", ct).ConfigureAwait(false);
            await writer.WriteValueAsync(SelectTop, ct).ConfigureAwait(false);
            await writer.WritePropertyNameAsync("limitClause", ct).ConfigureAwait(false);
            await writer.WriteValueAsync(LimitClause, ct).ConfigureAwait(false);
            await writer.WritePropertyNameAsync("lazyJoins", ct).ConfigureAwait(false);
            await writer.WriteValueAsync(LazyJoins, ct).ConfigureAwait(false);
            await writer.WriteEndObjectAsync(ct).ConfigureAwait(false);
        }
    }
}
