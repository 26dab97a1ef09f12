/*
 * Describes a parameter's choices as a list of text/value pairs or as a connection-string id plus
 * SQL query, and converts them to and from JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MelroVan.BL.Reports
{
	public class PossibleValues
	{		
		/// <summary>
		/// The string enum converter writes and reads Kind by name, not by number.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		public PossibleValuesKind Kind { get; set; }
		public IList<TextValuePair<object>> Values { get; set; }
		public long? ConnectionStringId { get; set; }
		public string SqlQuery { get; set; }

		public static PossibleValues FromJson(string json)
		{
			return JsonConvert.DeserializeObject<PossibleValues> (json);
		}


		public string ToJson() {
                return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
	}
}
