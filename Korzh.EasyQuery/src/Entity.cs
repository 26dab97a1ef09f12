/*
 * Holds one node of the model's entity tree, with its own attributes and child entities, and moves
 * that tree to and from XML and JSON. EntityList sets each child's Parent to the entity that owns
 * the list. Attribute lookup and Scan visit an entity's attributes before its sub-entities and
 * recurse into the sub-entities depth first. The XML and JSON readers create each child through
 * the model's factory methods, passing this entity. They then give the same reader to the child,
 * and the parent's loop carries on from wherever the child leaves it.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// An entity of the model (a table, a class): attributes plus sub-entities. The model's
    /// EntityRoot is the nameless entity at the top of the tree.
    /// </summary>
    public class Entity
    {
        /// <summary>
        /// Model has to be set here because both readers create children through it. The attribute
        /// list gets this entity as Owner and the sub-entity list gets it as owner, so items added
        /// later point back here.
        /// </summary>
        public Entity(DataModel model)
        {
            Model = model;
            Attributes = new EntityAttrList { Owner = this };
            SubEntities = new EntityList(this);
        }

        public DataModel Model { get; internal set; }

        /// <summary>
        /// Set by EntityList when this entity is inserted into another entity's SubEntities, and
        /// cleared when it is removed. It stays null for an entity that is in no list.
        /// </summary>
        public Entity Parent { get; internal set; }

        public string Name { get; set; } = "";

        public string Description { get; set; }

        public bool UseInConditions { get; set; } = true;

        public bool UseInResult { get; set; } = true;

        public bool UseInSorting { get; set; } = true;

        /// <summary>
        /// Turns off all three usage flags. On saving, XML then writes each of them as "false", and
        /// JSON writes all three.
        /// </summary>
        public void Hide()
        {
            UseInConditions = false;
            UseInResult = false;
            UseInSorting = false;
        }

        /// <summary>
        /// The class behind the entity, when the model is made from classes (OData).
        /// </summary>
        public Type ObjType { get; set; }

        public EntityAttrList Attributes { get; private set; }

        public EntityList SubEntities { get; private set; }

        public virtual bool IsEmpty => Attributes.Count == 0 && SubEntities.Count == 0;

        /// <summary>
        /// Searches this entity's attributes, then its sub-entities, depth first; the first match
        /// wins. Values are compared ignoring case.
        /// </summary>
        public EntityAttr FindAttribute(EntityAttrProp prop, string value)
        {
            // Any prop other than ID or Caption falls through to comparing Expr.
            return FindAttribute(attr =>
                prop == EntityAttrProp.ID ? attr.ID.TextEq(value)
                : prop == EntityAttrProp.Caption ? attr.Caption.TextEq(value)
                : attr.Expr.TextEq(value));
        }

        public EntityAttr FindAttributeById(string id)
        {
            return FindAttribute(EntityAttrProp.ID, id);
        }

        /// <summary>
        /// This entity's own attributes are tested before any sub-entity, so a match here wins over
        /// one deeper in the tree. Among sub-entities, list order decides. Returns null when
        /// nothing matches.
        /// </summary>
        public EntityAttr FindAttribute(Func<EntityAttr, bool> predicate)
        {
            foreach (var attr in Attributes)
            {
                if (predicate(attr)) return attr;
            }
            foreach (var ent in SubEntities)
            {
                var attr = ent.FindAttribute(predicate);
                if (attr != null) return attr;
            }
            return null;
        }

        /// <summary>
        /// Calls attrAction for every attribute and entAction for every sub-entity; with deep the
        /// whole tree below is visited.
        /// </summary>
        public void Scan(Action<Entity> entAction, Action<EntityAttr> attrAction, bool deep)
        {
            // Pre-order walk: entAction runs for a child before that child's attributes and
            // children are visited. Either action may be null and is then skipped.
            foreach (var attr in Attributes)
                attrAction?.Invoke(attr);
            foreach (var ent in SubEntities)
            {
                entAction?.Invoke(ent);
                if (deep)
                    ent.Scan(entAction, attrAction, deep);
            }
        }

        public override string ToString()
        {
            return Name;
        }

        #region XML

        /// <summary>
        /// Reads the attributes of the element the reader is on, then the Entity and Attribute
        /// elements inside it. The reader is left on the element's end (or on it, when empty).
        /// </summary>
        public void LoadFromXmlReader(XmlReader reader)
        {
            // Names are matched ignoring case and unknown attributes are ignored. A flag that is
            // absent keeps its current value, which is true on a new entity.
            while (reader.MoveToNextAttribute())
            {
                if (reader.Name.TextEq("name")) Name = reader.Value;
                else if (reader.Name.TextEq("desc")) Description = reader.Value;
                else if (reader.Name.TextEq("uic")) UseInConditions = reader.Value.SafeParseBool();
                else if (reader.Name.TextEq("uir")) UseInResult = reader.Value.SafeParseBool();
                else if (reader.Name.TextEq("uis")) UseInSorting = reader.Value.SafeParseBool();
            }
            // Returns from the attribute list to the element itself, so that IsEmptyElement and
            // Depth describe the element and not its last attribute.
            reader.MoveToElement();
            // A self-closed element has no EndElement, so the loop below would never see its end
            // and would read on into the following siblings.
            if (reader.IsEmptyElement) return;
            // The loop stops only at an EndElement at this depth, that is, this element's own end
            // tag. End tags of nested elements are deeper and do not stop it.
            int depth = reader.Depth;
            while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
            {
                if (reader.NodeType != XmlNodeType.Element) continue;
                if (reader.Name.TextEq("Entity"))
                    Model.CreateEntity(this).LoadFromXmlReader(reader);
                else if (reader.Name.TextEq("Attribute"))
                {
                    // GetAttribute reads "kind" without moving the reader. "Virtual", compared
                    // ignoring case, chooses a virtual attribute. A missing kind becomes "" and
                    // gives a regular one.
                    bool isVirtual = (reader.GetAttribute("kind") ?? "").TextEq("Virtual");
                    Model.CreateEntityAttr(this, isVirtual).LoadFromXmlReader(reader);
                }
            }
        }

        /// <summary>
        /// elementName lets the caller choose the outer tag, while sub-entities are always written
        /// as "Entity". Flags are written only when false, which matches the reader leaving an
        /// absent flag at true.
        /// </summary>
        public void SaveToXmlWriter(XmlWriter writer, string elementName = "Entity")
        {
            writer.WriteStartElement(elementName);
            if (!string.IsNullOrEmpty(Name)) writer.WriteAttributeString("name", Name);
            if (!string.IsNullOrEmpty(Description)) writer.WriteAttributeString("desc", Description);
            if (!UseInConditions) writer.WriteAttributeString("uic", "false");
            if (!UseInResult) writer.WriteAttributeString("uir", "false");
            if (!UseInSorting) writer.WriteAttributeString("uis", "false");
            foreach (var attr in Attributes)
                attr.SaveToXmlWriter(writer);
            foreach (var ent in SubEntities)
                ent.SaveToXmlWriter(writer);
            writer.WriteEndElement();
        }

        #endregion

        #region JSON

        /// <summary>
        /// "name" is always written, even when empty, and "desc" only when it is set. The three
        /// flags are written together when any one is false. "attrs" and "ents" are always written,
        /// as empty arrays if need be. rwOptions is passed only to the attributes.
        /// </summary>
        public async Task WriteToJsonAsync(JsonWriter writer, ModelReadWriteOptions rwOptions)
        {
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            await writer.WritePropertyNameAsync("name").ConfigureAwait(false);
            await writer.WriteValueAsync(Name).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(Description))
            {
                await writer.WritePropertyNameAsync("desc").ConfigureAwait(false);
                await writer.WriteValueAsync(Description).ConfigureAwait(false);
            }
            if (!UseInConditions || !UseInResult || !UseInSorting)
            {
                await writer.WritePropertyNameAsync("uic").ConfigureAwait(false);
                await writer.WriteValueAsync(UseInConditions).ConfigureAwait(false);
                await writer.WritePropertyNameAsync("uir").ConfigureAwait(false);
                await writer.WriteValueAsync(UseInResult).ConfigureAwait(false);
                await writer.WritePropertyNameAsync("uis").ConfigureAwait(false);
                await writer.WriteValueAsync(UseInSorting).ConfigureAwait(false);
            }
            await writer.WritePropertyNameAsync("attrs").ConfigureAwait(false);
            await writer.WriteStartArrayAsync().ConfigureAwait(false);
            foreach (var attr in Attributes)
                await attr.WriteToJsonAsync(writer, rwOptions).ConfigureAwait(false);
            await writer.WriteEndArrayAsync().ConfigureAwait(false);
            await writer.WritePropertyNameAsync("ents").ConfigureAwait(false);
            await writer.WriteStartArrayAsync().ConfigureAwait(false);
            foreach (var ent in SubEntities)
                await ent.WriteToJsonAsync(writer, rwOptions).ConfigureAwait(false);
            await writer.WriteEndArrayAsync().ConfigureAwait(false);
            await writer.WriteEndObjectAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The reader is on the entity's StartObject and is left on its EndObject.
        /// </summary>
        public async Task ReadFromJsonAsync(JsonReader reader)
        {
            if (reader.TokenType != JsonToken.StartObject)
                throw new BadJsonFormatException(reader.Path);
            // Each turn lands on a property name. The branch below then consumes that property's
            // value, so the next ReadAsync reaches the next property or the EndObject.
            while (await reader.ReadAsync().ConfigureAwait(false) && reader.TokenType != JsonToken.EndObject)
            {
                switch (reader.Value.ToString())
                {
                    case "name": Name = await reader.ReadAsStringAsync().ConfigureAwait(false); break;
                    case "desc": Description = await reader.ReadAsStringAsync().ConfigureAwait(false); break;
                    // A JSON null reads as null and is taken as true, the default.
                    case "uic": UseInConditions = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)) ?? true; break;
                    case "uir": UseInResult = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)) ?? true; break;
                    case "uis": UseInSorting = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)) ?? true; break;
                    case "attrs":
                        // The first read moves onto StartArray. Each later read lands on an
                        // element's StartObject, which the new attribute reads through its
                        // EndObject, or on EndArray, which ends the loop.
                        await reader.ReadAsync().ConfigureAwait(false);
                        while (await reader.ReadAsync().ConfigureAwait(false) && reader.TokenType != JsonToken.EndArray)
                            await Model.CreateEntityAttr(this).ReadFromJsonAsync(reader).ConfigureAwait(false);
                        break;
                    case "ents":
                        await reader.ReadAsync().ConfigureAwait(false);
                        while (await reader.ReadAsync().ConfigureAwait(false) && reader.TokenType != JsonToken.EndArray)
                            await Model.CreateEntity(this).ReadFromJsonAsync(reader).ConfigureAwait(false);
                        break;
                    default:
                        // SkipAsync on a property name skips the name together with its whole
                        // value, nested objects included.
                        await reader.SkipAsync().ConfigureAwait(false);
                        break;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// The sub-entities of an entity; added entities get it as their Parent.
    /// </summary>
    public class EntityList : Collection<Entity>
    {
        private readonly Entity _owner;

        public EntityList(Entity owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, Entity item)
        {
            // Collection<T> sends Add and Insert through InsertItem, so both set Parent.
            base.InsertItem(index, item);
            item.Parent = _owner;
        }

        protected override void RemoveItem(int index)
        {
            // Parent is cleared while the item can still be reached at index, before the base
            // removes it.
            this[index].Parent = null;
            base.RemoveItem(index);
        }
    }
}
