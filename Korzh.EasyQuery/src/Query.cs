using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace Korzh.EasyQuery 
{
    public class Query
    {
        /// <summary>
        /// A serializer used to write and read the query's extra data in JSON
        /// </summary>
        private static JsonSerializer _jsonSerializer;

        /// <summary>
        /// Thrown for unknown attributes and operators, for ghost attributes found by Validate, and
        /// for a missing model.
        /// </summary>
        public class Error : Exception
        {
            public Error(string msg) : base(msg) { }
        }


        static Query() {
            // Registers the basic expression creator once, before any Query is created.
            EqExpression.RegisterCreator(new BasicExpressionsCreator());
            // ExtraData is written and read with camel-case property names.
            _jsonSerializer = JsonSerializer.Create(settings: new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }

        protected Condition _rootCondition;

        DataModel _model;

        protected string serializationQueryXml;

        protected SortedColumnList sortedColumns;

        protected ColumnStore justSortedColumns;

        protected ColumnStore columns;

        private Query _parent;

        private Korzh.Utils.TextStorage _texts;

        private Condition _extraConditions;

        private string _modelId;

        private QueryFormats _formats;

        public Query(DataModel model) : this(model, null) {
        }

        /// <summary>
        /// Arbitrary data stored only by the streamed JSON format; the XML and dictionary formats
        /// do not carry it.
        /// </summary>
        public dynamic ExtraData { get; private set; } = new ExpandoObject();

        private bool syncColSortOrder = true;


        private string extraColumns = "";

        protected string queryName = "";

        /// <summary>
        /// SetModel runs before the column stores exist, which is why it reaches them through ?.
        /// operators. Because it is virtual, an override runs before a derived constructor body. A
        /// sub query copies its parent's formats and gets no ID; only a top-level query gets a new
        /// GUID.
        /// </summary>
        public Query(DataModel model, Query parentQuery) {
            SetModel(model);
            _texts = TextResources.GetTexts();
            _parent = parentQuery;
            if (_parent != null) {
                GetFormats().CopyFrom(parentQuery.GetFormats());
            }
            else {
                ID = Guid.NewGuid().ToString();
            }

            sortedColumns = new SortedColumnList(this);
            columns = new ColumnStore(this, false);
            justSortedColumns = new ColumnStore(this, true);
        }

        public bool SyncColSortOrder {
            get { return syncColSortOrder; }
            set {
                if (syncColSortOrder != value) {
                    syncColSortOrder = value;
                }
            }
        }

        /// <summary>
        /// Lets the column stores raise SortOrderChanged on the query.
        /// </summary>
        internal void InnerSortOrderChanged(SortOrderChangedEventArgs e) {
            OnSortOrderChanged(e);
        }

        protected virtual void OnSortOrderChanged(SortOrderChangedEventArgs e) {
            SortOrderChanged?.Invoke(this, e);
        }

        public event SortOrderChangedEventHandler SortOrderChanged;

        public event ColumnsChangingEventHandler ColumnsChanging;

        protected internal void OnColumnsChanging(ColumnsChangingEventArgs e) {
            ColumnsChanging?.Invoke(this, e);
        }

        public event ColumnsChangedEventHandler ColumnsChanged;

        protected internal void OnColumnsChanged(ColumnsChangeEventArgs e) {
            // The sender is the Columns store, not the query.
            ColumnsChanged?.Invoke(Columns, e);
        }

        /// <summary>
        /// The list of all current sorted columns. Both yet sorted and "just sorted" (which will be sorted after execution of the query)
        /// </summary>
        public SortedColumnList SortedColumns {
            get { return sortedColumns; }
        }

        /// <summary>
        /// The list of the current columns, which will be sorted
        /// </summary>
        public ColumnStore JustSortedColumns {
            get { return justSortedColumns; }
        }

        /// <summary>
        /// The list of the all current columns (including those "just sorted")
        /// </summary>
        public ColumnStore Columns {
            get { return columns; }
        }


        /// <summary>
        /// The parent query object for sub queries.
        /// </summary>
        public Query Parent { get { return _parent; } }

        /// <summary>
        /// A SubQuery EntityAttrExpr have to reference(query-by) a ParentQuery column.
        /// This method should return one of them, where row/column value should be obtained from the row/column at the current query execution time.
        /// Additionally RootAttr should be correctly defined.
        /// this.ParentQuery should correctly reference the parent query.
        /// </summary>
        /// <returns></returns>
        public virtual Entity GetParentQueryRootEntity() {
            // The base class has no parent root entity; override this for sub queries.
            return null;
        }

        public string ExtraColumns {
            get { return extraColumns; }
            set { extraColumns = value; }
        }

        public Korzh.Utils.TextStorage Texts { get { return _texts; } }

        public virtual Column CreateColumn() {
            return new Column() { Model = this.Model };
        }

        protected virtual Column CreateColumnCore() {
            return CreateColumn();
        }

        /// <summary>
        /// Creates a column from its description: the given expression, or the attribute, inside
        /// the aggregate function when one is named.
        /// </summary>
        public virtual Column CreateColumn(in IColumnDescriptor desc) {
            var col = CreateColumnCore();
            EqExpression expr = desc.Expr;
            if (expr == null && !string.IsNullOrEmpty(desc.AttrId)) {
                expr = CreateEntityAttrExpr(desc.AttrId);
                if (!string.IsNullOrEmpty(desc.FuncId))
                    expr = CreateAggrFuncExpr(desc.FuncId, expr);
            }
            col.Expr = expr;
            if (desc.Caption != null)
                col.Caption = desc.Caption;
            col.Sorting = desc.Sorting;
            col.IsHidden = desc.IsHidden;
            return col;
        }

        /// <summary>
        /// Gives a query type the chance to replace an expression read into a condition or column.
        /// </summary>
        protected internal virtual EqExpression PostProcessExpr(EqExpression expr) {
            return expr;
        }

        public virtual Column CreateColumn(EntityAttr attr) {
            Column col = CreateColumn();
            col.Expr = CreateEntityAttrExpr(attr);
            return col;
        }

        /// <summary>
        /// Throws Error when attrId is not in the model. A null caption keeps the column's default
        /// caption.
        /// </summary>
        public virtual Column CreateColumn(string attrId, string caption = null, SortDirection sorting = SortDirection.None) {
            EntityAttr attr = Model.FindEntityAttr(attrId);
            if (attr == null) {
                throw new Error("Can't find attribute '" + attrId + "'");
            }
            Column col = CreateColumn(attr);
            if (caption != null) {
                col.Caption = caption;
            }
            col.Sorting = sorting;
            return col;
        }

        [Obsolete("Use CreateConditionGroup instead")]
        public virtual Condition CreatePredicate() {
            return new Condition(this, ConditionTag.Group);
        }


        public virtual Condition CreateConditionGroup() {
            return new Condition(this, ConditionTag.Group);
        }

        /// <summary>
        /// A group flagged silent, used for ExtraConditions.
        /// </summary>
        public Condition CreateSilentConditionGroup() {
            var silentCond = CreateConditionGroup();
            silentCond._isSilent = true;
            return silentCond;
        }

        /// <summary>
        /// The top group of the conditions tree, flagged as root.
        /// </summary>
        protected virtual Condition CreateRootCondition() {
            var root = CreateConditionGroup();
            root._isRoot = true;
            return root;
        }

        public virtual Condition CreateSimpleCondition() {
            return new Condition(this, ConditionTag.Simple);
        }

        /// <summary>
        /// Unlike CreateEntityAttrExpr(string), an unknown attribute or operator id throws Error
        /// here instead of producing a ghost.
        /// </summary>
        public Condition CreateSimpleCondition(string attrId, string operatorId, params string[] values) {
            Condition pred = CreateSimpleCondition();

            var attr = Model.FindEntityAttr(attrId);

            if (attr == null) {
                throw new Error($"Can't find attribute '{attrId}'");
            }

            var op = Model.Operators.FindByID(operatorId); 
            if(op == null) {
                throw new Error($"Can't find operator '{operatorId}'");
            }

            pred.BaseExpr = CreateEntityAttrExpr(attr);
            pred.Operator = op;

            // Value expressions are numbered from 1, and position 1 is the operator's first
            // operand. Each constant takes its operand's data type, or the attribute's type when
            // the operand gives DataType.Unknown. For example, a Date attribute with an untyped
            // operand yields a Date constant. With no values, the condition holds only the
            // attribute and the operator.
            int idx = 1;
            foreach (string constVal in values) {
                var operand = op.GetOperand(idx);
                // get DataType (for constExpr) from the operand or from the attribitue
                var dataType = operand.DataType;
                if (dataType == DataType.Unknown) dataType = attr.DataType;

                var expr = new ConstExpr(Model, dataType: dataType, aKind: operand.Kind, val: constVal);
                pred.SetValueExpr(idx, expr);
                idx++;
            }

            return pred;
        }

        public Condition CreateSimpleCondition(string attrId, string operatorId, params EqExpression[] values) {
            Condition pred = CreateSimpleCondition();

            var attr = Model.FindEntityAttr(attrId);

            if (attr == null) {
                throw new Error($"Can't find attribute '{attrId}'");
            }

            var op = Model.Operators.FindByID(operatorId);
            if (op == null) {
                throw new Error($"Can't find operator '{operatorId}'");
            }

            pred.BaseExpr = CreateEntityAttrExpr(attr);
            pred.Operator = op;

            int idx = 1;
            foreach (EqExpression valExpr in values) {
                pred.SetValueExpr(idx, valExpr);
                idx++;
            }

            return pred;
        }

        public Condition CreateSimpleCondition(EntityAttr attr, Operator op, params EqExpression[] exprs) {
            Condition pred = CreateSimpleCondition();
            pred.BaseExpr = CreateEntityAttrExpr(attr);
            pred.Operator = op;
            int idx = 1;
            foreach(var expr in exprs) {
                pred.SetValueExpr(idx, expr);
                idx++;
            }
            return pred;
        }

        /// <summary>
        /// Creates an expression which refers the specified attribute.
        /// </summary>
        /// <param name="attr">The attribute</param>
        /// <returns></returns>
        public virtual EntityAttrExpr CreateEntityAttrExpr(EntityAttr attr) {
            return new EntityAttrExpr(Model, attr);
        }

        /// <summary>
        /// An unknown id produces a ghost attribute instead of an error, so content that refers to
        /// attributes absent from the model still loads. Validate reports such ghosts. This reads
        /// _model directly, so a model must be set.
        /// </summary>
        public EntityAttrExpr CreateEntityAttrExpr(string attrId) {
            var attr = _model.EntityRoot.FindAttribute(EntityAttrProp.ID, attrId);
            if(attr == null) {
                attr = _model.CreateGhostAttribute(attrId);
            }
            return CreateEntityAttrExpr(attr);
        }

        /// <summary>
        /// If IsParentQueryAttrMode returns true , This methos should be overriden to create an expression referring ParentQuery
        /// </summary>
        /// <param name="attr">an attribute of ParentQuery.RootEntity</param>
        /// <returns></returns>
        public virtual EntityAttrExpr CreateParentEntityAttrExpr(EntityAttr attr) {
            // Returns null in the base class; override this when parent query attributes are used.
            return null;
        }

        public virtual AggrFuncExpr CreateAggrFuncExpr(string funcID, EqExpression argExpr) {
            return new AggrFuncExpr(Model, funcID, argExpr);
        }

        public virtual EqExpression CreateQueryExpr() {
            // Always throws in this class.
            throw new NotImplementedException("Can't create a sub query expression in this class (Query). Try to use DbQuery class instead");
        }

        /// <summary>
        /// The sub query shares this query's model and keeps this query as its parent.
        /// </summary>
        public virtual Query CreateSubQuery() {
            return new Query(this.Model, this);
        }

        public virtual Condition Root { get { return _rootCondition; } }

        public Condition ExtraConditions {
            get { return _extraConditions; }
        }

        public bool IsEmpty {
            // Reads Root, so a model must be set.
            get { return Columns.Count == 0 && Root.IsEmpty; }
        }

        protected virtual void CheckModelObject(DataModel model) {
        }

        /// <summary>
        /// The current data model.
        /// </summary>
        public virtual DataModel Model {
            get { return _model; }
            // The order matters. The query is cleared while the old model is still set, and the
            // old model's handler is removed before SetModel subscribes to the new one. Only after
            // that are listeners told. Assigning the same model again does nothing.
            set {
                if (_model != value) {
                    if (value != null) {
                        CheckModelObject(value);
                    }
                    Clear();
                    if (_model != null) {
                        _model.ModelChanged -= Model_Changed;
                    }
                    SetModel(value);
                    NotifyModelChanged();
                }
            }
        }

        /// <summary>
        /// Root is reset to null first, so with a null model Root stays null, and members that use
        /// Root need a model. XML held in serializationQueryXml is loaded once the new root exists,
        /// then dropped so that a later model change does not load it again.
        /// </summary>
        protected virtual void SetModel(DataModel newModel) {
            _model = newModel;
            _rootCondition = null;
            if (_model != null) {
                _modelId = _model.ID;
                _rootCondition = CreateRootCondition();
                _extraConditions = CreateSilentConditionGroup();
                if (serializationQueryXml != null) {
                    LoadFromXmlString(serializationQueryXml, QueryReadWriteOptions.All);
                    serializationQueryXml = null;
                }

                _model.ModelChanged += Model_Changed;
            }

            Columns?.UpdateModel();
            JustSortedColumns?.UpdateModel();
        }

        /// <summary>
        /// Raises when model changed 
        /// </summary>
        public event EventHandler ModelChanged;

        private void Model_Changed(object sender, EventArgs e) {
            NotifyModelChanged();
        }

        private void NotifyModelChanged() {
            if (ModelChanged != null) {
                ModelChanged(this, new EventArgs());
            }
            // Every model change, whether an assignment or an event from the model, also raises
            // ConditionsChanged with default arguments.
            OnConditionsChanged(ConditionsChangeEventArgs.Default);
        }

        public string GetConditionsText(QueryTextFormats formats) {
            return Root.GetText(formats, "", "");
        }

        /// <summary>
        /// Creates and adds a condition grouper to the end of query conditions or any subgroup
        /// </summary>
        /// <param name="parent">A parent condition  grouper</param>
        /// <param name="index">An position to insert a new conditiong grouper</param>
        /// <returns></returns>
        public Condition AddConditionGroup(Condition parent = null, int index = -1) {
            CheckDataModel();
            if (parent == null) {
                parent = Root;
            }
            Condition group = CreateConditionGroup();
            // A new group gets the opposite linking of its parent: All under an Any parent, Any
            // under anything else. Nested levels therefore alternate.
            if (parent.Linking == Condition.LinkType.Any) {
                group.Linking = Condition.LinkType.All;
            }
            else {
                group.Linking = Condition.LinkType.Any;
            }

            // A negative index appends the group; any other index inserts it at that position.
            if (index < 0) {
                parent.Conditions.Add(group);
            }
            else {
                parent.Conditions.Insert(index, group);
            }
            return group;
        }

        /// <summary>
        /// Creates and adds a column (i.e. an attribute to show in the result dataset)
        /// </summary>
        /// <param name="attrId">attribute (property) id</param>
        /// <param name="caption">caption for that column </param>
        /// <param name="sorting">sorts dataset by the column</param>
        /// <returns></returns>
        public Column AddSimpleColumn(string attrId, string caption = null, SortDirection sorting = SortDirection.None) {
            Column col = CreateColumn(attrId, caption, sorting);
            Columns.Add(col);
            return col;
        }

        /// <summary>
        /// Returns the first operand's value only when the condition found for attr is a simple
        /// "Equal" condition. Any other match, or no match, gives null.
        /// </summary>
        public string GetOneValueForAttr(EntityAttr attr) {
            var cond = Root.FindCondByAttr(attr);
            if (cond != null && !cond.IsGroup && cond.Operator.ID == "Equal") {
                return cond.Expressions[1].Value;
            }
            return null;
        }

        [DefaultValue("")]
        public string Name {
            get { return queryName; }
            set { queryName = value; }
        }

        public string ID {get; set;}

        public System.Threading.SynchronizationContext MainSyncContext { get; set; }

        public QueryFormats GetFormats() {
            // Created on first use; override CreateFormats to supply another QueryFormats.
            if (_formats == null) {
                _formats = CreateFormats();
            }
            return _formats;
        }

        protected virtual QueryFormats CreateFormats() {
            return new QueryFormats();
        }

        [Obsolete("Use Formats property of SqlQueryBuilder or EqServiceProvider instead")]
        public QueryFormats Formats{
            get {
                return GetFormats();
            }
        }

        [DefaultValue("")]
        public string Description { get; set; }

        [DefaultValue(false)]
        public bool StoreModelPath { get; set; }

        [DefaultValue(false)]
        public bool StoreOptions { get; set; }

        /// <summary>
        /// The path to a file with this query 
        /// </summary>
        public string FilePath { get; private set; }

        public int TimezoneOffset { 
            get; set; 
        }

        protected virtual void CoreClear() {
            // Root is null when no model is set.
            if (Root != null) {
                Root.Conditions.Clear();
            }
            if (SortedColumns != null && SortedColumns.Count > 0) {
                SortedColumns.Clear();
            }
            if (Columns != null && Columns.Count > 0) {
                Columns.Clear();
            }
            if (JustSortedColumns != null && JustSortedColumns.Count > 0) {
                JustSortedColumns.Clear();
            }
        }

        /// <summary>
        /// Clear all columns, conditions and sorted columns collections and corresponding data structures
        /// </summary>
        public void Clear() {
            CoreClear();
        }

        /// <summary>
        /// Rebuilds SortedColumns with the sorted just-sorted columns first, then the sorted
        /// regular columns, each in its own list order. With changeInnerIndex, innerSortIndex is
        /// numbered across both lists. For example, two sorted just-sorted columns and one sorted
        /// regular column get 0, 1 and 2.
        /// </summary>
        protected internal void ResyncSortingList(bool changeInnerIndex) {
            sortedColumns.BeginUpdate();
            try {
                int idx = 0;
                sortedColumns.Clear();
                foreach (Column col in JustSortedColumns) {
                    if (col.Sorting != SortDirection.None) {
                        if (changeInnerIndex) col.innerSortIndex = idx;
                        SortedColumns.Add(col);
                        idx++;
                    }
                }
                foreach (Column col in Columns) {
                    if (col.Sorting != SortDirection.None) {
                        if (changeInnerIndex) col.innerSortIndex = idx;
                        SortedColumns.Add(col);
                        idx++;
                    }
                }
            }
            finally {
                // Runs in finally so that BeginUpdate and EndUpdate stay balanced even when adding
                // a column throws.
                sortedColumns.EndUpdate();
            }
        }

        protected internal virtual void OnConditionsChanged(ConditionsChangeEventArgs e) {
            if (ConditionsChanged != null) {
                ConditionsChanged(this, e);
            }
        }

        protected virtual void OnSubQueryConditionsChanged(ConditionsChangeEventArgs e) {
            if (SubQueryConditionsChanged != null) {
                SubQueryConditionsChanged(this, e);
            }
        }

        public event ConditionsChangedEventHandler ConditionsChanged;

        public event ConditionsChangedEventHandler SubQueryConditionsChanged;

        /// <summary>
        /// Check if DataModel has been assigned. If not then throws an Error exception.
        /// </summary>
        public void CheckDataModel() {
            if (Model == null) {
                throw new Error(Texts.Get("errDataModel"));
            }
        }


        /// <summary>
        /// A missing model is reported first. After that, Error is thrown for the first column and
        /// then the first condition that refers to an unrecognized attribute. "&lt;custom&gt;" is
        /// shown when the item has no base attribute.
        /// </summary>
        public void Validate() {
            CheckDataModel();

            if (Columns.ContainsGhosts(out Column badCol)) {
                throw new Error(
                    $"Unrecognized attribute '{(badCol.BaseAttr != null ? badCol.BaseAttr.ID : "<custom>")}' in column '{badCol.Caption}'"
                    );
            }

            if(Root.ContainsGhosts(out Condition badCond)) {
                throw new Error(
                    $"Unrecognized attribute '{(badCond.BaseAttr != null ? badCond.BaseAttr.ID : "<custom>")}' in conditions"
                    );
            }
        }


        #region Model Reading functions


        /// <summary>
        /// Creates new empty object of a DataModel. Override this to create an instant of data model of some special kind
        /// </summary>
        /// <returns>A newly created DataModel object</returns>
        public virtual DataModel NewModel() {
            return new DataModel();
        }

        public Func<string, DataModel> ModelResolver { get; set; }

        /// <summary>
        /// The model is replaced only when a resolver is set and the id differs. A new model clears
        /// the query through the Model setter.
        /// </summary>
        protected void ResolveDataModel(string modelId) {
            if (Model?.ID != modelId && ModelResolver != null) {
                Model = ModelResolver(modelId);
            }
        }
        #endregion


        #region Xml
        /// <summary>
        /// Loads a query from an XML stream. 
        /// </summary>
        /// <param name="stream">A stream to read from</param>
        /// <param name="options">Flags to specify which parts of the query to read</param>
        [Obsolete("Use LoadFromXmlStream instead.")]
        public void LoadFromStream(Stream stream, QueryReadWriteOptions options = QueryReadWriteOptions.All) {
            LoadFromXmlStream(stream, options);
        }

        /// <summary>
        /// Loads a query from an XML stream. 
        /// </summary>
        /// <param name="stream">A stream to read from</param>
        /// <param name="options">Flags to specify which parts of the query to read</param>
        public void LoadFromXmlStream(Stream stream, QueryReadWriteOptions options = QueryReadWriteOptions.All) {
            using (XmlReader reader = XmlReader.Create(stream)) {
                LoadFromXmlReader(reader, options);
            }
        }

        /// <summary>
        /// Loads a query from an XML file. 
        /// </summary>
        /// <param name="path">XML file path to read from</param>
        /// <param name="options">Flags to specify which parts of the query to read</param>
        [Obsolete("]Use LoadFromXmlFile instead.")]
        public void LoadFromFile(string path, QueryReadWriteOptions options = QueryReadWriteOptions.All) {
            LoadFromXmlFile(path, options);
        }



        /// <summary>
        /// Loads a query from an XML file. 
        /// </summary>
        /// <param name="path">XML file path to read from</param>
        /// <param name="options">Flags to specify which parts of the query to read</param>
        public void LoadFromXmlFile(string path, QueryReadWriteOptions options = QueryReadWriteOptions.All) {
            using (XmlReader reader = XmlReader.Create(path)) {
                LoadFromXmlReader(reader, options);
            }
        }

        /// <summary>
        /// Loads a query from an XML string. 
        /// </summary>
        /// <param name="xml">A strging with XML document to read from</param>
        /// <param name="options"></param>
        [Obsolete("Use LoadFromXmlString instead.")]
        public void LoadFromString(string xml, QueryReadWriteOptions options = QueryReadWriteOptions.All) {
            LoadFromXmlString(xml, options);
        }

        /// <summary>
        /// Loads a query from an XML string. 
        /// </summary>
        /// <param name="xml">A strging with XML document to read from</param>
        /// <param name="options"></param>
        public void LoadFromXmlString(string xml, QueryReadWriteOptions options = QueryReadWriteOptions.All) {
            using (XmlReader reader = XmlReader.Create(new StringReader(xml))) {
                LoadFromXmlReader(reader, options);
            }
        }

        public void LoadFromXmlReader(XmlReader reader, QueryReadWriteOptions options) {

            // A flag test passes only when all bits of that option are set. Only the selected
            // parts go into update mode and are cleared, so loading replaces them and leaves the
            // other parts as they were.
            if ((options & QueryReadWriteOptions.Conditions) == QueryReadWriteOptions.Conditions) {
                this.Root.BeginUpdate();
            }
            if ((options & QueryReadWriteOptions.Columns) == QueryReadWriteOptions.Columns) {
                this.Columns.BeginUpdate();
            }

            try {
                if ((options & QueryReadWriteOptions.Conditions) == QueryReadWriteOptions.Conditions) {
                    this.Root.Conditions.Clear();
                }

                if ((options & QueryReadWriteOptions.Columns) == QueryReadWriteOptions.Columns) {
                    this.Columns.Clear();
                }

                while (reader.Read()) {

                    if (reader.NodeType == XmlNodeType.Element) {

                        // The Query element's id and name attributes are read here; every other
                        // element goes to LoadNode.
                        if (Utils.TextEq(reader.Name, "Query")) {
                            while (reader.MoveToNextAttribute()) {
                                if (Utils.TextEq(reader.Name, "id")) {
                                    ID = reader.Value;
                                }
                                else if (Utils.TextEq(reader.Name, "name")) {
                                    queryName = reader.Value;
                                }
                            }
                        }
                        else {
                            LoadNode(reader, options);
                        }

                    }
                }
            }
            finally {
                // Each update started above is ended here, even when reading throws.
                if ((options & QueryReadWriteOptions.Conditions) == QueryReadWriteOptions.Conditions) {
                    this.Root.EndUpdate();
                }

                if ((options & QueryReadWriteOptions.Columns) == QueryReadWriteOptions.Columns) {
                    this.Columns.EndUpdate();
                }

            }

        }

        /// <summary>
        /// Override LoadNode together with SaveNodes to add elements. Description, Columns,
        /// JustSortedColumns and Conditions are read only when their option flag is set, and a
        /// Model element only when StoreModelPath is true.
        /// </summary>
        protected virtual void LoadNode(XmlReader reader, QueryReadWriteOptions rwOptions) {
            if (Utils.TextEq(reader.Name, "Description") && (rwOptions & QueryReadWriteOptions.Description) == QueryReadWriteOptions.Description) {
                Description = Utils.GetElementContentAsString(reader);
            }
            else if (Utils.TextEq(reader.Name, "Model") || Utils.TextEq(reader.Name, "DataModel")) {
                if (StoreModelPath) {
                    LoadModelFromXmlReader(reader);
                }
            }
            else if (Utils.TextEq(reader.Name, "Columns") && (rwOptions & QueryReadWriteOptions.Columns) == QueryReadWriteOptions.Columns) {
                Columns.LoadFromXmlReader(reader);
            }
            else if (Utils.TextEq(reader.Name, "JustSortedColumns") && (rwOptions & QueryReadWriteOptions.Columns) == QueryReadWriteOptions.Columns) {
                JustSortedColumns.LoadFromXmlReader(reader);
            }
            else if (Utils.TextEq(reader.Name, "Conditions") && (rwOptions & QueryReadWriteOptions.Conditions) == QueryReadWriteOptions.Conditions) {
                _rootCondition.LoadFromXmlReader(reader);
            }
        }

        /// <summary>
        /// A given id is resolved to a model first. A model must exist after that, and a path
        /// attribute loads that file into it.
        /// </summary>
        private void LoadModelFromXmlReader(XmlReader reader) {
            string id = reader.GetAttribute("id");
            if (id != null) {
                ResolveDataModel(id);
            }

            CheckDataModel();

            string path = reader.GetAttribute("path");
            if (path != null) {
                Model.LoadFromXmlFile(path, ModelReadWriteOptions.All);
            }
        }

        public void SaveToXmlWriter(XmlWriter writer, QueryReadWriteOptions rwOptions) {
            // Attributes of Query must be written before any child element. "name" is always
            // written, "id" only when set.
            writer.WriteStartElement("Query");
            if (!string.IsNullOrEmpty(ID)) {
                writer.WriteAttributeString("id", ID);
            }
            writer.WriteAttributeString("name", this.Name);
            if ((rwOptions & QueryReadWriteOptions.Description) == QueryReadWriteOptions.Description) {
                writer.WriteElementString("Description", this.Description);
            }
            // The model's id and path are written only when StoreModelPath is on and a model is
            // set.
            if (StoreModelPath) {
                if (Model != null) {
                    writer.WriteStartElement("DataModel");
                    writer.WriteAttributeString("id", Model.ID);
                    writer.WriteAttributeString("path", Model.FilePath);
                    writer.WriteEndElement();
                }
            }

            // Nodes from SaveNodes, the formats in this class, come before columns and conditions.
            SaveNodes(writer, rwOptions);

            if ((rwOptions & QueryReadWriteOptions.Columns) == QueryReadWriteOptions.Columns) {
                this.Columns.SaveToXmlWriter(writer, "Columns");
                this.JustSortedColumns.SaveToXmlWriter(writer, "JustSortedColumns");
            }

            if ((rwOptions & QueryReadWriteOptions.Conditions) == QueryReadWriteOptions.Conditions) {
                this._rootCondition.SaveToXmlWriter(writer);
            }
            writer.WriteEndElement();
        }

        protected virtual void SaveNodes(XmlWriter writer, QueryReadWriteOptions rwOptions) {
            if ((rwOptions & QueryReadWriteOptions.Formats) == QueryReadWriteOptions.Formats) {
                GetFormats().SaveToXmlWriter(writer, "Formats");
            }
        }

        /// <summary>
        /// Saves a query to an XML stream.
        /// </summary>
        /// <param name="stream">A stream where to write <see cref="Query"/> content</param>
        /// <param name="options">Represents flags to specify which information of <see cref="Query"/> to write</param>
        [Obsolete("Use SaveToXmlStream instead.")]
        public void SaveToStream(Stream stream, QueryReadWriteOptions options = QueryReadWriteOptions.Content) {
            SaveToXmlStream(stream, options);
        }

        /// <summary>
        /// Saves a query to an XML stream.
        /// </summary>
        /// <param name="stream">A stream where to write <see cref="Query"/> content</param>
        /// <param name="options">Represents flags to specify which information of <see cref="Query"/> to write</param>
        public void SaveToXmlStream(Stream stream, QueryReadWriteOptions options = QueryReadWriteOptions.Content) {
            using (XmlWriter writer = XmlWriter.Create(stream)) {
                SaveToXmlWriter(writer, options);
            }
        }

        /// <summary>
        /// Saves a query to an XML string.
        /// </summary>
        /// <param name="options">Represents flags to specify which information of <see cref="Query"/> to write</param>
        [Obsolete("Use SaveToXmlString instead.")]
        public void SaveToString(QueryReadWriteOptions options = QueryReadWriteOptions.Content) {
            SaveToXmlString(options);
        }

        /// <summary>
        /// Saves a query to an XML string.
        /// </summary>
        /// <param name="options">Represents flags to specify which information of <see cref="Query"/> to write</param>
        public string SaveToXmlString(QueryReadWriteOptions options = QueryReadWriteOptions.Content) {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.CloseOutput = true;
            using (StringWriter strWriter = new StringWriter()) {
                using (XmlWriter writer = XmlWriter.Create(strWriter, settings)) {
                    this.SaveToXmlWriter(writer, options);
                    // Flushes so that everything buffered by the XmlWriter is in strWriter before
                    // ToString reads it.
                    writer.Flush();
                    return strWriter.ToString();
                }
            }
        }

        /// <summary>
        /// Saves a query to an XML file. 
        /// <see cref="FilePath"/> property will be adjusted to path parameter value.
        /// </summary>
        /// <param name="path">File path</param>
        /// <param name="options">Represents flags to specify which information of <see cref="Query"/> to write</param>
        [Obsolete("Use SaveToXmlFile instead.")]
        public void SaveToFile(string path, QueryReadWriteOptions options = QueryReadWriteOptions.Content) {
            SaveToXmlFile(path, options);
        }

        /// <summary>
        /// Saves a query to an XML file. 
        /// <see cref="FilePath"/> property will be adjusted to path parameter value.
        /// </summary>
        /// <param name="path">File path</param>
        /// <param name="options">Represents flags to specify which information of <see cref="Query"/> to write</param>
        public void SaveToXmlFile(string path, QueryReadWriteOptions options = QueryReadWriteOptions.Content) {
            // FilePath is set before writing, so it changes even if the write fails.
            // FileMode.Create replaces an existing file.
            this.FilePath = path;
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.CloseOutput = true;
            using (FileStream fstream = new FileStream(path, FileMode.Create)) {
                using (XmlWriter writer = XmlWriter.Create(fstream, settings)) {
                    this.SaveToXmlWriter(writer, options);
                }
            }
        }

        #endregion

        #region Load/Save Dictionary (Used by JSON)
        
        /// <summary>
        /// Loads a Query object from a JSON dictionary
        /// </summary>
        /// <param name="dict">Source dictionary</param>
        public void LoadFromJsonDict(JsonDict dict) {
            LoadFromJsonDict(dict, QueryReadWriteOptions.All);
        }

        /// <summary>
        /// Loads a Query object from a JSON dictionary with some options
        /// </summary>
        /// <param name="dict">Source dictionary</param>
        /// <param name="rwOptions">Options to specify what information should be loaded</param>
        public void LoadFromJsonDict(JsonDict dict, QueryReadWriteOptions rwOptions) {
            // Requires a model. Only the selected parts are put in update mode and cleared, and a
            // null dict leaves them empty. The keys read are those written by SaveToJsonDict
            // ("columns", "justsorted", "root", "formats"), not the streamed names ("cols",
            // "justsortcols").
            CheckDataModel();

            if ((rwOptions & QueryReadWriteOptions.Conditions) == QueryReadWriteOptions.Conditions) {
                this.Root.BeginUpdate();
            }
            if ((rwOptions & QueryReadWriteOptions.Columns) == QueryReadWriteOptions.Columns) {
                this.Columns.BeginUpdate();
            }

            try {
                if ((rwOptions & QueryReadWriteOptions.Conditions) == QueryReadWriteOptions.Conditions) {
                    this.Root.Conditions.Clear();
                }

                if ((rwOptions & QueryReadWriteOptions.Columns) == QueryReadWriteOptions.Columns) {
                    this.Columns.Clear();
                }

                if (dict != null) {
                    
                    if (dict.TryGetValue("id", out object idObj) && idObj != null) {
                        ID = idObj.ToString();
                    }

                    if(dict.TryGetValue("name", out object nameObj) && nameObj != null) {
                        Name = nameObj.ToString();
                    }

                    if (dict.TryGetValue("description", out object descObj) && descObj != null) {
                        Description = descObj.ToString();
                    }

                    // Accepts any value whose text is an integer, for example the number 60 or the
                    // string "60".
                    if (dict.TryGetValue("timezoneOffset", out object tzOffsetObj) && tzOffsetObj != null) {
                        TimezoneOffset = int.Parse(tzOffsetObj.ToString());
                    }

                    if ((rwOptions & QueryReadWriteOptions.Columns) == QueryReadWriteOptions.Columns) {
                        if (dict.TryGetValue("columns", out object colsObjObj)) {
                            Columns.LoadFromJsonDict(colsObjObj as IEnumerable);
                        }
                        if (dict.TryGetValue("justsorted", out object justSortedObj)) {
                            JustSortedColumns.LoadFromJsonDict(justSortedObj as IEnumerable);
                        }
                    }

                    if((rwOptions & QueryReadWriteOptions.Conditions) == QueryReadWriteOptions.Conditions) {
                        // "root" is used only when it is a JsonDict; values of any other shape are
                        // ignored.
                        if (dict.TryGetValue("root", out object rootCondObj) && rootCondObj != null && rootCondObj is JsonDict rootCondDict) {
                            Root.LoadFromJsonDict(rootCondDict);
                        }
                    }

                    if((rwOptions & QueryReadWriteOptions.Formats) == QueryReadWriteOptions.Formats) {
                        if (dict.TryGetValue("formats", out object formatObj)) {
                            var formats = GetFormats();
                            if (formatObj != null && formatObj is JsonDict formatDict) {
                                formats.LoadFromJsonDict(formatDict);
                            }
                        }
                    }

                }
            } 
            catch(Exception e) {
                Console.WriteLine(e.Message);
                throw;
            }
            finally {
                if ((rwOptions & QueryReadWriteOptions.Conditions) == QueryReadWriteOptions.Conditions) {
                    this.Root.EndUpdate();
                }

                if ((rwOptions & QueryReadWriteOptions.Columns) == QueryReadWriteOptions.Columns) {
                    this.Columns.EndUpdate();
                }
            }
        }



        /// <summary>
        /// Saves the Query object to a JSON dictionary
        /// </summary>
        /// <returns>A JSON dictionary containing query content</returns>
        public JsonDict SaveToJsonDict() {

            // This dictionary format is separate from the streamed JSON, and its key names differ.
            // Keep it in step with LoadFromJsonDict.
            JsonDict dict = new JsonDict();

            if (!string.IsNullOrEmpty(ID)) {
                dict["id"] = ID;
            }
            dict["name"] = Name;
            dict["description"] = Description;
            
            dict["modelId"] = Model?.ID;

            var rootCond = new JsonDict();
            rootCond["linkType"] = Root.LinkingStr;
            IList<JsonDict> conds = new List<JsonDict>();
            ConditionsToDictionary(conds, Root);
            rootCond["conditions"] = conds;
            dict["root"] = rootCond;

            IList<JsonDict> cols = new List<JsonDict>();
            ColumnsToDictionary(Columns, cols);
            dict["columns"] = cols;

            IList<JsonDict> justSortedCols = new List<JsonDict>();
            ColumnsToDictionary(JustSortedColumns, justSortedCols);
            dict["justsorted"] = justSortedCols;

            QueryFormats formats = GetFormats();

            if (formats != null) {
                var formatsDict = new JsonDict();
                
                formats.SaveToJsonDict(formatsDict);
                dict["formats"] = formatsDict;
            }
            return dict;
        }

        private void ColumnsToDictionary(ColumnStore columns, IList<JsonDict> cols) {
            foreach (Column column in columns) {
                JsonDict colDict = column.SaveToJsonDict();
                cols.Add(colDict);
            }
        }

        /// <summary>
        /// Walks groups recursively. A group keeps its linkType and children, and a simple
        /// condition keeps its operator ID and expressions.
        /// </summary>
        private void ConditionsToDictionary(IList<JsonDict> conditions, Condition group) {
            foreach (Condition cond in group.Conditions) {
                JsonDict condDict = new JsonDict();
                condDict.Add("typeName", cond.GetOldClassName());
                condDict.Add("enabled", cond.Enabled);
                condDict.Add("readOnly", cond.IsReadOnly);
                condDict.Add("parameterized", cond.IsParameterized);
                if (cond.IsGroup) {
                    var group2 = cond;
                    condDict.Add("linkType", group2.LinkingStr);
                    IList<JsonDict> conCol = new List<JsonDict>();
                    ConditionsToDictionary(conCol, group2);
                    condDict.Add("conditions", conCol);
                }
                else {
                    condDict.Add("operatorID", cond.Operator.ID);

                    IList<JsonDict> exprColl = new List<JsonDict>();
                    foreach (var expr in cond.Expressions) {
                        JsonDict exprDict = new JsonDict();
                        expr.SaveToJsonDict(exprDict);
                        exprColl.Add(exprDict);
                    }
                    condDict.Add("expressions", exprColl);
                }
                conditions.Add(condDict);
            }
        }
        #endregion

        #region Load/Save to Json wrapper methods
        /// <summary>
        /// Writes query content to a file in JSON format
        /// </summary>
        /// <param name="filePath">Path to a file to write to</param>
        /// <param name="rwOptions">Flags to specify what parts of the query should be written to a json document</param>
        public void SaveToJsonFile(string filePath, QueryReadWriteOptions rwOptions = QueryReadWriteOptions.Content) {
            // GetAwaiter().GetResult() blocks until the async save ends. It rethrows the original
            // exception instead of wrapping it in an AggregateException.
            SaveToJsonFileAsync(filePath, rwOptions).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="SaveToJsonFile"/>
        /// <remarks></remarks>
        /// <example>
        /// <code>
        ///     query.SaveToJsonFileAsync(@"c:\\somewhere\\my-query.json").GetAwaiter().GetResult();
        /// </code>
        /// </example>
        public async Task SaveToJsonFileAsync(string filePath, QueryReadWriteOptions rwOptions = QueryReadWriteOptions.Content) {
            using (var streamWriter = new StreamWriter(filePath, false, Encoding.UTF8)) {
                using (var jsonWriter = new JsonTextWriter(streamWriter)) {
                    // Indented output for files; the string and stream writers keep the default of
                    // no formatting.
                    jsonWriter.Formatting = Newtonsoft.Json.Formatting.Indented;
                    await WriteToJsonAsync(jsonWriter, rwOptions);
                }
            }
        }

        /// <summary>
        /// Writes query contents to a stream in JSON format
        /// </summary>
        /// <param name="stream">Stream to write to</param>
        /// <param name="rwOptions">Flags to specify what parts of the query should be written to a json document</param>
        public void SaveToJsonStream(Stream stream, QueryReadWriteOptions rwOptions = QueryReadWriteOptions.Content) {
            SaveToJsonStreamAsync(stream, rwOptions).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="SaveToJsonStream"/>
        /// <remarks></remarks>
        /// <example>
        /// <code>
        ///     query.SaveToJsonStreamAsync(stream).GetAwaiter().GetResult();
        /// </code>
        /// </example>
        public async Task SaveToJsonStreamAsync(Stream stream, QueryReadWriteOptions rwOptions = QueryReadWriteOptions.Content) {
            // Disposing the StreamWriter also disposes the stream passed in, so the caller's
            // stream is closed after saving.
            using (var streamWriter = new StreamWriter(stream, Encoding.UTF8)) {
                using (var jsonWriter = new JsonTextWriter(streamWriter)) {

                    await WriteToJsonAsync(jsonWriter, rwOptions);
                }
            }
        }

        /// <remarks>
        /// <para>Depends on Newtonsoft.Json.Linq namespace. </para>
        /// </remarks>
        /// <example>
        /// <code>
        ///     Newtonsoft.Json.Linq.JObject jObject = query.SaveToJsonObject();
        /// </code>
        /// </example>
        public JObject SaveToJsonObject(QueryReadWriteOptions rwOptions = QueryReadWriteOptions.Content) {
            return SaveToJsonObjectAsync(rwOptions).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="SaveToJsonObject"/>
        /// <example>
        /// <code>
        ///     Newtonsoft.Json.Linq.JObject jObject = query.SaveToJsonObjectAsync().GetAwaiter().GetResult();
        /// </code>
        /// </example>
        /// <remarks></remarks>
        public async Task<JObject> SaveToJsonObjectAsync(QueryReadWriteOptions rwOptions = QueryReadWriteOptions.Content) {
            JObject jobject = new JObject();

            using (var jsonWriter = jobject.CreateWriter()) {
                await WriteToJsonAsync(jsonWriter, rwOptions);
            }
            return jobject;
        }

        /// <summary>
        /// Returns query content in JSON format as a string
        /// </summary>
        public string SaveToJsonString(QueryReadWriteOptions rwOptions = QueryReadWriteOptions.Content) {
            // Blocks until the async save finishes; the result has no indentation.
            return SaveToJsonStringAsync(rwOptions).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="SaveToJsonString(QueryReadWriteOptions)"></inheritdoc>
        /// <remarks></remarks>
        public async Task<string> SaveToJsonStringAsync(QueryReadWriteOptions rwOptions = QueryReadWriteOptions.Content) {

            StringBuilder result = new StringBuilder(1000);

            using (var textWriter = new StringWriter(result)) {
                using (var jsonWriter = new JsonTextWriter(textWriter)) {
                    //NOTE: By default JsonTextWriter.Formatting === Formatting.None)
                    await WriteToJsonAsync(jsonWriter, rwOptions);
                }
            }
            return result.ToString();
        }
        /// <summary>
        /// Wraps the properties in one JSON object; override WritePropertiesToJsonAsync to add
        /// properties.
        /// </summary>
        public async Task WriteToJsonAsync(JsonWriter writer, QueryReadWriteOptions rwOptions = QueryReadWriteOptions.Content) {
            await writer.WriteStartObjectAsync();
            await WritePropertiesToJsonAsync(writer, rwOptions);
            await writer.WriteEndObjectAsync();
        }

        /// <summary>
        /// Reading handles properties in document order, and "cols", "justsortcols" and "root"
        /// require a data model. "dm" therefore has to stay ahead of them. This stream format has
        /// no "modelId"; only SaveToJsonDict writes one.
        /// </summary>
        protected virtual async Task WritePropertiesToJsonAsync(JsonWriter writer, QueryReadWriteOptions rwOptions) {

            if (!string.IsNullOrEmpty(ID)) {
                await writer.WritePropertyNameAsync("id");
                await writer.WriteValueAsync(ID);
            }

            await writer.WritePropertyNameAsync("name");
            await writer.WriteValueAsync(Name);

            if ((rwOptions & QueryReadWriteOptions.Description) == QueryReadWriteOptions.Description) {
                await writer.WritePropertyNameAsync("desc");
                await writer.WriteValueAsync(Description);
            }

            if (StoreModelPath && Model != null) {
                await writer.WritePropertyNameAsync("dm");
                await writer.WriteStartObjectAsync();
                await writer.WritePropertyNameAsync("path");
                await writer.WriteValueAsync(Model.FilePath);
                await writer.WriteEndObjectAsync();
            }

            if ((rwOptions & QueryReadWriteOptions.Formats) == QueryReadWriteOptions.Formats) {
                await writer.WritePropertyNameAsync("formats");
                await GetFormats().WriteToJsonAsync(writer);
            }

            if ((rwOptions & QueryReadWriteOptions.Columns) == QueryReadWriteOptions.Columns) {
                await writer.WritePropertyNameAsync("cols");
                await Columns.WriteToJsonAsync(writer);
                await writer.WritePropertyNameAsync("justsortcols");
                await JustSortedColumns.WriteToJsonAsync(writer);
            }

            if ((rwOptions & QueryReadWriteOptions.Conditions) == QueryReadWriteOptions.Conditions) {
                if (_rootCondition != null) {
                    await writer.WritePropertyNameAsync("root");
                    await _rootCondition.WriteToJsonAsync(writer);
                }
            }
            
            // ExtraData is written with the camel-case serializer. It is null only after a JSON
            // null was read for "extraData".
            if (ExtraData != null) {
                await writer.WritePropertyNameAsync("extraData");
                _jsonSerializer.Serialize(writer, ExtraData);
            }
            
        }

        /// <summary>
        /// Loads the query object from a JSON file by file path
        /// </summary>
        /// <param name="fileName">Path to a file to read from</param>
        /// <param name="rwOptions">Flags to specify what parts of the query should be read from a json document</param>
        public void LoadFromJsonFile(string fileName, QueryReadWriteOptions rwOptions = QueryReadWriteOptions.All) {
            LoadFromJsonFileAsync(fileName, rwOptions).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="LoadFromJsonFile"/>
        /// <remarks></remarks>
        public async Task LoadFromJsonFileAsync(string fileName, QueryReadWriteOptions rwOptions = QueryReadWriteOptions.All) {
            using (var streamReader = new StreamReader(fileName, Encoding.UTF8)) {
                using (var jsonReader = new JsonTextReader(streamReader)) {
                    // Moves the reader onto the opening StartObject, which ReadFromJsonAsync
                    // requires.
                    await jsonReader.ReadAsync();
                    await ReadFromJsonAsync(jsonReader, rwOptions);
                }
            }
        }

        /// <summary>
        /// Loads a Query object from a JSON stream
        /// </summary>
        /// <param name="stream">The source stream</param>
        /// <param name="rwOptions">Options to specify what information should be loaded</param>
        public void LoadFromJsonStream(Stream stream, QueryReadWriteOptions rwOptions = QueryReadWriteOptions.All) {
            LoadFromJsonStreamAsync(stream, rwOptions).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="LoadFromJsonStream"/>
        /// <remarks></remarks>
        /// <example>
        /// <code>
        ///     query.LoadFromJsonStreamAsync(stream).GetAwaiter().GetResult();
        /// </code>
        /// </example>
        public async Task LoadFromJsonStreamAsync(Stream stream, QueryReadWriteOptions rwOptions = QueryReadWriteOptions.All) {
            // Disposing the StreamReader also disposes the stream passed in, so the caller's
            // stream is closed after loading.
            using (var streamReader = new StreamReader(stream, Encoding.UTF8)) {
                using (var jsonReader = new JsonTextReader(streamReader)) {
                    await jsonReader.ReadAsync();
                    await ReadFromJsonAsync(jsonReader, rwOptions);
                }
            }
        }


        /// <remarks>
        /// Depends on Newtonsoft.Json.Linq namespace.
        /// </remarks>
        /// <example>
        /// <code>
        ///     query.LoadFromJsonObject(jsonObject)
        /// </code>
        /// </example>
        public void LoadFromJsonObject(JObject jObject, QueryReadWriteOptions rwOptions = QueryReadWriteOptions.All) {
            LoadFromJsonObjectAsync(jObject, rwOptions).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="LoadFromJsonObject"/>
        /// <example>
        /// <code>
        ///     query.LoadFromJsonObjectAsync(jObject).GetAwaiter().GetResult();
        /// </code>
        /// </example>
        /// <remarks></remarks>
        public async Task LoadFromJsonObjectAsync(JObject jObject, QueryReadWriteOptions rwOptions = QueryReadWriteOptions.All) {
            using (var jsonReader = jObject.CreateReader()) {
                await jsonReader.ReadAsync();
                await ReadFromJsonAsync(jsonReader, rwOptions);
            }
        }

        /// <summary>
        /// Loads the query object from a JSON document string
        /// </summary>
        /// <param name="json">The source JSON string</param>
        /// <param name="rwOptions">Flags to specify what parts of the query should be read from a json document</param>
        public void LoadFromJsonString(string json, QueryReadWriteOptions rwOptions = QueryReadWriteOptions.All) {
            LoadFromJsonStringAsync(json, rwOptions).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="LoadFromJsonString(string, QueryReadWriteOptions)"/>
        /// <remarks></remarks>
        public async Task LoadFromJsonStringAsync(string json, QueryReadWriteOptions rwOptions = QueryReadWriteOptions.All) {
            using (var textReader = new StringReader(json)) {
                using (var jsonReader = new JsonTextReader(textReader)) {
                    //NOTE: by default JsonTextReader.CloseInput = true, so we don't need to close reader and a textReader anymore

                    await jsonReader.ReadAsync();
                    await ReadFromJsonAsync(jsonReader, rwOptions);
                }
            }
        }

        public async Task ReadFromJsonAsync(JsonReader reader, QueryReadWriteOptions rwOptions = QueryReadWriteOptions.All) {
            // Input that is not positioned on an object start is rejected, and the reader path is
            // reported.
            if (reader.TokenType != JsonToken.StartObject) {
                throw new BadJsonFormatException(reader.Path);
            }

            // Each pass starts on a PropertyName token. ReadOnePropFromJsonAsync must consume the
            // whole value, by ReadAsStringAsync, SkipAsync or a nested reader, so that the next
            // ReadAsync lands on the next name or on the closing EndObject.
            while (await reader.ReadAsync() && reader.TokenType != JsonToken.EndObject) {
                var propName = reader.Value.ToString();
                await ReadOnePropFromJsonAsync(reader, propName, rwOptions);
            }
        }

        /// <summary>
        /// Override this to handle extra properties and call the base for the rest. Unknown names
        /// are skipped, so a document with additional properties still loads.
        /// </summary>
        protected virtual async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName, QueryReadWriteOptions rwOptions) {
            switch (propName) {
                case "id":
                    ID = await reader.ReadAsStringAsync();
                    break;
                case "name":
                    Name = await reader.ReadAsStringAsync();
                    break;
                case "modelId":
                    _modelId = await reader.ReadAsStringAsync();
                    // Assigning a different model through ResolveDataModel goes through the Model
                    // setter, which clears columns and conditions. Properties are handled in
                    // document order, so "modelId" has to come before "cols", "justsortcols" and
                    // "root", or their content is lost. The model is kept when no resolver is set
                    // or the id already matches.
                    ResolveDataModel(_modelId);
                    break;
                case "desc":
                    if ((rwOptions & QueryReadWriteOptions.Description) == QueryReadWriteOptions.Description) {
                        Description = await reader.ReadAsStringAsync();
                    }
                    else {
                        await reader.SkipAsync();
                    }
                    break;
                case "dm":
                    await reader.ReadAsync();
                    if (reader.TokenType == JsonToken.StartObject) {
                        while (await reader.ReadAsync() && reader.TokenType != JsonToken.EndObject) {
                            // Only "path" is read, and only when StoreModelPath is true. An
                            // existing file at that path is loaded into the current model. Other
                            // properties inside "dm" are skipped, and a "dm" value that is not an
                            // object throws.
                            if (reader.Value.ToString() == "path" && StoreModelPath) {
                                CheckDataModel();
                                string path = await reader.ReadAsStringAsync();
                                if (path != null && File.Exists(path)) {
                                    using (var fstream = new FileStream(path, FileMode.Open)) {
                                        await _model.LoadFromJsonStreamAsync(fstream, ModelReadWriteOptions.All);
                                    }
                                }
                            }
                            else {
                                await reader.SkipAsync();
                            }
                        }
                    }
                    else {
                        throw new BadJsonFormatException(reader.Path);
                    }
                    break;
                // With Formats unselected, the value is skipped and the current formats are kept.
                case "formats":
                    if ((rwOptions & QueryReadWriteOptions.Formats) == QueryReadWriteOptions.Formats) {
                        await reader.ReadAsync();
                        await GetFormats().ReadFromJsonAsync(reader);
                    }
                    else {
                        await reader.SkipAsync();
                    }
                    break;
                case "cols":
                    if ((rwOptions & QueryReadWriteOptions.Columns) == QueryReadWriteOptions.Columns) {
                        // Columns are cleared before reading, so "cols" replaces them. Change
                        // notifications are held until EndUpdate.
                        CheckDataModel();
                        Columns.BeginUpdate();
                        Columns.Clear();
                        try {
                            await reader.ReadAsync();
                            await Columns.ReadFromJsonAsync(reader);
                        }
                        finally {
                            Columns.EndUpdate();
                        }
                    }
                    else {
                        await reader.SkipAsync();
                    }
                    break;
                case "justsortcols":
                    if ((rwOptions & QueryReadWriteOptions.Columns) == QueryReadWriteOptions.Columns) {
                        CheckDataModel();
                        await reader.ReadAsync();
                        await JustSortedColumns.ReadFromJsonAsync(reader);
                    }
                    else {
                        await reader.SkipAsync();
                    }
                    break;
                case "root":
                    if ((rwOptions & QueryReadWriteOptions.Conditions) == QueryReadWriteOptions.Conditions) {
                        CheckDataModel();
                        // Conditions are cleared before reading, so "root" replaces them. Change
                        // notifications are held until EndUpdate.
                        Root.BeginUpdate();
                        Root.Conditions.Clear();
                        try {
                            await reader.ReadAsync();
                            await _rootCondition.ReadFromJsonAsync(reader);
                        }
                        finally {
                            Root.EndUpdate();
                        }
                    }
                    else {
                        await reader.SkipAsync();
                    }
                    break;
                case "extraData":
                    await reader.ReadAsync();
                    // Replaces ExtraData with whatever the document holds. A JSON null leaves it
                    // null, and it is then not written back.
                    this.ExtraData = _jsonSerializer.Deserialize<ExpandoObject>(reader);
                    break;

                default:
                    await reader.SkipAsync();
                    break;
            }
        }
        #endregion
    }
}
