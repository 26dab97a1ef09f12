/*
 * Models a join between two tables, with an optional junction table, and turns it into the SQL
 * text of a join condition. Each nested Condition renders one comparison, and TableLink.GetSqlExpr
 * joins a raw ConditionExpr and every condition with AND. The link reads tables and link type
 * live, and conditions read them through their owning link. A link registers itself in its tables'
 * Links lists only while it has a parent store; TableLinkStore sets that parent through SetParent
 * and clears it through ClearParent. Conditions are read from and written to JSON with short
 * two-letter type codes.
 */
using System;
using System.Text;
using System.Collections.Generic;

using System.Threading;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.Linq;
using System.Threading.Tasks;

namespace Korzh.EasyQuery.Db
{
	/// <summary>
	/// This class represents the link between 2 tables of a database
    ///  which allows to perform TableJoins.
	/// </summary>
	public class TableLink
	{
        /// <summary>
        /// One comparison inside a link. It keeps a back-reference to its owning link, so its table
        /// and join-type lookups follow later changes to that link.
        /// </summary>
        public class Condition {

            /// <summary>
            /// Maps a two-letter code to a LinkCondType. Any other string falls to the default
            /// branch, so both "FF" and "xx" give FieldField, and so does null.
            /// </summary>
            public static LinkCondType StrToLinkCondType(string s) {
                switch (s) {
                    case "FE" : return LinkCondType.FieldExpr;
                    case "EF" : return LinkCondType.ExprField;
                    case "EE" : return LinkCondType.ExprExpr;
                    case "CE" : return LinkCondType.CustomExpr;
                    default   : return LinkCondType.FieldField;
                }
            }


            TableLink   _link;
            /// <summary>
            /// Extra values attached to the condition. GetSqlExpr reads the keys "property1",
            /// "property2" and "navprop" for OData output. WriteToJsonAsync does not write them.
            /// </summary>
            private Dictionary<string, Object> info = new Dictionary<string, object>();                                   
            
            public String Expr1 { get; set; } = "";

            public String Expr2 { get; set; } = "";

            public String CustomExpr { get; set; } = "";

            private String _operation = "=";

            LinkCondType condType;

            public Condition(TableLink link)
            {
                _link = link;
                condType = LinkCondType.FieldField;
            }

            /// <summary>
            /// Copies the type, both expressions, the custom expression and the operator from cond,
            /// but binds the copy to link. Info entries are not copied.
            /// </summary>
            public Condition(TableLink link, Condition cond) : this(link)
            {
                CondType = cond.CondType;
                CustomExpr = cond.CustomExpr;
                Expr1 = cond.Expr1;
                Expr2 = cond.Expr2;
                Operator = cond.Operator;
            }


            public IDictionary<string, Object> Info {
                get { return info; }
            }

            /// <summary>
            /// Inverse of StrToLinkCondType. FieldField and any unlisted value both give "FF", so a
            /// write-then-read round trip keeps the type.
            /// </summary>
            public static String LinkCondTypeToStr(LinkCondType type)
            {
                switch (type)
                {
                    case LinkCondType.FieldExpr : return "FE";
                    case LinkCondType.ExprField : return "EF";
                    case LinkCondType.ExprExpr : return "EE";
                    case LinkCondType.CustomExpr: return "CE";
                    default : return "FF";
                }               
            }

            public String Operator
            {
                get { return _operation; }
                set { _operation = value; }
            }

            public LinkCondType CondType
            {
                get { return condType; }
                set { condType = value;}
            }


            public Table Table1 {
                get { return _link.Table1; }
            }

            public Table Table2 {
                get { return _link.Table2; }
            }

