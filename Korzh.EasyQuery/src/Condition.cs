/*
 * Models a conditions tree whose nodes are all Condition objects. A group's children live in
 * Conditions, and a simple condition's expressions live in Expressions. The setters of Linking,
 * Operator and Enabled, and content changes of attached expressions, all go through Changed, which
 * raises one Update notice on the owning Query unless the node is silent. Operators are resolved
 * by ID through the query's model while loading, so the query and its model must be in place
 * first. The tree persists to XML, a JsonDict and streamed JSON, and the three formats use
 * different key names and value forms for the same fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// One node of a query's conditions tree: a simple condition (a base expression, an operator
    /// and value expressions, e.g. "Customer.Country is equal to 'UK'") or a group of conditions
    /// joined by its Linking. Expressions[0] is the base expression; the values follow from 1.
    /// </summary>
    public class Condition
    {
        /// <summary>
        /// How a group joins its conditions: all or any of them, or the negation of that.
        /// </summary>
        public enum LinkType
        {
            /// <summary>
            /// These numbers are what streamed JSON stores as a group's linking. And, Or, AndNot
            /// and OrNot are aliases of the first four.
            /// </summary>
            All = 0,
            Any = 1,
            NotAll = 2,
            NotAny = 3,
            And = All,
            Or = Any,
            AndNot = NotAll,
            OrNot = NotAny
        }

        /// <summary>
        /// While set, Changed sends no notice.
        /// </summary>
        internal bool _isSilent;

        /// <summary>
        /// Marks the tree's root, which is written as a "Conditions" element instead of
        /// "Condition".
        /// </summary>
        internal bool _isRoot;

        private ConditionTag _tag;
        /// <summary>
        /// A new group joins its conditions with All until it is told otherwise.
        /// </summary>
        private LinkType _linking = LinkType.All;
        private Operator _operator;
        private bool _enabled = true;

        public Condition(Query query, ConditionTag tag)
        {
            Query = query;
            _tag = tag;
            Conditions = new ConditionsStore(this);
            Expressions = new ConditionExprList(this);
        }

        public Query Query { get; internal set; }

        public Condition Parent { get; internal set; }

        /// <summary>
        /// 0 until the condition is added to a ConditionsStore, which assigns it.
        /// </summary>
        public int Id { get; set; }

        public ConditionTag Tag => _tag;

        public bool IsGroup => _tag == ConditionTag.Group;

        public ConditionsStore Conditions { get; private set; }

        public ConditionExprList Expressions { get; private set; }

        public LinkType Linking
        {
            get { return _linking; }
            set
            {
                // Assigning the current value raises nothing; only a real change calls Changed.
                if (_linking != value)
                {
                    _linking = value;
                    Changed();
                }
            }
        }

        public string LinkingStr => _linking.ToString();

        public Operator Operator
        {
            get { return _operator; }
            set
            {
                if (_operator != value)
                {
                    _operator = value;
                    Changed();
                }
            }
        }

        public EqExpression BaseExpr
        {
            get { return Expressions.Count > 0 ? Expressions[0] : null; }
            // Setting index 0 on an empty list first adds a null slot, so the base can be set
            // before any values.
            set { SetValueExpr(0, value); }
        }

        public EntityAttr BaseAttr => BaseExpr?.Attribute;

        public bool IsEnabled => Enabled;

        private EqExpression PostProcess(EqExpression expr)
        {
            // Lets the query adjust each expression read from streamed JSON; with no query, the
            // expression is used as is.
            return Query != null ? Query.PostProcessExpr(expr) : expr;
        }

        /// <summary>
        /// A condition on an aggregate goes to HAVING.
        /// </summary>
        public bool IsHaving => !IsGroup && BaseExpr != null && BaseExpr.IsAggregate;

        /// <summary>
        /// Put the condition into the JOIN of its table instead of WHERE.
        /// </summary>
        public bool IsInJoin { get; set; }

        /// <summary>
        /// An enabled condition, or a group with an enabled condition inside.
        /// </summary>
        public bool HasEnabled => Enabled && (!IsGroup || Conditions.Any(c => c.HasEnabled));

        /// <summary>
        /// Null when there is no operator.
        /// </summary>
        public Operand DefaultOperand => Operator?.DefaultOperand;

        /// <summary>
        /// The entities of the attributes the condition (and its sub-conditions) use.
        /// </summary>
        public List<Entity> GetUsedEntities()
        {
            // Duplicates are kept: two expressions on Customer attributes add Customer twice. Null
            // expressions and attributes without an entity are skipped.
            var entities = new List<Entity>();
            if (IsGroup)
            {
                foreach (var cond in Conditions)
                    entities.AddRange(cond.GetUsedEntities());
            }
            else
            {
                foreach (var expr in Expressions)
                {
                    if (expr?.Attribute?.Entity != null)
                        entities.Add(expr.Attribute.Entity);
                }
            }
            return entities;
        }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    Changed();
                }
            }
        }

        public bool IsReadOnly { get; set; }

        public bool IsParameterized { get; set; }

        /// <summary>
        /// A group is empty when it has no children; a simple condition is empty when it has no
        /// base expression.
        /// </summary>
        public bool IsEmpty => IsGroup ? Conditions.Count == 0 : BaseExpr == null;

        private DataModel Model => Query?.Model;

        /// <summary>
        /// Puts expr at the index, adding empty places before it when the list is shorter.
        /// </summary>
        public void SetValueExpr(int index, EqExpression expr)
        {
            // For example, with two expressions, SetValueExpr(3, e) adds nulls at 2 and 3 and then
            // puts e at 3, so index 2 stays null.
            while (Expressions.Count <= index)
                Expressions.Add(null);
            Expressions[index] = expr;
        }

        /// <summary>
        /// The first simple condition (here or below) whose base attribute is attr, or null.
        /// </summary>
        public Condition FindCondByAttr(EntityAttr attr)
        {
            // A group delegates the search to its store. A simple condition compares only its base
            // attribute, by reference, and ignores its value expressions.
            if (IsGroup)
                return Conditions.FindByAttr(attr);
            return BaseAttr == attr ? this : null;
        }

        /// <summary>
        /// Reports the first condition that refers to a ghost attribute (one the model lacks).
        /// </summary>
        public bool ContainsGhosts(out Condition condition)
        {
            // Groups recurse and stop at the first child that reports a ghost, whose out value is
            // passed up unchanged.
            if (IsGroup)
            {
                foreach (Condition cond in Conditions)
                {
                    if (cond.ContainsGhosts(out condition))
                        return true;
                }
            }
            else
            {
                foreach (var expr in Expressions)
                {
                    var attrExpr = expr as EntityAttrExpr;
                    // Only attribute expressions are checked, in base and value positions alike.
                    if (attrExpr != null && attrExpr.Attribute != null && attrExpr.Attribute.IsGhost)
                    {
                        condition = this;
                        return true;
                    }
                }
            }
            condition = null;
            return false;
        }

        public string GetOldClassName()
        {
            return IsGroup ? "GROUP" : "SIMPLE";
        }

        /// <summary>
        /// The condition as text, e.g. "Customer Country is equal to UK"; a group joins its
        /// enabled conditions with "and" or "or".
        /// </summary>
        public string GetText(QueryTextFormats formats, string prefix, string suffix)
        {
            string text;
            if (IsGroup)
            {
                var parts = new List<string>();
                foreach (Condition cond in Conditions)
                {
                    // Disabled children are left out, and nested groups are wrapped in
                    // parentheses.
                    if (cond.Enabled)
                        parts.Add(cond.IsGroup ? cond.GetText(formats, "(", ")") : cond.GetText(formats, "", ""));
                }
                // For example, a NotAny group with parts "A" and "B" gives "not (A or B)". A group
                // with no enabled children gives an empty text, or "not ()" when negated.
                text = string.Join(_linking == LinkType.All || _linking == LinkType.NotAll ? " and " : " or ", parts);
                if (_linking == LinkType.NotAll || _linking == LinkType.NotAny)
                    text = "not (" + text + ")";
            }
            else
            {
                // The [[ and ]] markers are dropped, and each {exprN} placeholder gets the text of
                // Expressions[N-1], so {expr1} is the base expression. A null expression gives an
                // empty text.
                text = _operator?.DisplayFormat ?? "";
                text = text.Replace("[[", "").Replace("]]", "");
                for (int i = 0; i < Expressions.Count; i++)
                    text = text.Replace("{expr" + (i + 1) + "}", Expressions[i]?.Text ?? "");
            }
            return prefix + text + suffix;
        }

        public void BeginUpdate()
        {
            // Only the child store's batching is affected; Changed on this node still fires at
            // once.
            Conditions.BeginUpdate();
        }

        public void EndUpdate()
        {
            Conditions.EndUpdate();
        }

        internal void AttachExpr(EqExpression expr)
        {
            expr.ContentChange += ExprContentChange;
        }

        internal void DetachExpr(EqExpression expr)
        {
            // Expressions can hold null slots, so detaching accepts null; AttachExpr, by contrast,
            // dereferences its argument.
            if (expr != null)
                expr.ContentChange -= ExprContentChange;
        }

        private void ExprContentChange(object sender, EventArgs e)
        {
            Changed();
        }

        internal void Changed()
        {
            // A node without a query, or a silent one, changes without any notice. The notice
            // names this node, not the root.
            if (Query != null && !_isSilent)
                Query.OnConditionsChanged(new ConditionsChangeEventArgs(ChangeType.Update, this));
        }

        private Operator FindOperator(string operatorId)
        {
            // No operator ID means no operator. An ID the model lacks throws Query.Error, and so
            // does any ID when there is no model, because op is then null.
            if (string.IsNullOrEmpty(operatorId))
                return null;
            var op = Model?.Operators.FindByID(operatorId);
            if (op == null)
                throw new Query.Error("Can't find operator '" + operatorId + "'");
            return op;
        }

        #region XML

        /// <summary>
        /// The reader is on the condition's element ("Conditions" for the root); it is left on the
        /// element's end.
        /// </summary>
        public void LoadFromXmlReader(XmlReader reader)
        {
            string operatorId = null;
            while (reader.MoveToNextAttribute())
            {
                // A tag is parsed with Simple as the fallback. An unparsable linking resets
                // _linking to All, because Enum.TryParse sets its out value to the default on
                // failure.
                if (reader.Name.TextEq("tag")) _tag = (ConditionTag)reader.Value.ToInt((int)ConditionTag.Simple);
                else if (reader.Name.TextEq("enabled")) _enabled = reader.Value.SafeParseBool();
                else if (reader.Name.TextEq("readOnly")) IsReadOnly = reader.Value.SafeParseBool();
                else if (reader.Name.TextEq("parameterized")) IsParameterized = reader.Value.SafeParseBool();
                else if (reader.Name.TextEq("linking")) Enum.TryParse(reader.Value, true, out _linking);
                else if (reader.Name.TextEq("operator")) operatorId = reader.Value;
            }
            // The operator is resolved after all attributes are read, so attribute order doesn't
            // matter; an unknown ID throws here.
            _operator = FindOperator(operatorId);
            reader.ReadChildElements(r =>
            {
                if (r.Name.TextEq("Condition"))
                {
                    // Each child starts as Simple, and its own tag attribute then sets its real
                    // kind. It is added to Conditions before it loads.
                    var cond = new Condition(Query, ConditionTag.Simple);
                    Conditions.Add(cond);
                    cond.LoadFromXmlReader(r);
                }
                else if (r.Name.TextEq("Expr"))
                {
                    // Expressions are appended in document order, so the first Expr element
                    // becomes the base expression.
                    var expr = EqExpression.CreateByClassName(Model, r.GetAttribute("class") ?? r.GetAttribute("type"));
                    expr.LoadFromXmlReader(r);
                    Expressions.Add(expr);
                }
            });
        }

        public void SaveToXmlWriter(XmlWriter writer)
        {
            writer.WriteStartElement(_isRoot ? "Conditions" : "Condition");
            // The tag is written as its number. Linking and children are written only for a group;
            // operator and expressions only for a simple condition.
            writer.WriteAttributeString("tag", ((int)_tag).ToString());
            // Default values (enabled, not read-only, not parameterized) are omitted, and a newly
            // created Condition starts with these same values on load.
            if (!_enabled) writer.WriteAttributeString("enabled", "false");
            if (IsReadOnly) writer.WriteAttributeString("readOnly", "true");
            if (IsParameterized) writer.WriteAttributeString("parameterized", "true");
            if (IsGroup)
            {
                writer.WriteAttributeString("linking", _linking.ToString());
                foreach (Condition cond in Conditions)
                    cond.SaveToXmlWriter(writer);
            }
            else
            {
                if (_operator != null)
                    writer.WriteAttributeString("operator", _operator.ID);
                // Null slots are not written.
                foreach (var expr in Expressions)
                    expr?.SaveToXmlWriter(writer);
            }
            writer.WriteEndElement();
        }

        #endregion

        #region JSON dictionary

        /// <summary>
        /// Reads the keys that Query.SaveToJsonDict writes: typeName, enabled, readOnly,
        /// parameterized, linkType, conditions, operatorID and expressions.
        /// </summary>
        public void LoadFromJsonDict(JsonDict dict)
        {
            object obj;
            // Here the kind comes from typeName rather than a numeric tag: "GROUP" gives a group,
            // and any other text gives a simple condition.
            if (dict.TryGetValue("typeName", out obj) && obj != null)
                _tag = obj.ToString().TextEq("GROUP") ? ConditionTag.Group : ConditionTag.Simple;
            if (dict.TryGetValue("enabled", out obj) && obj != null)
                _enabled = obj.ToString().SafeParseBool();
            if (dict.TryGetValue("readOnly", out obj) && obj != null)
                IsReadOnly = obj.ToString().SafeParseBool();
            if (dict.TryGetValue("parameterized", out obj) && obj != null)
                IsParameterized = obj.ToString().SafeParseBool();
            // An unparsable linkType resets _linking to All, as in the XML reader.
            if (dict.TryGetValue("linkType", out obj) && obj != null)
                Enum.TryParse(obj.ToString(), true, out _linking);
            if (dict.TryGetValue("conditions", out obj) && obj is IEnumerable)
            {
                foreach (var item in (IEnumerable)obj)
                {
                    var condDict = item as JsonDict;
                    if (condDict == null) continue;
                    // Each child is added to Conditions before it loads, as in the XML reader.
                    var cond = new Condition(Query, ConditionTag.Simple);
                    Conditions.Add(cond);
                    cond.LoadFromJsonDict(condDict);
                }
            }
            // An unknown operatorID throws, as in FindOperator.
            if (dict.TryGetValue("operatorID", out obj) && obj != null)
                _operator = FindOperator(obj.ToString());
            if (dict.TryGetValue("expressions", out obj) && obj is IEnumerable)
            {
                foreach (var item in (IEnumerable)obj)
                {
                    var exprDict = item as JsonDict;
                    object typeName;
                    // Entries without a typeName are skipped. Unlike the streamed reader, this
                    // path does not run expressions through PostProcess.
                    if (exprDict == null || !exprDict.TryGetValue("typeName", out typeName)) continue;
                    var expr = EqExpression.CreateByClassName(Model, typeName.ToString());
                    expr.LoadFromJsonDict(exprDict);
                    Expressions.Add(expr);
                }
            }
        }

        #endregion

        #region JSON

        public async Task WriteToJsonAsync(JsonWriter writer)
        {
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            await writer.WritePropertyNameAsync("tag").ConfigureAwait(false);
            // Streamed JSON uses short names (conds, op, exprs) and numbers for tag and linking;
            // ReadFromJsonAsync reads these back.
            await writer.WriteValueAsync((int)_tag).ConfigureAwait(false);
            if (!_enabled)
            {
                await writer.WritePropertyNameAsync("enabled").ConfigureAwait(false);
                await writer.WriteValueAsync(false).ConfigureAwait(false);
            }
            if (IsReadOnly)
            {
                await writer.WritePropertyNameAsync("readOnly").ConfigureAwait(false);
                await writer.WriteValueAsync(true).ConfigureAwait(false);
            }
            if (IsParameterized)
            {
                await writer.WritePropertyNameAsync("parameterized").ConfigureAwait(false);
                await writer.WriteValueAsync(true).ConfigureAwait(false);
            }
            if (IsGroup)
            {
                await writer.WritePropertyNameAsync("linking").ConfigureAwait(false);
                await writer.WriteValueAsync((int)_linking).ConfigureAwait(false);
                await writer.WritePropertyNameAsync("conds").ConfigureAwait(false);
                await Conditions.WriteToJsonAsync(writer).ConfigureAwait(false);
            }
            else
            {
                await writer.WritePropertyNameAsync("op").ConfigureAwait(false);
                // A missing operator is written as JSON null.
                await writer.WriteValueAsync(_operator?.ID).ConfigureAwait(false);
                await writer.WritePropertyNameAsync("exprs").ConfigureAwait(false);
                await writer.WriteStartArrayAsync().ConfigureAwait(false);
                foreach (var expr in Expressions)
                {
                    // Null slots are written as JSON null so positions survive, and the reader
                    // restores them as null.
                    if (expr != null)
                        await expr.WriteToJsonAsync(writer).ConfigureAwait(false);
                    else
                        await writer.WriteNullAsync().ConfigureAwait(false);
                }
                await writer.WriteEndArrayAsync().ConfigureAwait(false);
            }
            await writer.WriteEndObjectAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The reader is on the condition's StartObject and is left on its EndObject. "tag" tells
        /// whether the condition is simple or a group.
        /// </summary>
        public async Task ReadFromJsonAsync(JsonReader reader)
        {
            if (reader.TokenType != JsonToken.StartObject)
                throw new BadJsonFormatException(reader.Path);
            while (await reader.ReadAsync().ConfigureAwait(false) && reader.TokenType != JsonToken.EndObject)
            {
                // Each property name picks a case. The ReadAs calls move the reader onto the
                // value, so the next loop step lands on the next name.
                switch (reader.Value.ToString())
                {
                    case "tag":
                        // A null tag gives Simple; likewise, a null enabled gives true and a null
                        // linking gives 0, i.e. All.
                        _tag = (ConditionTag)((await reader.ReadAsInt32Async().ConfigureAwait(false)) ?? (int)ConditionTag.Simple);
                        break;
                    case "enabled":
                        _enabled = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)) ?? true;
                        break;
                    case "readOnly":
                        IsReadOnly = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)) ?? false;
                        break;
                    case "parameterized":
                        IsParameterized = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)) ?? false;
                        break;
                    case "linking":
                        _linking = (LinkType)((await reader.ReadAsInt32Async().ConfigureAwait(false)) ?? 0);
                        break;
                    case "conds":
                        // Steps onto the value's first token before handing the reader to the
                        // store.
                        await reader.ReadAsync().ConfigureAwait(false);
                        await Conditions.ReadFromJsonAsync(reader).ConfigureAwait(false);
                        break;
                    case "op":
                        // A null op gives no operator; an ID the model lacks throws.
                        _operator = FindOperator(await reader.ReadAsStringAsync().ConfigureAwait(false));
                        break;
                    case "exprs":
                        await reader.ReadAsync().ConfigureAwait(false);
                        if (reader.TokenType != JsonToken.StartArray)
                            throw new BadJsonFormatException(reader.Path);
                        while (await reader.ReadAsync().ConfigureAwait(false) && reader.TokenType != JsonToken.EndArray)
                        {
                            // A null element keeps its slot as null. Any other element is built by
                            // the static reader and passed through the query's PostProcessExpr.
                            Expressions.Add(reader.TokenType == JsonToken.Null ? null
                                : PostProcess(await EqExpression.ReadFromJsonAsync(Model, reader).ConfigureAwait(false)));
                        }
                        break;
                    default:
                        // Unknown properties are skipped together with their whole value, so the
                        // loop stays on property names.
                        await reader.SkipAsync().ConfigureAwait(false);
                        break;
                }
            }
        }

        #endregion
    }
}
