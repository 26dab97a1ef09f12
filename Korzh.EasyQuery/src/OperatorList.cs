/*
 * OperatorList holds operators found by exact ID. It also adds or removes them by comma-separated
 * ID strings and writes them as an Operators XML element. OperatorStore is a model-bound list
 * whose removals also call the model's DeleteOperator. It reads and writes the whole list as a
 * JSON array.
 */
using System.Collections.ObjectModel;
using System.Xml;

namespace Korzh.EasyQuery
{
	public class OperatorList : Collection<Operator>
	{
        /// <summary>
        /// Compares IDs with ==, so the match is ordinal and case-sensitive; returns -1 when no ID
        /// matches.
        /// </summary>
        public int IndexByID(string OpID)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].ID == OpID)
                    return i;
            }
            return -1;
        }

        public Operator FindByID(string OpID)
        {
            int index = IndexByID(OpID);

            if (index >= 0)
                return this[index];
            else
                return null;
        }

        /// <summary>
        /// Splits on commas without trimming, so "a, b" looks up " b". IDs missing from
        /// model.Operators are skipped, and a repeated ID is added twice.
        /// </summary>
        public void AddByIDs(DataModel model, string ids) 
        {
            var opids = ids.Split(new char[] {','});
            foreach (var opid in opids)
            {
                Operator op = model.Operators.FindByID(opid);
                if (op != null)
                    Add(op);
            }
        }

        /// <summary>
        /// Looks IDs up in this list itself and removes the first occurrence of each one found.
        /// </summary>
        public void RemoveByIDs(DataModel model, string ids)
        {
            var opids = ids.Split(new char[] { ',' });
            foreach (var opid in opids)
            {
                Operator op = FindByID(opid);
                if (op != null)
                    Remove(op);
            }
        }

        /// <summary>
        /// Clears first, then adds the same operator references in the source's order.
        /// </summary>
        public void CopyFrom(OperatorList operators) 
        {
            Clear();
            for (int i = 0; i < operators.Count; i++)
            {
                Add(operators[i]);
            }
        }

        public void SaveToXmlWriter(XmlWriter writer)
        {
            writer.WriteStartElement("Operators");

            foreach (Operator op in this)
              op.SaveToXmlWriter(writer);

            writer.WriteEndElement();
        }
    }

	public class OperatorStore : OperatorList
	{
		private DataModel _model;

		public OperatorStore(DataModel model)
		{
			_model = model;
		}

		/// <summary>
		/// The base removal runs first, so the model is told only after the item has left the list.
		/// Clear goes through ClearItems instead and does not reach this method.
		/// </summary>
		protected override void RemoveItem(int index)
		{
			Operator removedOp = this[index];
			base.RemoveItem(index);
            _model.DeleteOperator(removedOp);
		}

        public async System.Threading.Tasks.Task WriteToJsonAsync(Newtonsoft.Json.JsonWriter writer)
        {            
            await writer.WriteStartArrayAsync();
            foreach (var op in this)
                await op.WriteToJsonAsync(writer);
            await writer.WriteEndArrayAsync();
        }

        /// <summary>
        /// Unlike OperandList, reads no token first: the reader must already sit on StartArray. Any
        /// array element that is not an object throws.
        /// </summary>
        public async System.Threading.Tasks.Task ReadFromJsonAsync(Newtonsoft.Json.JsonReader reader)
        {

            if (reader.TokenType == Newtonsoft.Json.JsonToken.StartArray)
            {
                while (await reader.ReadAsync() && reader.TokenType != Newtonsoft.Json.JsonToken.EndArray)
                {
                    if (reader.TokenType == Newtonsoft.Json.JsonToken.StartObject)
                    {
                        var op = new Operator(_model);
                        await op.ReadFromJsonAsync(reader);
                        this.Add(op);
                    }
                    else throw new BadJsonFormatException(reader.Path);
                }
            }
            else throw new BadJsonFormatException(reader.Path);
        }
    }

}