            /// <summary>
            /// Builds "left operator right". A Field side is qualified by its table's SQL
            /// expression and gets the optional quotes and Oracle marker. An Expr side is emitted
            /// raw. The join symbol is always appended to field sides, so plain output carries
            /// extra spaces.
            /// </summary>
            public String GetSqlExpr(SqlFormats formats) {
         
                StringBuilder sb = new StringBuilder(200);

                if (CondType != LinkCondType.CustomExpr)
                {
                    // Oracle's (+) marker goes on the side whose table may be missing. A Right
                    // link puts it after the left field, a Left link after the right field. Other
                    // syntaxes and link types get a single space.
                    var leftJoinSymb  = formats.SqlSyntax == SqlSyntax.Oracle && _link.LinkType == TableLinkType.Right ? " (+) " : " ";
                    var rightJoinSymb = formats.SqlSyntax == SqlSyntax.Oracle && _link.LinkType == TableLinkType.Left ?  " (+) " : " ";                                        

                    string exp1 = Expr1;
                    string exp2 = Expr2;

                    bool odata = false;

                    // For OData, Info's property names replace Expr1 and Expr2. The mere presence
                    // of a "navprop" key, whatever its value, turns on the Key()/ROW() wrapping
                    // further down.
                    if (formats.SqlSyntax == SqlSyntax.OData) {
                        if (Info.TryGetValue("property1", out Object propExp)) {
                            exp1 = (string)propExp;
                        }
                        if (Info.TryGetValue("property2", out propExp)) {
                            exp2 = (string)propExp;
                        }
                        odata = Info.TryGetValue("navprop", out propExp);
                    }

                    // Quoting is all or nothing for both field names: the link flag, the format
                    // flag, or either expression needing quotes turns it on. Quotes wrap only the
                    // field name, never the table part.
                    bool needQuoting = _link.QuoteFields || formats.AlwaysQuote || SqlUtils.NeedQuoting(exp1) || SqlUtils.NeedQuoting(exp2);
                    string altQ = needQuoting ? formats.IdentQuote1.ToString() : "";
                    string altQ2 = needQuoting ? formats.IdentQuote2.ToString() : "";
                                        
                    string e1;   // expression1
                    string e2;   // expression2

                    // expression1
                    if (CondType == LinkCondType.ExprExpr || CondType == LinkCondType.ExprField)
                    {
                        // Raw text on the left for ExprExpr and ExprField. FieldField and
                        // FieldExpr qualify Expr1 with Table1.
                        e1 = exp1;
                    }
                    else
                    {
                        e1 = Table1.GetSqlExpr(formats) + "." + altQ + exp1 + altQ2 + leftJoinSymb;
                    }

                    // With an OData navigation property, the sides become Key(left) and
                    // ROW(right), for example "Key(x) = ROW(y)".
                    if (formats.SqlSyntax == SqlSyntax.OData && odata) {
                        e1 = $"Key({e1})";
                    }
                    sb.Append(e1 + " " + Operator + " ");

                    //  expression2.
                    if (CondType == LinkCondType.FieldField || CondType == LinkCondType.ExprField)
                    {
                        // Only FieldField and ExprField qualify the right side with Table2.
                        // FieldExpr and ExprExpr use Expr2 as is.
                        e2 = Table2.GetSqlExpr(formats) + "." + altQ + exp2 + altQ2 + rightJoinSymb;
                    }
                    else
                    {
                        e2 = exp2;
                    }

                    if (formats.SqlSyntax == SqlSyntax.OData && odata)
                    {
                        e2 = $"ROW({e2})";
                    }
                    sb.Append(e2);
                }
                else
                {
                    // CustomExpr conditions emit their text unchanged and ignore Expr1, Expr2 and
                    // Operator.
                    sb.Append(CustomExpr);
                } 
                return sb.ToString();
            }

            /// <summary>
            /// Shows the raw, unqualified expressions, even for CustomExpr conditions.
            /// </summary>
            public override string ToString() {
                return Expr1 + " "+ Operator + " " + Expr2;
            }


