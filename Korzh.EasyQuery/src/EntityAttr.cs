/*
 * Describes one attribute of an entity and the enums that classify it, and moves attribute
 * settings to and from XML and JSON. An attribute takes its model from an explicitly set one or
 * else from its entity, and saved data uses that model to look up the editor and the operators it
 * names. Loading passes every XML attribute or JSON property through a switch and lets a
 * model-resolved part see the same XML data. Only after that does it call ProcessVirtualExpr for
 * virtual attributes, so that hook sees the final Expr. Virtual members give subclasses places to
 * add parameters, child nodes and extra JSON properties.
 */
namespace Korzh.EasyQuery
{
    /// <summary>
    /// Data attributes map to stored fields; Virtual ones do not.
    /// </summary>
    public enum EntAttrKind
    {
        Data = 0,
        Virtual = 1
    }

    /// <summary>
    /// Attribute properties that can be referred to by kind.
    /// </summary>
    public enum EntityAttrProp
    {
        ID = 0,
        Caption = 1,
        Expression = 2
    }
}

namespace Korzh.EasyQuery
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Xml;
    using Newtonsoft.Json;

    /// <summary>
    /// One attribute of an entity: a field (Data) or a calculated expression (Virtual) that a
    /// query can show in columns and use in conditions. Attributes are sorted by Caption.
    /// </summary>
    public class EntityAttr : IComparable
    {
        /// <summary>
        /// Counter shared by every instance. GetNextId pre-increments it, so the first call returns
        /// 1. No constructor calls it, so ID is never assigned automatically.
        /// </summary>
        private static int _nextId = 0;

        /// <summary>
        /// Set only through the Model setter; when it is null, Model falls back to the entity's
        /// model.
        /// </summary>
        private DataModel _model;
        /// <summary>
        /// Backing field for DefaultEditor. Several paths write it directly, and those paths skip
        /// adding the editor to the model.
        /// </summary>
        private ValueEditor _defaultEditor;

        /// <summary>
        /// true maps to Virtual and false to Data.
        /// </summary>
        public EntityAttr(Entity parentEntity, bool isVirtual) : this(parentEntity, isVirtual ? EntAttrKind.Virtual : EntAttrKind.Data)
        {
        }

        public EntityAttr(Entity parentEntity, EntAttrKind kind)
        {
            Entity = parentEntity;
            Kind = kind;
            // Operations starts empty and is filled by FillOperatorsWithDefaults, CopyFrom or a
            // load.
            Operations = new OperatorList();
        }

        public EntityAttr(Entity parentEntity) : this(parentEntity, false)
        {
        }

        public static int GetNextId()
        {
            return ++_nextId;
        }

        public string ID { get; set; }

        public string Caption { get; set; } = "";

        public string Description { get; set; }

        /// <summary>
        /// New attributes are typed String, and a load overwrites this only when a type is given.
        /// </summary>
        public DataType DataType { get; set; } = DataType.String;

        /// <summary>
        /// The field name for Data attributes, the calculated expression for Virtual ones.
        /// </summary>
        public string Expr { get; set; } = "";

        public int Size { get; set; }

        public EntAttrKind Kind { get; set; }

        public bool IsVirtual => Kind == EntAttrKind.Virtual;

        public bool IsAggregate { get; set; }

        public bool IsNullable { get; set; }

        /// <summary>
        /// UseInConditions, UseInResult and UseInSorting all default to true, and saves write them
        /// only when they are false.
        /// </summary>
        public bool UseInConditions { get; set; } = true;

        public bool UseInResult { get; set; } = true;

        public bool UseInSorting { get; set; } = true;

        public string DisplayFormat { get; set; }

        /// <summary>
        /// A template in which "{expr}" stands for the attribute's expression, e.g. "UPPER({expr})".
        /// </summary>
        public string CustomFunc { get; set; }

        /// <summary>
        /// Made by DataModel.CreateGhostAttribute for an ID that the model lacks.
        /// </summary>
        public bool IsGhost { get; internal set; }

        public Entity Entity { get; internal set; }

        /// <summary>
        /// The model given, or else the model of the entity.
        /// </summary>
        public DataModel Model
        {
            get { return _model ?? Entity?.Model; }
            // The hook runs after the field is set, so an override already sees the new model
            // through Model.
            set
            {
                _model = value;
                OnModelAssignment();
            }
        }

        /// <summary>
        /// The operators allowed in conditions on this attribute.
        /// </summary>
        public OperatorList Operations { get; private set; }

        /// <summary>
        /// Assigning an editor also adds it to the model's editors when it is not there.
        /// </summary>
        public ValueEditor DefaultEditor
        {
            get { return _defaultEditor; }
            set
            {
                _defaultEditor = value;
                // With no model (no explicit one and no entity model), the editor is only stored.
                Model?.EnsureEditorExistance(value);
            }
        }

        /// <summary>
        /// Stores the editor without the EnsureEditorExistance call that the DefaultEditor setter
        /// makes.
        /// </summary>
        public void SetDefaultEditorWithoutChecking(ValueEditor editor)
        {
            _defaultEditor = editor;
        }

        /// <summary>
        /// All three flags become false, and both XML and JSON saves then write each one as
        /// "false".
        /// </summary>
        public void Hide()
        {
            UseInConditions = false;
            UseInResult = false;
            UseInSorting = false;
        }

        /// <summary>
        /// Replaces Operations with the model's operators that apply to DataType.
        /// </summary>
        public void FillOperatorsWithDefaults(DataModel model)
        {
            // Clearing first means the list holds only matching model operators, in the model's
            // order. For example, an Int32 attribute gets every model operator whose AppliedTypes
            // contains Int32, and gets none when no operator lists it.
            Operations.Clear();
            foreach (var op in model.Operators)
            {
                if (op.AppliedTypes.Contains(DataType))
                    Operations.Add(op);
            }
        }

        /// <summary>
        /// HasParams and AddParamsTo are paired hooks; the base reports no parameters and adds
        /// none.
        /// </summary>
        public virtual bool HasParams()
        {
            return false;
        }

        public virtual void AddParamsTo(QueryParamList prms)
        {
        }

        public virtual bool CompareWithExpr(string expr)
        {
            return Expr.TextEq(expr);
        }

        public virtual string GetParamIdBase()
        {
            // A virtual attribute has no field name, so its ID is used. A Data attribute uses
            // Expr, so Expr "Orders.Total" gives "Orders.Total".
            return IsVirtual ? ID : Expr;
        }

        public virtual void OnModelAssignment()
        {
        }

        protected virtual string GetDataAttrFullExpr()
        {
            // Builds the name from Caption, not Expr. Entity "Customers" with caption "City" gives
            // "Customers.City"; with no entity or an empty entity name the result is just "City".
            return Entity != null && !string.IsNullOrEmpty(Entity.Name) ? Entity.Name + "." + Caption : Caption;
        }

        /// <summary>
        /// Called at the end of XML and JSON loads of Virtual attributes.
        /// </summary>
        protected virtual void ProcessVirtualExpr()
        {
        }

        /// <summary>
        /// Entity, the explicit model and IsGhost are not copied, so the copy stays attached to its
        /// own entity. The editor is taken through the field, which skips the model check.
        /// </summary>
        public virtual void CopyFrom(EntityAttr attr)
        {
            ID = attr.ID;
            Caption = attr.Caption;
            Description = attr.Description;
            DataType = attr.DataType;
            Expr = attr.Expr;
            Size = attr.Size;
            Kind = attr.Kind;
            IsAggregate = attr.IsAggregate;
            IsNullable = attr.IsNullable;
            UseInConditions = attr.UseInConditions;
            UseInResult = attr.UseInResult;
            UseInSorting = attr.UseInSorting;
            DisplayFormat = attr.DisplayFormat;
            CustomFunc = attr.CustomFunc;
            _defaultEditor = attr.DefaultEditor;
            Operations.CopyFrom(attr.Operations);
        }

        public int CompareTo(object obj)
        {
            var other = obj as EntityAttr;
            // Anything that is not an EntityAttr, null included, makes this one sort after it.
            // Captions compare under the current culture, so the order can differ between
            // cultures.
            return other == null ? 1 : string.Compare(Caption, other.Caption, StringComparison.CurrentCulture);
        }

        public override string ToString()
        {
            return ID;
        }

        #region XML

        /// <summary>
        /// The reader is on the Attribute element; it is left on its end (or on it, when empty).
        /// </summary>
        public void LoadFromXmlReader(XmlReader reader)
        {
            // The serializer part is resolved once, before any attribute is read, and it receives
            // the same name and value pairs as the base loader.
            var part = Model?.XmlSerializer.ResolvePart(this);
            while (reader.MoveToNextAttribute())
            {
                LoadAttribute(reader.Name, reader.Value);
                part?.LoadPartAttribute(this, reader.Name, reader.Value);
            }
            // MoveToNextAttribute leaves the reader on an attribute node. Moving back to the
            // element is needed so that IsEmptyElement reports on the element and LoadNodes reads
            // its content.
            reader.MoveToElement();
            // An empty element has no content and no end tag, so LoadNodes is skipped to keep the
            // reader from running into the next element.
            if (!reader.IsEmptyElement)
                LoadNodes(reader);
            part?.LoadPartNodes(this, reader);
            // Runs last so that Expr and Kind hold their loaded values, whatever order the
            // attributes came in.
            if (Kind == EntAttrKind.Virtual)
                ProcessVirtualExpr();
        }

        /// <summary>
        /// Names are matched with TextEq, and unknown names are ignored. "editor" and "ops" are
        /// looked up in Model, so with no model the editor becomes null and the operator list ends
        /// up empty. A "kind" value other than "Virtual" gives Data.
        /// </summary>
        protected virtual void LoadAttribute(string name, string value)
        {
            if (name.TextEq("id")) ID = value;
            else if (name.TextEq("caption")) Caption = value;
            else if (name.TextEq("desc")) Description = value;
            else if (name.TextEq("type")) DataType = value.StrToDataType();
            else if (name.TextEq("expr")) Expr = value;
            else if (name.TextEq("size")) Size = value.ToInt();
            else if (name.TextEq("kind")) Kind = value.TextEq("Virtual") ? EntAttrKind.Virtual : EntAttrKind.Data;
            else if (name.TextEq("aggr")) IsAggregate = value.SafeParseBool();
            else if (name.TextEq("nullable")) IsNullable = value.SafeParseBool();
            else if (name.TextEq("uic")) UseInConditions = value.SafeParseBool();
            else if (name.TextEq("uir")) UseInResult = value.SafeParseBool();
            else if (name.TextEq("uis")) UseInSorting = value.SafeParseBool();
            else if (name.TextEq("dispFormat")) DisplayFormat = value;
            else if (name.TextEq("customFunc")) CustomFunc = value;
            else if (name.TextEq("editor")) _defaultEditor = Model?.Editors.FindByID(value);
            else if (name.TextEq("ops"))
            {
                // The list is cleared even for an empty value, so an empty "ops" string loads as
                // no operators.
                Operations.Clear();
                if (!string.IsNullOrEmpty(value) && Model != null)
                    Operations.AddByIDs(Model, value);
            }
        }

        /// <summary>
        /// Skips the content up to the element's end; override it to read child elements.
        /// </summary>
        protected virtual void LoadNodes(XmlReader reader)
        {
            // Reads until the end tag at the element's own depth, so nested elements with their
            // own end tags are passed over. It also stops when input ends.
            int depth = reader.Depth;
            while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)) { }
        }

        public void SaveToXmlWriter(XmlWriter writer)
        {
            // All attributes, including the part's, must be written before SaveNodes, because an
            // XmlWriter cannot add attributes once child content has started.
            writer.WriteStartElement("Attribute");
            SaveAttributes(writer);
            Model?.XmlSerializer.ResolvePart(this)?.SavePartAttributes(this, writer);
            SaveNodes(writer);
            writer.WriteEndElement();
        }

        protected virtual void SaveAttributes(XmlWriter writer)
        {
            // id, caption, type and expr are always written. The rest are written only when they
            // differ from the property defaults, which are the values a new instance keeps when
            // the attribute is absent on load.
            writer.WriteAttributeString("id", ID);
            writer.WriteAttributeString("caption", Caption);
            writer.WriteAttributeString("type", DataType.ToString());
            writer.WriteAttributeString("expr", Expr);
            if (!string.IsNullOrEmpty(Description)) writer.WriteAttributeString("desc", Description);
            if (Size != 0) writer.WriteAttributeString("size", Size.ToString());
            // Kind.ToString() gives "Virtual", the text that LoadAttribute checks for.
            if (IsVirtual) writer.WriteAttributeString("kind", Kind.ToString());
            if (IsAggregate) writer.WriteAttributeString("aggr", "true");
            if (IsNullable) writer.WriteAttributeString("nullable", "true");
            if (!UseInConditions) writer.WriteAttributeString("uic", "false");
            if (!UseInResult) writer.WriteAttributeString("uir", "false");
            if (!UseInSorting) writer.WriteAttributeString("uis", "false");
            if (!string.IsNullOrEmpty(DisplayFormat)) writer.WriteAttributeString("dispFormat", DisplayFormat);
            if (!string.IsNullOrEmpty(CustomFunc)) writer.WriteAttributeString("customFunc", CustomFunc);
            if (DefaultEditor != null) writer.WriteAttributeString("editor", DefaultEditor.Id);
            // ops is always written, even as an empty string, which loads back as an empty list.
            writer.WriteAttributeString("ops", string.Join(",", OperationIds()));
        }

        protected virtual void SaveNodes(XmlWriter writer)
        {
        }

        /// <summary>
        /// The IDs come out in list order.
        /// </summary>
        private List<string> OperationIds()
        {
            var ids = new List<string>();
            foreach (var op in Operations)
                ids.Add(op.ID);
            return ids;
        }

        #endregion

        #region JSON

        public async Task WriteToJsonAsync(JsonWriter writer, ModelReadWriteOptions rwOptions)
        {
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            await WritePropertiesToJsonAsync(writer, rwOptions).ConfigureAwait(false);
            await writer.WriteEndObjectAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Keys are short, and dtype and kind are written as the enums' integer values. For expr,
        /// ClientSideContent has ClientSide but not DbInfo, so expr is left out. Options without
        /// ClientSide, or with DbInfo such as All, write it.
        /// </summary>
        protected virtual async Task WritePropertiesToJsonAsync(JsonWriter writer, ModelReadWriteOptions rwOptions)
        {
            await WritePropAsync(writer, "id", ID).ConfigureAwait(false);
            await WritePropAsync(writer, "cptn", Caption).ConfigureAwait(false);
            await WritePropAsync(writer, "dtype", (int)DataType).ConfigureAwait(false);
            // The expression is not sent to the client side; model files and caches, written with
            // the model's DbInfo (All, which holds ClientSide too), keep it.
            if ((rwOptions & ModelReadWriteOptions.ClientSide) == 0 || (rwOptions & ModelReadWriteOptions.DbInfo) != 0)
                await WritePropAsync(writer, "expr", Expr).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(Description)) await WritePropAsync(writer, "desc", Description).ConfigureAwait(false);
            if (Size != 0) await WritePropAsync(writer, "size", Size).ConfigureAwait(false);
            if (IsVirtual) await WritePropAsync(writer, "kind", (int)Kind).ConfigureAwait(false);
            if (IsAggregate) await WritePropAsync(writer, "aggr", true).ConfigureAwait(false);
            if (IsNullable) await WritePropAsync(writer, "nullable", true).ConfigureAwait(false);
            if (!UseInConditions) await WritePropAsync(writer, "uic", false).ConfigureAwait(false);
            if (!UseInResult) await WritePropAsync(writer, "uir", false).ConfigureAwait(false);
            if (!UseInSorting) await WritePropAsync(writer, "uis", false).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(DisplayFormat)) await WritePropAsync(writer, "dfmt", DisplayFormat).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(CustomFunc)) await WritePropAsync(writer, "cfunc", CustomFunc).ConfigureAwait(false);
            if (DefaultEditor != null) await WritePropAsync(writer, "edtr", DefaultEditor.Id).ConfigureAwait(false);
            // The ops array is always written, and it is empty when there are no operators.
            await writer.WritePropertyNameAsync("ops").ConfigureAwait(false);
            await writer.WriteStartArrayAsync().ConfigureAwait(false);
            foreach (var id in OperationIds())
                await writer.WriteValueAsync(id).ConfigureAwait(false);
            await writer.WriteEndArrayAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// WriteValueAsync(object) picks the JSON token from the value's runtime type, so ints,
        /// bools and strings keep their kinds.
        /// </summary>
        private static async Task WritePropAsync(JsonWriter writer, string name, object value)
        {
            await writer.WritePropertyNameAsync(name).ConfigureAwait(false);
            await writer.WriteValueAsync(value).ConfigureAwait(false);
        }

        /// <summary>
        /// The reader is on the attribute's StartObject and is left on its EndObject.
        /// </summary>
        public async Task ReadFromJsonAsync(JsonReader reader)
        {
            if (reader.TokenType != JsonToken.StartObject)
                throw new BadJsonFormatException(reader.Path);
            while (await reader.ReadAsync().ConfigureAwait(false) && reader.TokenType != JsonToken.EndObject)
            {
                // reader.Value is the property name here. The handler must leave the reader on the
                // last token of that property's value so the loop moves on to the next name.
                await ReadPropertyFromJsonAsync(reader, reader.Value.ToString()).ConfigureAwait(false);
            }
            // As in the XML load, this runs only after all properties are read.
            if (Kind == EntAttrKind.Virtual)
                ProcessVirtualExpr();
        }

        /// <summary>
        /// A JSON null gives the fallback after ??. dtype, size and kind read 0 (kind 0 is Data),
        /// aggr and nullable become false, and uic, uir and uis become true, as in the property
        /// defaults.
        /// </summary>
        protected virtual async Task ReadPropertyFromJsonAsync(JsonReader reader, string propName)
        {
            switch (propName)
            {
                case "id": ID = await reader.ReadAsStringAsync().ConfigureAwait(false); break;
                case "cptn": Caption = await reader.ReadAsStringAsync().ConfigureAwait(false); break;
                case "dtype": DataType = ((await reader.ReadAsInt32Async().ConfigureAwait(false)) ?? 0).IntToDataType(); break;
                case "expr": Expr = await reader.ReadAsStringAsync().ConfigureAwait(false); break;
                case "desc": Description = await reader.ReadAsStringAsync().ConfigureAwait(false); break;
                case "size": Size = (await reader.ReadAsInt32Async().ConfigureAwait(false)) ?? 0; break;
                case "kind": Kind = (EntAttrKind)((await reader.ReadAsInt32Async().ConfigureAwait(false)) ?? 0); break;
                case "aggr": IsAggregate = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)) ?? false; break;
                case "nullable": IsNullable = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)) ?? false; break;
                case "uic": UseInConditions = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)) ?? true; break;
                case "uir": UseInResult = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)) ?? true; break;
                case "uis": UseInSorting = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)) ?? true; break;
                case "dfmt": DisplayFormat = await reader.ReadAsStringAsync().ConfigureAwait(false); break;
                case "cfunc": CustomFunc = await reader.ReadAsStringAsync().ConfigureAwait(false); break;
                // The editor is looked up by ID in Model, and with no model it becomes null.
                case "edtr": _defaultEditor = Model?.Editors.FindByID(await reader.ReadAsStringAsync().ConfigureAwait(false)); break;
                case "ops":
                    Operations.Clear();
                    // The first read moves from the property name onto StartArray, and each later
                    // read lands on one element until EndArray. IDs for which no operator is
                    // found, including every ID when there is no model, are dropped.
                    await reader.ReadAsync().ConfigureAwait(false);
                    while (await reader.ReadAsync().ConfigureAwait(false) && reader.TokenType != JsonToken.EndArray)
                    {
                        var op = Model?.Operators.FindByID(reader.Value?.ToString());
                        if (op != null)
                            Operations.Add(op);
                    }
                    break;
                default:
                    // Skips the unknown property's value, nested content included.
                    await reader.SkipAsync().ConfigureAwait(false);
                    break;
            }
        }

        #endregion
    }
}
