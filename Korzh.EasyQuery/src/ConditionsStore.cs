using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Korzh.EasyQuery
{
    /// <summary>
    ///  A list of the conditions linked to a 'parent' one (the one with 'SubConditions' type).
    /// </summary>
    public class ConditionsStore : ConditionList
    {
        /// <summary>
        /// Nesting depth of BeginUpdate calls; change notifications are only sent while this is
        /// zero.
        /// </summary>
        private int updatingLevel;
        private bool wasModification; 

        private Condition group;
        /// <summary>
        /// Highest Id seen in this store; new conditions get maxID + 1, so Ids stay unique only if
        /// every assigned Id passes through OnAdded or CheckMaxID.
        /// </summary>
        private int maxID;

        /// <summary>
        ///  Gets an owner Query object
        /// </summary>
        public Query Query
        {
            get
            {
                if (group != null)
                    return group.Query;
                return null;
            }
        }

        public ConditionsStore(Condition parent)
        {
            group = parent;  // it's a 'parent' condition (with SubConditions type), which actually owns this Conditionsstore object
        }

        private void CheckObject(object value)
        {
            if (!(value is Condition)) throw new Query.Error(TextResources.Get("errOnlyConditionsAreAccepted"));
        }

        protected virtual int GetNewID()
        {
            maxID = maxID + 1;
            return maxID;
        }

        /// <summary>
        /// Raises maxID to the largest Id already present, e.g. Ids 3 and 7 make the next new Id 8.
        /// </summary>
        internal void CheckMaxID()
        {
            foreach (Condition condition in this)
                if (condition.Id > maxID)
                    maxID = condition.Id;
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            // Ids restart at 1 after clearing, so a cleared store may reuse Ids of removed
            // conditions.
            maxID = 0;
            OnListChange();
        }

        protected override void InsertItem(int index, Condition item)
        {
           
            CheckObject(item);
            // Parent and silence flag are set before the base insert, so the item is never in the
            // list without its owning group.
            item.Parent = group;
            item._isSilent = group._isSilent; // the group here is the parent item (with type SubConditions) that owns this ConditionsStore
            base.InsertItem(index, item);
            // Query is read through the group, so it stays null while the group has no Query.
            item.Query = this.Query;
            OnAdded(item, index);
        }

        protected override void RemoveItem(int index)
        {
            var condition = base[index];
            base.RemoveItem(index);
            condition.Query = null;
            OnRemoved(condition);
        }

        /// <summary>
        ///  Called when Added
        /// </summary>
        protected virtual void OnAdded(Condition condition, int index)
        {
            // Id 0 means unassigned; a preset larger Id raises maxID instead of being replaced.
            if (condition.Id == 0)
            {
                condition.Id = GetNewID();
            }
            else if (condition.Id > maxID)
            {
                maxID = condition.Id;
            }
            // Events are held back during batch updates, without a Query, or in silent mode; the
            // change is remembered and reported by EndUpdate as one list-change event.
            if ((updatingLevel == 0) && (Query != null) && !group._isSilent)
                Query.OnConditionsChanged(new ConditionsChangeEventArgs(ChangeType.Addition, condition, index));
            else
                wasModification = true;
        }

        protected virtual void OnRemoved(Condition condition)
        {
            if ((updatingLevel == 0) && (Query != null) && !group._isSilent)
                Query.OnConditionsChanged(new ConditionsChangeEventArgs(ChangeType.Removal, condition));
            else
                wasModification = true;
        }

        protected virtual void OnListChange()
        {
            if ((updatingLevel == 0) && (Query != null) && !group._isSilent)
                Query.OnConditionsChanged(new ConditionsChangeEventArgs());
            else
                wasModification = true;
        }

        public void BeginUpdate()
        {
            updatingLevel = updatingLevel + 1;
        }

        public void EndUpdate()
        {
            // Each EndUpdate must match a BeginUpdate; an extra call makes the level negative and
            // blocks later events.
            updatingLevel = updatingLevel - 1;
            // On a nested EndUpdate this still only records the change, since OnListChange sets
            // wasModification again while the level is above zero.
            if (wasModification)
                OnListChange();
            if (updatingLevel == 0)
                wasModification = false;
        }

        public async Task ReadFromJsonAsync(JsonReader reader)
        {
            // ensure that we are at the start of a json array
            if (reader.TokenType != JsonToken.StartArray)
                throw new BadJsonFormatException(reader.Path);

           // read the values...
            while(await reader.ReadAsync() && reader.TokenType != JsonToken.EndArray)
            {
                if (reader.TokenType != JsonToken.StartObject)
                    throw new BadJsonFormatException(reader.Path);  //"Object of a Condition item was expected"

                // Added before reading so it gets its Parent, Query and Id even if reading later
                // throws, leaving a partly read item in the list.
                var item = new Condition(Query, ConditionTag.Simple);
                Add(item);
                //we are on "{"
                await item.ReadFromJsonAsync(reader);
                //we are on "}"
                if (reader.TokenType != JsonToken.EndObject)
                    throw new BadJsonFormatException(reader.Path);  //"Object of a Condition item was expected to be closed"
            }
        }

        public async Task WriteToJsonAsync(JsonWriter writer)
        {
            await writer.WriteStartArrayAsync();
            foreach (Condition condition in this)
            {
                await condition.WriteToJsonAsync(writer).ConfigureAwait(false);
            }
            await writer.WriteEndArrayAsync();
        }
    }
}