            /// <summary>
            /// The reader must sit on StartObject, and reading stops at the matching EndObject.
            /// Only "type", "expr1", "expr2" and "op" are read. Other properties are skipped, and
            /// absent ones keep their current values. A token other than a property name throws
            /// BadJsonFormatException.
            /// </summary>
            internal async Task ReadFromJsonAsync(JsonReader reader, CancellationToken ct) {
                if (reader.TokenType != JsonToken.StartObject)
                    throw new BadJsonFormatException(reader.Path);

                while (await reader.ReadAsync(ct).ConfigureAwait(false) && reader.TokenType != JsonToken.EndObject) {
                    if (reader.TokenType == JsonToken.PropertyName) {
                        switch ((string)reader.Value) {
                            case "type":
                                CondType = StrToLinkCondType(await reader.ReadAsStringAsync(ct).ConfigureAwait(false));
                                break;
                            case "expr1":
                                Expr1 = await reader.ReadAsStringAsync(ct).ConfigureAwait(false);
                                break;
                            case "expr2":
                                Expr2 = await reader.ReadAsStringAsync(ct).ConfigureAwait(false);
                                break;
                            case "op":
                                Operator = await reader.ReadAsStringAsync(ct).ConfigureAwait(false);
                                break;
                            default:
                                await reader.SkipAsync(ct).ConfigureAwait(false);
                                break;
                        }
                    } else {
                        throw new BadJsonFormatException(reader.Path);
                    }
                }
            }

            /// <summary>
            /// Writes a fixed four-key object in the order type, expr1, expr2, op, matching the
            /// keys ReadFromJsonAsync accepts.
            /// </summary>
            internal async Task WriteToJsonAsync(JsonWriter writer, CancellationToken ct) {
                await writer.WriteStartObjectAsync(ct).ConfigureAwait(false);

                await writer.WritePropertyNameAsync("type", ct).ConfigureAwait(false);
                await writer.WriteValueAsync(LinkCondTypeToStr(CondType), ct);

                await writer.WritePropertyNameAsync("expr1", ct).ConfigureAwait(false);
                await writer.WriteValueAsync(Expr1, ct).ConfigureAwait(false);

                await writer.WritePropertyNameAsync("expr2", ct).ConfigureAwait(false);
                await writer.WriteValueAsync(Expr2, ct).ConfigureAwait(false);

                await writer.WritePropertyNameAsync("op", ct).ConfigureAwait(false);
                await writer.WriteValueAsync(Operator, ct).ConfigureAwait(false);

                await writer.WriteEndObjectAsync(ct).ConfigureAwait(false);
            }
        }

        public class ConditionList : Collection<Condition>
        {
		}

        /// <summary>
        /// Non-null only between SetParent and ClearParent. The Table1, Table2 and JunctionTable
        /// setters register the link with a table only while this is set.
        /// </summary>
        private TableLinkStore _linkStore;
        private Table _table1;
        private Table _table2;
        private Table _junctionTable;
        private ConditionList _conditions;
        private string _conditionExpr;

       [System.ComponentModel.DefaultValue(false)]
       public bool UseHash { get; set; }

        /// <summary>
        /// Wraps raw SQL as a CustomExpr condition appended to Conditions. This is separate from
        /// the ConditionExpr property, which GetSqlExpr emits first.
        /// </summary>
        internal void AddConditionExpr(String condExpr)
        {
            Condition cond = new Condition(this);
            cond.CondType = LinkCondType.CustomExpr;
            cond.CustomExpr = condExpr;
            Conditions.Add(cond);
        }

        public bool ContainsTable(Table table) {
            return (Table1 == table || Table2 == table);
        }

        /// <summary>
        /// Swaps through the setters, which also change the tables' Links. With Table1 A and Table2
        /// B: setting Table2 to A removes the link from B, then setting Table1 to B removes it from
        /// A even though A is now Table2. EnsureExistenceInTables re-adds it, but only when a store
        /// is set. The optional flip swaps Left and Right and leaves other types unchanged.
        /// </summary>
        public void SwitchTables(bool changeLinkTypeAccordingly = false) {
            Table tmp = Table2;
            Table2 = Table1;
            Table1 = tmp;
            if (_linkStore != null) {
                EnsureExistenceInTables();
            }
            if (changeLinkTypeAccordingly) {
                if (LinkType == TableLinkType.Left)
                    LinkType = TableLinkType.Right;
                else if (LinkType == TableLinkType.Right)
                    LinkType = TableLinkType.Left;
            }
        }

