/*
 * Holds a model's aggregate functions, finds one by ID ignoring case, and moves the list to and
 * from a JSON array. Only enabled functions are written out.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Korzh.EasyQuery
{
    public class AggrFunctionList : Collection<AggrFunction>
	{
		public AggrFunction FindByID(string id)
		{
			// The spelled-out "COUNT DISTINCT" is accepted as an alias and looked up as "CNTDST".
			if (id == "COUNT DISTINCT")
				id = "CNTDST";

			foreach (AggrFunction func in this)
			{
				if (String.Compare(func.ID, id, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return func;
				}
			}

			return null;
		}

        internal async Task WriteToJsonAsync(JsonWriter writer, ModelReadWriteOptions rwOptions)
        {
            await writer.WriteStartArrayAsync().ConfigureAwait(false);

            foreach (AggrFunction func in this)
            {
                if (func.Enabled)
                    await func.WriteToJsonAsync(writer, rwOptions);
            }

            await writer.WriteEndArrayAsync().ConfigureAwait(false);
        }

        internal async Task ReadFromJsonAsync(JsonReader reader)
        {

            // The reader must already sit on the array's opening token.
            if (reader.TokenType != JsonToken.StartArray)
                throw new BadJsonFormatException(reader.Path);

            while (await reader.ReadAsync() && reader.TokenType != JsonToken.EndArray)
            {
                var aggrFunc = new AggrFunction();
                await aggrFunc.ReadFromJsonAsync(reader);
                // A function whose ID matches an existing entry is dropped, so the earlier one is
                // kept.
                if (FindByID(aggrFunc.ID) == null)
                    Add(aggrFunc);
            }
        }

    }
}
