/*
 * Holds one aggregate function of a model (an ID, a caption, an SQL template and an enabled flag)
 * and moves it to and from XML and JSON. XML uses full attribute names and writes the enabled flag
 * only when it is false. JSON uses a short caption key and carries no enabled flag, so a JSON read
 * leaves Enabled as it was.
 */
namespace Korzh.EasyQuery
{
    /// <summary>
    /// Raised when the aggregate function list changes.
    /// </summary>
    public delegate void AggrFuncListChangedEventHandler(object sender, System.EventArgs e);
}

namespace Korzh.EasyQuery
{
    using System.Threading.Tasks;
    using System.Xml;
    using Newtonsoft.Json;

    /// <summary>
    /// An aggregate function of the model, e.g. ID "SUM" with the SQL template "SUM({expr1})".
    /// </summary>
    public class AggrFunction
    {
        /// <summary>
        /// Used before a load call fills the properties; Enabled starts as true.
        /// </summary>
        public AggrFunction()
        {
        }

        public AggrFunction(string id, string caption, string sqlExpr)
        {
            ID = id;
            Caption = caption;
            SqlExpr = sqlExpr;
        }

        public string ID { get; set; }

        public string Caption { get; set; }

        /// <summary>
        /// The SQL template; "{expr1}" stands for the argument.
        /// </summary>
        public string SqlExpr { get; set; }

        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Reads only the attributes of the current element and does not move the reader past it. A
        /// missing "enabled" attribute means true, so files that leave it out load as enabled.
        /// </summary>
        public void LoadFromXmlReader(XmlReader reader)
        {
            ID = reader.GetAttribute("id");
            Caption = reader.GetAttribute("caption");
            SqlExpr = reader.GetAttribute("sql");
            Enabled = reader.GetAttribute("enabled") == null || reader.GetAttribute("enabled").SafeParseBool();
        }

        public void SaveToXmlWriter(XmlWriter writer)
        {
            writer.WriteStartElement("AggrFunction");
            writer.WriteAttributeString("id", ID);
            writer.WriteAttributeString("caption", Caption);
            writer.WriteAttributeString("sql", SqlExpr);
            // Enabled is written only when false, which matches the loader's default of true.
            if (!Enabled)
                writer.WriteAttributeString("enabled", "false");
            writer.WriteEndElement();
        }

        internal async Task WriteToJsonAsync(JsonWriter writer, ModelReadWriteOptions rwOptions)
        {
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            await writer.WritePropertyNameAsync("id").ConfigureAwait(false);
            await writer.WriteValueAsync(ID).ConfigureAwait(false);
            await writer.WritePropertyNameAsync("cptn").ConfigureAwait(false);
            await writer.WriteValueAsync(Caption).ConfigureAwait(false);
            await writer.WritePropertyNameAsync("sql").ConfigureAwait(false);
            await writer.WriteValueAsync(SqlExpr).ConfigureAwait(false);
            await writer.WriteEndObjectAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The reader is on the function's StartObject and is left on its EndObject.
        /// </summary>
        internal async Task ReadFromJsonAsync(JsonReader reader)
        {
            if (reader.TokenType != JsonToken.StartObject)
                throw new BadJsonFormatException(reader.Path);
            // Each pass reads one property name, and the loop ends on the object's EndObject or
            // when input runs out.
            while (await reader.ReadAsync().ConfigureAwait(false) && reader.TokenType != JsonToken.EndObject)
            {
                switch (reader.Value.ToString())
                {
                    case "id":
                        ID = await reader.ReadAsStringAsync().ConfigureAwait(false);
                        break;
                    case "cptn":
                        Caption = await reader.ReadAsStringAsync().ConfigureAwait(false);
                        break;
                    case "sql":
                        SqlExpr = await reader.ReadAsStringAsync().ConfigureAwait(false);
                        break;
                    default:
                        // An unknown property is skipped together with its whole value, even a
                        // nested object or array, so the keys after it are still read correctly.
                        await reader.SkipAsync().ConfigureAwait(false);
                        break;
                }
            }
        }
    }
}