        /// <summary>
        /// Case-insensitive parse of an enum name. Enum.Parse also accepts numeric strings and
        /// throws on unknown names.
        /// </summary>
        public static TableLinkType StrToLinkType(String s)
        {
            return (TableLinkType)Enum.Parse(typeof(TableLinkType), s, true);
        }

        /// <summary>
        /// Null until the link has been added to a store.
        /// </summary>
        public DbModel Model {
            get { return _linkStore?.Model; }
        }

        /// <summary>
        /// Called by TableLinkStore after the link is inserted. It registers the link with Table1
        /// and Table2, which covers links whose tables were set before they had a store.
        /// </summary>
        protected internal void SetParent(TableLinkStore parent) {
            _linkStore = parent;
            EnsureExistenceInTables();
        }

        /// <summary>
        /// Drops the store first and then removes the link from Table1's and Table2's Links.
        /// RemoveFromTables does not touch the junction table's list.
        /// </summary>
        protected internal void ClearParent() {
            _linkStore = null;
            RemoveFromTables();
        }

        public Table Table1 {
            get { return _table1; }
            // The old table always loses the link. The new table is registered only when a store
            // is present, and otherwise SetParent registers it later.
            set {
                if (_table1 != null) {
                    _table1.Links.Remove(this);
                }
                _table1 = value;
                if (_table1 != null && _linkStore != null) {
                    _table1.EnsureLinkExistence(this);
                }
            }
        }

        /// <summary>
        /// These setters skip all Links bookkeeping on both the old and the new table.
        /// </summary>
        internal void SetTable1Silently(Table tbl) {
            _table1 = tbl;
        }

        internal void SetTable2Silently(Table tbl) {
            _table2 = tbl;
        }

        internal void SetJunctionTableSilently(Table tbl) {
            _junctionTable = tbl;
        }

        public Table Table2 {
            get { return _table2; }
            set {
                if (_table2 != null) {
                    _table2.Links.Remove(this);
                }
                _table2 = value;
                if (_table2 != null && _linkStore != null) {
                    _table2.EnsureLinkExistence(this);
                }
            }
        }

        public Table JunctionTable {
            get { return _junctionTable; }
            // A non-null junction table forces LinkType to Junction. Null leaves LinkType as it
            // is. A LinkType assigned after this setter overrides the forced value.
            set {
                if (_junctionTable != null) {
                    _junctionTable.Links.Remove(this);
                }
                _junctionTable = value;
                if (_junctionTable != null) {
                    LinkType = TableLinkType.Junction;
                    if (_linkStore != null) {
                        _junctionTable.EnsureLinkExistence(this);
                    }
                }
            }
        }

        public ConditionList Conditions {
            get { return _conditions; }
        }

        public TableLinkType LinkType { get; set; }

        [Obsolete("Use LinkType instead")]
        public TableLinkType LnkType {
            get { return LinkType; }
            set { LinkType = value; }
        }

        public bool QuoteFields { get; set; }

        /// <summary>
        /// Generated once in the constructor with the "lnk" prefix. It has a private setter, so
        /// CopyFrom keeps this link's own Id.
        /// </summary>
        public string Id { get; private set; }

        [System.ComponentModel.DefaultValue(true)]
        public bool IsEnabled { get; set; } = true;

        public TableLink() {
            _conditions = new ConditionList();
            Id = Utils.GenerateId("lnk");
        }

        /// <summary>
        /// Copies through the public setters, so table registration follows this link's own store
        /// state. Each condition is cloned and rebound to this link rather than shared.
        /// </summary>
        public TableLink CopyFrom(TableLink link) {
            ConditionExpr = link.ConditionExpr;
            LinkType = link.LinkType;
            QuoteFields = link.QuoteFields;
            IsObligatory = link.IsObligatory;
            Table1 = link.Table1;
            Table2 = link.Table2;
            Conditions.Clear();
            foreach (var cond in link.Conditions) {
                Conditions.Add(new Condition(this, cond));
            }
            return this;
        }

        /// <summary>
        /// Returns the new condition so the caller can adjust it further. It is already part of
        /// Conditions.
        /// </summary>
        public Condition AddCondition(LinkCondType condType, String expr1, String expr2, String operation) {
            Condition cond = new Condition(this);
            cond.CondType = condType;
            cond.Expr1 = expr1;
            cond.Expr2 = expr2;
            cond.Operator = operation;
            Conditions.Add(cond);
            return cond;
        }

