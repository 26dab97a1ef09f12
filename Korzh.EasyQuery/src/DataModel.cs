/*
 * Holds a query model (an entity tree with attributes, condition operators, value editors,
 * aggregate functions and macros) and reads and writes it as XML or JSON. Each public load method
 * opens a reader over a file, stream or string and hands it to LoadFromXmlReader or
 * ReadFromJsonAsync. Those clear the model unless KeepCurrent is set, read it one element or
 * property at a time, then raise ModelChanged through OnModelLoaded. The save methods write
 * description, editors, operators, aggregate functions and entities in that order, each gated by a
 * ModelReadWriteOptions flag. Virtual Create methods let a derived model supply its own entity,
 * attribute, operator and query types.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A data model: the tree of entities and their attributes, the operators that conditions use,
    /// the value editors and the aggregate functions. It reads and writes itself as XML and JSON;
    /// which parts are read or written is chosen by ModelReadWriteOptions.
    /// </summary>
    public class DataModel
    {
        /// <summary>
        /// Thrown for errors in the model's content.
        /// </summary>
        public class Error : Exception
        {
            public Error(string msg) : base(msg) { }
        }

        /// <summary>
        /// Every type the Common group accepts; the String, DateTime and Boolean groups below list
        /// subsets of these.
        /// </summary>
        private static readonly DataType[] _commonTypes =
        {
            DataType.String, DataType.Byte, DataType.Word, DataType.Int32, DataType.Int64, DataType.Bool, DataType.Float,
            DataType.Currency, DataType.BCD, DataType.Date, DataType.Time, DataType.DateTime, DataType.Autoinc,
            DataType.Memo, DataType.FixedChar, DataType.Guid
        };

        /// <summary>
        /// These groups are static, so all DataModel instances share the same group objects; each
        /// name is the OperatorGroupKind member's name, e.g. "Common", which is what
        /// AddDefaultOperators looks up.
        /// </summary>
        public static readonly OperatorGroup CommonOperatorGroup = new OperatorGroup(OperatorGroupKind.Common.ToString(), _commonTypes);

        public static readonly OperatorGroup StringOperatorGroup = new OperatorGroup(OperatorGroupKind.String.ToString(),
            new[] { DataType.String, DataType.Memo, DataType.FixedChar });

        public static readonly OperatorGroup DateTimeOperatorGroup = new OperatorGroup(OperatorGroupKind.DateTime.ToString(),
            new[] { DataType.Date, DataType.Time, DataType.DateTime });

        public static readonly OperatorGroup BooleanOperatorGroup = new OperatorGroup(OperatorGroupKind.Boolean.ToString(),
            new[] { DataType.Bool });

        /// <summary>
        /// FindByName on this list resolves the group names in _defaultOperators; a name in that
        /// table matching none of these four finds no group.
        /// </summary>
        public static readonly OperatorGroupList OperatorGroups = new OperatorGroupList(new[] { CommonOperatorGroup, StringOperatorGroup, DateTimeOperatorGroup, BooleanOperatorGroup });

        /// <summary>
        /// The operators of AddDefaultOperators: id, caption, SQL template, display format, group
        /// and the format of the constant (for LIKE patterns).
        /// </summary>
        private static readonly string[][] _defaultOperators =
        {
            new[] { OperatorID.Equal, "is equal to", "{expr1} = {expr2}", "{expr1} [[is equal to]] {expr2}", "Common", "{const}" },
            new[] { OperatorID.NotEqual, "is not equal to", "{expr1} <> {expr2}", "{expr1} [[is not equal to]] {expr2}", "Common", "{const}" },
            new[] { OperatorID.LessThan, "is less than", "{expr1} < {expr2}", "{expr1} [[is less than]] {expr2}", "Common", "{const}" },
            new[] { OperatorID.LessOrEqual, "is less than or equal to", "{expr1} <= {expr2}", "{expr1} [[is less than or equal to]] {expr2}", "Common", "{const}" },
            new[] { OperatorID.GreaterThan, "is greater than", "{expr1} > {expr2}", "{expr1} [[is greater than]] {expr2}", "Common", "{const}" },
            new[] { OperatorID.GreaterOrEqual, "is greater than or equal to", "{expr1} >= {expr2}", "{expr1} [[is greater than or equal to]] {expr2}", "Common", "{const}" },
            new[] { OperatorID.Between, "is between", "{expr1} BETWEEN {expr2} AND {expr3}", "{expr1} [[is between]] {expr2} and {expr3}", "Common", "{const}" },
            new[] { OperatorID.StartsWith, "starts with", "{expr1} LIKE {expr2}", "{expr1} [[starts with]] {expr2}", "String", "{const}%" },
            new[] { OperatorID.NotStartsWith, "does not start with", "{expr1} NOT LIKE {expr2}", "{expr1} [[does not start with]] {expr2}", "String", "{const}%" },
            new[] { OperatorID.Contains, "contains", "{expr1} LIKE {expr2}", "{expr1} [[contains]] {expr2}", "String", "%{const}%" },
            new[] { OperatorID.NotContains, "does not contain", "{expr1} NOT LIKE {expr2}", "{expr1} [[does not contain]] {expr2}", "String", "%{const}%" },
            new[] { OperatorID.InList, "is in list", "{expr1} IN ({expr2})", "{expr1} [[is in list]] {expr2}", "Common", "{const}" },
            new[] { OperatorID.NotInList, "is not in list", "{expr1} NOT IN ({expr2})", "{expr1} [[is not in list]] {expr2}", "Common", "{const}" },
            new[] { OperatorID.IsNotNull, "is not null", "{expr1} IS NOT NULL", "{expr1} [[is not null]]", "Common", "{const}" },
            new[] { OperatorID.IsTrue, "is true", "{expr1} = ${true}", "{expr1} [[is true]]", "Boolean", "{const}" },
            new[] { OperatorID.NotTrue, "is not true", "{expr1} <> ${true}", "{expr1} [[is not true]]", "Boolean", "{const}" },
        };

        /// <summary>
        /// Counter behind GetNextEntityAttrId; it only grows, starting at 1 on first use, and Clear
        /// does not reset it, so generated "Attr" numbers keep rising across reloads.
        /// </summary>
        private int _lastEntityAttrId = 0;

        /// <summary>
        /// Both stores are given this model. CreateRootEntity and AddDefaultAggrFunctions are
        /// virtual, so a derived model's overrides run here, before its own constructor body. No
        /// operators are added, so the store stays empty until AddDefaultOperators or a load.
        /// </summary>
        public DataModel()
        {
            Operators = new OperatorStore(this);
            Editors = new ValueEditorStore(this);
            AggrFunctions = new AggrFunctionList();
            Macros = new MacroList();
            Texts = TextResources.GetTexts();
            EntityRoot = CreateRootEntity();
            AddDefaultAggrFunctions();
        }

        public string ID { get; set; }

        public string Name { get; set; } = "";

        /// <summary>
        /// Reads and writes the parts of the model's XML that a model type adds to the core ones.
        /// </summary>
        public DataModelXmlSerializer XmlSerializer { get; protected set; } = new DataModelXmlSerializer();

        /// <summary>
        /// The version of the XML format the parts are read in (older formats stored some values otherwise).
        /// </summary>
        public int FormatVersionXml { get; set; } = 14;

        public int FormatVersionJson { get; set; } = 14;

        public System.Threading.SynchronizationContext MainSyncContext { get; set; }

        /// <summary>
        /// Replaces the macros every model knows: ${true} and ${false} (quoted when booleans are).
        /// </summary>
        public virtual void ProcessDefaultMacros(StringBuilder sb, bool quoteBool, string falseValue, string trueValue)
        {
            // Example: quoteBool true, trueValue "1" turns "x = ${true}" into "x = '1'"; with
            // quoteBool false it becomes "x = 1". The IsTrue and NotTrue templates in
            // _defaultOperators contain ${true}.
            var quote = quoteBool ? "'" : "";
            sb.Replace("${true}", quote + trueValue + quote).Replace("${false}", quote + falseValue + quote);
        }

        public string Description { get; set; } = "";

        /// <summary>
        /// The file the model was last loaded from or saved to.
        /// </summary>
        public string FilePath { get; set; }

        public OperatorStore Operators { get; private set; }

        public ValueEditorStore Editors { get; private set; }

        public AggrFunctionList AggrFunctions { get; private set; }

        public Entity EntityRoot { get; private set; }

        /// <summary>
        /// Values of the macros ("${name}") that queries of this model use.
        /// </summary>
        public MacroList Macros { get; private set; }

        public Korzh.Utils.TextStorage Texts { get; private set; }

        public virtual bool IsEmpty => EntityRoot.IsEmpty;

        public event EventHandler ModelChanged;

        public virtual void OnModelChanged()
        {
            ModelChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs after the model is read; tells the listeners that the model has changed.
        /// </summary>
        public virtual void OnModelLoaded()
        {
            OnModelChanged();
        }

        /// <summary>
        /// Removes the content: entities, operators, editors; the aggregate functions go back to
        /// the default ones. ID and Name stay.
        /// </summary>
        public virtual void Clear()
        {
            // A new root replaces the old tree rather than emptying it. Operators are only
            // cleared, not refilled, so after Clear the model has none until AddDefaultOperators
            // or a load; Macros and Texts are left as they are.
            EntityRoot = CreateRootEntity();
            Operators.Clear();
            Editors.Clear();
            // Clearing before re-adding keeps the six defaults from being doubled.
            AggrFunctions.Clear();
            AddDefaultAggrFunctions();
            Description = "";
        }

        protected virtual void AddDefaultAggrFunctions()
        {
            // {expr1} stands for the aggregated expression, as in the operator templates. These
            // IDs are what the XML loader compares against when it reads AggrFunctions.
            AggrFunctions.Add(new AggrFunction("COUNT", "Count", "COUNT({expr1})"));
            AggrFunctions.Add(new AggrFunction("CNTDST", "Count distinct", "COUNT(DISTINCT {expr1})"));
            AggrFunctions.Add(new AggrFunction("SUM", "Sum", "SUM({expr1})"));
            AggrFunctions.Add(new AggrFunction("AVG", "Average", "AVG({expr1})"));
            AggrFunctions.Add(new AggrFunction("MIN", "Minimum", "MIN({expr1})"));
            AggrFunctions.Add(new AggrFunction("MAX", "Maximum", "MAX({expr1})"));
        }

        #region Entities and attributes

        /// <summary>
        /// Used by both the constructor and Clear, so an override changes the root type for both.
        /// </summary>
        public virtual Entity CreateRootEntity()
        {
            return new Entity(this);
        }

        protected virtual Entity CreateEntityCore()
        {
            return new Entity(this);
        }

        /// <summary>
        /// Creates an entity and adds it to parent's sub-entities; with a null parent the caller
        /// places it.
        /// </summary>
        public Entity CreateEntity(Entity parent)
        {
            // CreateEntityCore is the override point; this wrapper only adds the parenting.
            var entity = CreateEntityCore();
            parent?.SubEntities.Add(entity);
            return entity;
        }

        protected virtual EntityAttr CreateEntityAttrCore(Entity entity, EntAttrKind kind)
        {
            return new EntityAttr(entity, kind);
        }

        /// <summary>
        /// Creates an attribute and adds it to the entity's attributes (when an entity is given).
        /// </summary>
        public EntityAttr CreateEntityAttr(Entity entity, bool isVirtual = false)
        {
            // isVirtual only chooses EntAttrKind.Virtual over EntAttrKind.Data. No ID is assigned
            // here; AssignEntityAttrID does that.
            var attr = CreateEntityAttrCore(entity, isVirtual ? EntAttrKind.Virtual : EntAttrKind.Data);
            entity?.Attributes.Add(attr);
            return attr;
        }

        /// <summary>
        /// Creates an attribute as the descriptor describes it; the caller adds it to its entity.
        /// </summary>
        public EntityAttr CreateEntityAttr(EntityAttrDescriptor desc)
        {
            var attr = CreateEntityAttrCore(desc.Parent, desc.Kind);
            // Expr and Caption keep the attribute's own defaults when the descriptor leaves them
            // null, while DataType is always copied.
            if (desc.Expression != null) attr.Expr = desc.Expression;
            if (desc.Caption != null) attr.Caption = desc.Caption;
            attr.DataType = desc.DataType;
            return attr;
        }

        protected virtual void ValidateEntityAttrDesc(EntityAttrDescriptor desc)
        {
            // Throws DataModel.Error naming the caption, because the attribute has no entity to
            // belong to.
            if (desc.Parent == null)
                throw new Error("No entity defined for the new attribute: " + desc.Caption);
        }

        public int GetNextEntityAttrId()
        {
            // Pre-increment: the first call returns 1, the next 2, and so on.
            return ++_lastEntityAttrId;
        }

        /// <summary>
        /// Gives the attribute an ID unique in the model: "Entity.Expr" when it has both, else
        /// "Attr" and a number; a number is appended when the ID is taken.
        /// </summary>
        public virtual void AssignEntityAttrID(EntityAttr attr)
        {
            // Example: Expr "Name" on entity "Customers" gives "Customers.Name". Without an entity
            // name or Expr it gives "Attr" plus the next counter value, e.g. "Attr7", and the
            // counter advances even if that ID is then free.
            string baseId = attr.Entity != null && !string.IsNullOrEmpty(attr.Entity.Name) && !string.IsNullOrEmpty(attr.Expr)
                ? attr.Entity.Name + "." + attr.Expr
                : "Attr" + GetNextEntityAttrId();
            string id = baseId;
            // Stops when the ID is free or already belongs to this same attribute, so reassigning
            // keeps an ID equal to the base. If "Customers.Name" belongs to another attribute it
            // tries "Customers.Name2", then "Customers.Name3".
            for (int n = 2; FindEntityAttr(id) != null && FindEntityAttr(id) != attr; n++)
                id = baseId + n;
            attr.ID = id;
        }

        public EntityAttr FindEntityAttr(string id)
        {
            // Searches the whole tree from EntityRoot on each call; a ghost attribute is in no
            // entity, so it is never returned here.
            return EntityRoot.FindAttribute(EntityAttrProp.ID, id);
        }

        /// <summary>
        /// An attribute that stands for an ID the model lacks, so that content which refers to it
        /// still loads; Query.Validate reports it.
        /// </summary>
        public EntityAttr CreateGhostAttribute(string id)
        {
            // Model is set directly because there is no entity to reach it through. The attribute
            // is added nowhere, so each call makes a new object that FindEntityAttr cannot find.
            return new EntityAttr(null, false) { ID = id, Caption = id, IsGhost = true, Model = this };
        }

        #endregion

        #region Operators and editors

        public virtual Operator CreateOperator()
        {
            // Used by LoadNode for operators read from XML, which then fill in their own fields.
            return new Operator(this);
        }

        public virtual Operator CreateOperator(string id, string caption, string expr, string format)
        {
            return new Operator(this, id, caption, expr, format);
        }

        public virtual Operator CreateNullOperator()
        {
            // Each call builds a new operator object, so two calls give distinct objects sharing
            // the ID OperatorID.IsNull.
            return CreateIsNullOperator();
        }

        // The default list's "is null" operator; a model type may give CreateNullOperator another meaning.
        private Operator CreateIsNullOperator()
        {
            // Caption and display format come from Texts, unlike the table's fixed English
            // strings, and the group is always the shared Common group.
            var op = CreateOperator(OperatorID.IsNull, Texts.Get("opNullOperatorCaption"), "{expr1} IS NULL", Texts.Get("opNullOperatorFormat"));
            op.Group = CommonOperatorGroup;
            return op;
        }

        /// <summary>
        /// Adds the usual comparison, text, list, null and boolean operators (see OperatorID).
        /// </summary>
        public void AddDefaultOperators()
        {
            foreach (var def in _defaultOperators)
            {
                // Row layout: 0 id, 1 caption, 2 SQL template, 3 display format, 4 group name, 5
                // constant format.
                var op = CreateOperator(def[0], def[1], def[2], def[3]);
                op.Group = OperatorGroups.FindByName(def[4]);
                // Contains uses "%{const}%", so a value abc becomes %abc%, while StartsWith only
                // appends: abc%.
                op.ConstValueFormat = def[5];
                // Only Between is a range, matching its {expr2} AND {expr3} template.
                op.IsRange = def[0] == OperatorID.Between;
                // The list operators switch their default operand to a list, matching the IN
                // ({expr2}) template.
                if (def[0] == OperatorID.InList || def[0] == OperatorID.NotInList)
                    op.DefaultOperand.Kind = DataKind.List;
                Operators.Add(op);
                // The table has no is-null row; it is added right after NotEqual, so the store
                // receives Equal, NotEqual, is null, LessThan and the rest in that order.
                if (def[0] == OperatorID.NotEqual)
                    Operators.Add(CreateIsNullOperator());
            }
        }

        /// <summary>
        /// Called after the operator store has removed op: takes it off every attribute.
        /// </summary>
        public void DeleteOperator(Operator op)
        {
            // Removes op from each attribute reached through EntityRoot.Scan with these arguments;
            // the Operators store itself is not touched.
            EntityRoot.Scan(null, attr => attr.Operations.Remove(op), true);
        }

        /// <summary>
        /// Adds the editor to Editors when it is not there (null is allowed and ignored); an
        /// editor without an Id gets one.
        /// </summary>
        public void EnsureEditorExistance(ValueEditor editor)
        {
            // Contains checks this editor object; the Id check at the end separately keeps out a
            // different editor with a used Id.
            if (editor == null || Editors.Contains(editor))
                return;
            if (string.IsNullOrEmpty(editor.Id))
            {
                // Numbering starts past the current count and climbs until IDBase plus n is free:
                // with three editors it tries IDBase+"4", then "5", and so on.
                int n = Editors.Count;
                do { n++; } while (Editors.FindByID(editor.IDBase + n) != null);
                editor.Id = editor.IDBase + n;
            }
            // An editor arriving with an Id already used by another editor is not added, so the
            // first one stays; a generated Id always passes this check.
            if (Editors.FindByID(editor.Id) == null)
                Editors.Add(editor);
        }

        /// <summary>
        /// The macro with the given ID from Macros; an unknown one gives an empty value, never
        /// null.
        /// </summary>
        public IMacroValue GetMacroValue(string name)
        {
            // Linear search; the first macro whose ID matches by TextEq wins.
            foreach (var macro in Macros)
            {
                if (macro.ID.TextEq(name))
                    return macro;
            }
            // The fallback is a fresh object on each call and is not added to Macros.
            return new SimpleMacroValue(name, "");
        }

        public virtual Query CreateQuery(Query parentQuery = null)
        {
            // Virtual so a derived model can return its own query type.
            return new Query(this, parentQuery);
        }

        #endregion

        #region XML

        public void LoadFromXmlFile(string filePath, ModelReadWriteOptions options = ModelReadWriteOptions.All)
        {
            using (var reader = XmlReader.Create(filePath))
            {
                LoadFromXmlReader(reader, options);
            }
            // Reached only if the load did not throw, so a failed load keeps the previous path.
            FilePath = filePath;
        }

        public void LoadFromXmlStream(Stream stream, ModelReadWriteOptions options = ModelReadWriteOptions.All)
        {
            // Unlike the file variant, FilePath is left unchanged here and in LoadFromXmlString.
            using (var reader = XmlReader.Create(stream))
            {
                LoadFromXmlReader(reader, options);
            }
        }

        public void LoadFromXmlString(string xml, ModelReadWriteOptions options = ModelReadWriteOptions.All)
        {
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                LoadFromXmlReader(reader, options);
            }
        }

        /// <summary>
        /// Reads the DataModel element; unless options has KeepCurrent the model is cleared first.
        /// </summary>
        public void LoadFromXmlReader(XmlReader reader, ModelReadWriteOptions options)
        {
            // With KeepCurrent the file merges into current content: editors and aggregate
            // functions whose ID is present are skipped in LoadNode, while operators and entities
            // are read in as they come.
            if ((options & ModelReadWriteOptions.KeepCurrent) == 0)
                Clear();
            // MoveToContent skips non-content nodes so the reader sits on the root element, whose
            // attributes are read next; the root's name is not checked.
            reader.MoveToContent();
            while (reader.MoveToNextAttribute())
            {
                // Each attribute goes to both the core reader and the XmlSerializer, so either may
                // act on a given name.
                LoadAttribute(reader.Name, reader.Value);
                XmlSerializer.LoadModelAttribute(this, reader);
            }
            // Each child element is offered first to LoadNode, then to the serializer's
            // LoadModelNode, which is how a model type reads parts the core does not know.
            reader.ReadChildElements(r => { LoadNode(r, options); XmlSerializer.LoadModelNode(this, r, options); });
            // Raised once after all parts are read, not per element.
            OnModelLoaded();
        }

        protected virtual void LoadAttribute(string name, string value)
        {
            // Unknown attribute names are ignored here.
            if (name.TextEq("id")) ID = value;
            else if (name.TextEq("name")) Name = value;
        }

        protected virtual void LoadNode(XmlReader reader, ModelReadWriteOptions options)
        {
            // Elements other than the five named here are left to the serializer's LoadModelNode.
            if (reader.Name.TextEq("Description"))
                Description = reader.GetElementContentAsString();
            else if (reader.Name.TextEq("Editors"))
            {
                reader.ReadChildElements(r =>
                {
                    // When Create returns null for the type, the element is skipped.
                    var editor = ValueEditor.Create(r.GetAttribute("type"));
                    if (editor == null) return;
                    editor.LoadFromXmlReader(r);
                    // The first editor with a given Id wins, both over later elements and over
                    // editors kept by KeepCurrent.
                    if (Editors.FindByID(editor.Id) == null)
                        Editors.Add(editor);
                });
            }
            else if (reader.Name.TextEq("Operators"))
            {
                reader.ReadChildElements(r =>
                {
                    var op = CreateOperator();
                    op.LoadFromXmlReader(r);
                    // Added with no ID check; how duplicates are handled is up to the store's Add.
                    Operators.Add(op);
                });
            }
            else if (reader.Name.TextEq("AggrFunctions"))
            {
                reader.ReadChildElements(r =>
                {
                    var func = new AggrFunction();
                    func.LoadFromXmlReader(r);
                    // Clear restores the six defaults before a load without KeepCurrent, so a
                    // file's entries with the IDs COUNT, SUM, AVG and the like are skipped and the
                    // defaults stay.
                    if (AggrFunctions.FindByID(func.ID) == null)
                        AggrFunctions.Add(func);
                });
            }
            else if (reader.Name.TextEq("Entities"))
                EntityRoot.LoadFromXmlReader(reader);
        }

        public void SaveToXmlFile(string filePath, ModelReadWriteOptions options = ModelReadWriteOptions.All)
        {
            // UTF8Encoding(false) writes no byte order mark; Indent puts each element on its own
            // line.
            using (var writer = XmlWriter.Create(filePath, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
            {
                SaveToXmlWriter(writer, options);
            }
            // Set only after a successful write, as in LoadFromXmlFile.
            FilePath = filePath;
        }

        public void SaveToXmlStream(Stream stream, ModelReadWriteOptions options = ModelReadWriteOptions.All)
        {
            // Encoding is not set here, so the XmlWriterSettings default applies.
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
            {
                SaveToXmlWriter(writer, options);
            }
        }

        public string SaveToXmlString(ModelReadWriteOptions options = ModelReadWriteOptions.All)
        {
            var sb = new StringBuilder();
            // No XML declaration, so the result starts directly with the DataModel element.
            using (var writer = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
            {
                SaveToXmlWriter(writer, options);
            }
            return sb.ToString();
        }

        public void SaveToXmlWriter(XmlWriter writer, ModelReadWriteOptions options)
        {
            // XmlWriter needs attributes before any child content, so both attribute steps come
            // before either node step.
            writer.WriteStartElement("DataModel");
            SaveAttributes(writer, options);
            XmlSerializer.SaveModelAttributes(this, writer, options);
            // The serializer's nodes come before the core ones, so on load LoadModelNode sees them
            // before Description, Editors and the rest.
            XmlSerializer.SaveModelNodes(this, writer, options);
            SaveNodes(writer, options);
            writer.WriteEndElement();
        }

        protected virtual void SaveAttributes(XmlWriter writer, ModelReadWriteOptions options)
        {
            // ID is omitted when empty, while name is always written, even when empty.
            if (!string.IsNullOrEmpty(ID)) writer.WriteAttributeString("id", ID);
            writer.WriteAttributeString("name", Name);
        }

        /// <summary>
        /// Editors come before operators and entities, which refer to them by Id; operators before
        /// the entities, whose attributes list them.
        /// </summary>
        protected virtual void SaveNodes(XmlWriter writer, ModelReadWriteOptions options)
        {
            // Each part is written only when its flag is in options; a part left out is absent
            // from the file, and a later load keeps what Clear left for it.
            if ((options & ModelReadWriteOptions.Description) != 0)
                writer.WriteElementString("Description", Description);
            if ((options & ModelReadWriteOptions.Editors) != 0)
            {
                writer.WriteStartElement("Editors");
                foreach (var editor in Editors)
                    editor.SaveToXmlWriter(writer);
                writer.WriteEndElement();
            }
            if ((options & ModelReadWriteOptions.Operators) != 0)
                Operators.SaveToXmlWriter(writer);
            if ((options & ModelReadWriteOptions.AggrFunctions) != 0)
            {
                writer.WriteStartElement("AggrFunctions");
                foreach (var func in AggrFunctions)
                    func.SaveToXmlWriter(writer);
                writer.WriteEndElement();
            }
            if ((options & ModelReadWriteOptions.Entities) != 0)
                EntityRoot.SaveToXmlWriter(writer, "Entities");
        }

        #endregion

        #region JSON

        public async Task LoadFromJsonFileAsync(string filePath, ModelReadWriteOptions options = ModelReadWriteOptions.All)
        {
            // Opened read-only; FileMode.Open throws when the file does not exist.
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // ConfigureAwait(false) lets the rest of the method continue on any thread rather
                // than the caller's context.
                await LoadFromJsonStreamAsync(stream, options).ConfigureAwait(false);
            }
            FilePath = filePath;
        }

        public async Task LoadFromJsonStreamAsync(Stream stream, ModelReadWriteOptions options = ModelReadWriteOptions.All)
        {
            // Disposing the StreamReader also closes the given stream, so the caller cannot reuse
            // it afterwards.
            using (var textReader = new StreamReader(stream, Encoding.UTF8))
            using (var reader = new JsonTextReader(textReader))
            {
                // Moves onto the top-level StartObject that ReadFromJsonAsync requires; empty
                // input yields no such token and BadJsonFormatException is thrown.
                await reader.ReadAsync().ConfigureAwait(false);
                await ReadFromJsonAsync(reader, options).ConfigureAwait(false);
            }
        }

        public async Task LoadFromJsonStringAsync(string json, ModelReadWriteOptions options = ModelReadWriteOptions.All)
        {
            using (var reader = new JsonTextReader(new StringReader(json)))
            {
                await reader.ReadAsync().ConfigureAwait(false);
                await ReadFromJsonAsync(reader, options).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The reader is on the model's StartObject; unless options has KeepCurrent the model is
        /// cleared first.
        /// </summary>
        public async Task ReadFromJsonAsync(JsonReader reader, ModelReadWriteOptions options = ModelReadWriteOptions.All)
        {
            // Checked before Clear, so a bad start leaves the current model untouched.
            if (reader.TokenType != JsonToken.StartObject)
                throw new BadJsonFormatException(reader.Path);
            if ((options & ModelReadWriteOptions.KeepCurrent) == 0)
                Clear();
            // Each pass reads a property name; ReadOneModelPropFromJsonAsync must consume the
            // whole value so the next read lands on the next name or on the closing EndObject.
            // Running out of input also ends the loop.
            while (await reader.ReadAsync().ConfigureAwait(false) && reader.TokenType != JsonToken.EndObject)
            {
                // While the token is PropertyName, reader.Value holds the name.
                await ReadOneModelPropFromJsonAsync(reader, reader.Value.ToString()).ConfigureAwait(false);
            }
            OnModelLoaded();
        }

        protected virtual async Task ReadOneModelPropFromJsonAsync(JsonReader reader, string propName)
        {
            // Names are matched exactly by the switch, case included.
            switch (propName)
            {
                case "id":
                    // ReadAsStringAsync advances to the value and returns it as a string.
                    ID = await reader.ReadAsStringAsync().ConfigureAwait(false);
                    break;
                case "name":
                    Name = await reader.ReadAsStringAsync().ConfigureAwait(false);
                    break;
                case "desc":
                    Description = await reader.ReadAsStringAsync().ConfigureAwait(false);
                    break;
                case "editors":
                    // Moves onto the value's first token before the part reader takes over; the
                    // other parts do the same.
                    await reader.ReadAsync().ConfigureAwait(false);
                    await Editors.ReadFromJsonAsync(reader).ConfigureAwait(false);
                    break;
                case "operators":
                    await reader.ReadAsync().ConfigureAwait(false);
                    await Operators.ReadFromJsonAsync(reader).ConfigureAwait(false);
                    break;
                case "aggrFunctions":
                    await reader.ReadAsync().ConfigureAwait(false);
                    await AggrFunctions.ReadFromJsonAsync(reader).ConfigureAwait(false);
                    break;
                case "entroot":
                    await reader.ReadAsync().ConfigureAwait(false);
                    await EntityRoot.ReadFromJsonAsync(reader).ConfigureAwait(false);
                    break;
                default:
                    // SkipAsync passes over the whole value, nested objects included, so unknown
                    // properties do not stop the load.
                    await reader.SkipAsync().ConfigureAwait(false);
                    break;
            }
        }

        public async Task SaveToJsonFileAsync(string filePath, ModelReadWriteOptions options = ModelReadWriteOptions.All)
        {
            // false means overwrite rather than append; UTF8Encoding(false) writes no byte order
            // mark.
            using (var textWriter = new StreamWriter(filePath, false, new UTF8Encoding(false)))
            using (var writer = new JsonTextWriter(textWriter) { Formatting = Newtonsoft.Json.Formatting.Indented })
            {
                await WriteToJsonAsync(writer, options).ConfigureAwait(false);
            }
            FilePath = filePath;
        }

        public async Task<string> SaveToJsonStringAsync(ModelReadWriteOptions options = ModelReadWriteOptions.All)
        {
            var sb = new StringBuilder();
            // No Formatting is set, so unlike the file variant the string is written without
            // indentation.
            using (var writer = new JsonTextWriter(new StringWriter(sb)))
            {
                await WriteToJsonAsync(writer, options).ConfigureAwait(false);
            }
            return sb.ToString();
        }

        public async Task WriteToJsonAsync(JsonWriter writer, ModelReadWriteOptions options)
        {
            // Wraps the content in one object, the shape ReadFromJsonAsync expects to start on.
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            await WriteContentToJsonAsync(writer, options).ConfigureAwait(false);
            await writer.WriteEndObjectAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The parts in the order of SaveNodes: editors, operators, aggregate functions, then the
        /// entity tree ("entroot").
        /// </summary>
        protected virtual async Task WriteContentToJsonAsync(JsonWriter writer, ModelReadWriteOptions options)
        {
            // id and name are written whatever options holds; the other parts follow their flags.
            await writer.WritePropertyNameAsync("id").ConfigureAwait(false);
            await writer.WriteValueAsync(ID).ConfigureAwait(false);
            await writer.WritePropertyNameAsync("name").ConfigureAwait(false);
            await writer.WriteValueAsync(Name).ConfigureAwait(false);
            if ((options & ModelReadWriteOptions.Description) != 0)
            {
                await writer.WritePropertyNameAsync("desc").ConfigureAwait(false);
                await writer.WriteValueAsync(Description).ConfigureAwait(false);
            }
            if ((options & ModelReadWriteOptions.Editors) != 0)
            {
                await writer.WritePropertyNameAsync("editors").ConfigureAwait(false);
                await Editors.WriteToJsonAsync(writer).ConfigureAwait(false);
            }
            if ((options & ModelReadWriteOptions.Operators) != 0)
            {
                await writer.WritePropertyNameAsync("operators").ConfigureAwait(false);
                await Operators.WriteToJsonAsync(writer).ConfigureAwait(false);
            }
            if ((options & ModelReadWriteOptions.AggrFunctions) != 0)
            {
                await writer.WritePropertyNameAsync("aggrFunctions").ConfigureAwait(false);
                // Aggregate functions and the entity root get options passed on, while editors and
                // operators are written without them.
                await AggrFunctions.WriteToJsonAsync(writer, options).ConfigureAwait(false);
            }
            if ((options & ModelReadWriteOptions.Entities) != 0)
            {
                await writer.WritePropertyNameAsync("entroot").ConfigureAwait(false);
                await EntityRoot.WriteToJsonAsync(writer, options).ConfigureAwait(false);
            }
        }

        #endregion
    }
}