        /// <summary>
        /// ConditionExpr comes first, then each condition wrapped in parentheses, all joined with "
        /// AND ". For example, "a.X &gt; 0" with conditions c1 and c2 gives "a.X &gt; 0 AND (c1)
        /// AND (c2)". No ConditionExpr and no conditions give an empty string.
        /// </summary>
        public String GetSqlExpr(SqlFormats formats) {
            StringBuilder sb = new StringBuilder();
            if (!String.IsNullOrEmpty(ConditionExpr)) {
                string condExpr = ConditionExpr;
                // Inside a subquery, only the raw ConditionExpr is rewritten. Both tables are
                // processed, Table1 first.
                if (formats.SubQueryLevel > 0) {
                    condExpr = AdjustConditionToSubQueryLevel(condExpr, Table1, formats);
                    condExpr = AdjustConditionToSubQueryLevel(condExpr, Table2, formats);
                }
                sb.Append(condExpr);
            }

            foreach (var cond in Conditions) {
                if (sb.Length > 0) {
                    sb.Append(" AND ");
                }
                sb.Append("(" + cond.GetSqlExpr(formats) + ")");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Plain text replacement: "name." and then "alias." become the composed alias followed by
        /// ".". For example, "Orders.ID" becomes composedAlias + ".ID". A null table or an empty
        /// name or alias skips that step.
        /// </summary>
        private string AdjustConditionToSubQueryLevel(string condExpr, Table table, SqlFormats formats) {
            if (table != null) {
                string tableName = table.GetTableName();
                string alias = table.Alias;
                string composedAlias = table.GetComposedAlias(formats);
                if (!String.IsNullOrEmpty(tableName)) {
                    condExpr = condExpr.Replace(tableName + ".", composedAlias + ".");
                }
                if (!String.IsNullOrEmpty(alias)) {
                    condExpr = condExpr.Replace(alias + ".", composedAlias + ".");
                }
            }
            return condExpr;
        }

        public String ConditionExpr {
            get { return _conditionExpr; }
            set { _conditionExpr = value; }
        }

        public bool IsObligatory { get; set; }

        protected internal void RemoveFromTables() {
            Table1?.Links.Remove(this);
            Table2?.Links.Remove(this);
        }

        protected internal void EnsureExistenceInTables() {
            if (Table1 != null) {
                Table1.EnsureLinkExistence(this);
            }
            if (Table2 != null) {
                Table2.EnsureLinkExistence(this);
            }
        }

        /// <summary>
        /// Shows only the first condition. For example, a Left link gives "T1name.CustomerID -&gt;
        /// T2name.ID". A Junction link puts the junction table name between dashes.
        /// </summary>
        public override string ToString() {
            // Without a model, database names are hidden.
            bool showDbName = Model?.DbParams.ShowDbNameForTables ?? false;

            string linkSymb;
            switch (LinkType) {
                case TableLinkType.Full:
                    linkSymb = " <-> ";
                    break;
                case TableLinkType.Left:
                    linkSymb = " -> ";
                    break;
                case TableLinkType.Right:
                    linkSymb = " <- ";
                    break;
                case TableLinkType.Junction:
                    string junctionName = JunctionTable != null ? JunctionTable.GetTableName() : "";
                    linkSymb = " - " + junctionName + " - ";
                    break;
                default:
                    linkSymb = " - ";
                    break;
            }

            Condition cond = Conditions.Count > 0 ? Conditions[0] : null;
            StringBuilder sb = new StringBuilder(100);
            if (_table1 != null) {
                sb.Append(_table1.GetFullName(showDbName));
                if (cond != null) {
                    sb.Append("." + cond.Expr1);
                }
            }
            sb.Append(linkSymb);
            if (_table2 != null) {
                sb.Append(_table2.GetFullName(showDbName));
                if (cond != null) {
                    sb.Append("." + cond.Expr2);
                }
            }
            return sb.ToString();
        }
    }
}
