/*
 * Models a join between two entities: the join type plus either a list of field or expression
 * conditions or a raw condition string. GetSqlExpr prefers the conditions, wrapping each in
 * parentheses and joining them with and. It falls back to ConditionExpr only when the list is
 * empty. Each nested Condition reads its entities through the owning link, so reassigning Entity1
 * or Entity2 on the link changes what every condition renders. The two-letter codes FF, FE, EF, EE
 * and CE convert condition kinds to and from strings.
 */
using System.Text;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace Korzh.EasyQuery.Db
{
    public class DbEntityLink
    {
        private Entity entity1;
        private Entity entity2;
        private ConditionList conditions;
        private TableLinkType _linkType;
        private string conditionExpr;


        /// <summary>
        /// Enum.Parse ignores case here, so inner and Inner both parse; an unknown name throws
        /// ArgumentException.
        /// </summary>
        public static TableLinkType StrToLinkType(string s)
        {
            return (TableLinkType)System.Enum.Parse(typeof(TableLinkType), s, true);
        }

        

        public Entity Entity1
        {
            get { return entity1; }
            set { entity1 = value; }
        }

        public Entity Entity2
        {
            get { return entity2; }
            set { entity2 = value; }
        }

        public ConditionList Conditions
        {
            get { return conditions; }
        }

        public TableLinkType LnkType
        {
            get { return _linkType; }
            set { _linkType = value; }
        }
        
        
        /// <summary>
        /// A new link is an inner join with no conditions, so until one is added GetSqlExpr returns
        /// ConditionExpr, which starts as null.
        /// </summary>
        public DbEntityLink()
        {
            conditions = new ConditionList();
            _linkType = TableLinkType.Inner;
        }

        /// <summary>
        /// The condition is bound to this link at construction and then appended, so it renders
        /// with this link's entities. The returned instance lets the caller set more, such as Info.
        /// </summary>
        public Condition AddCondition(LinkCondType condType, string expr1, string expr2, string operation)
        {
            Condition condition = new Condition(this);

            condition.CondType = condType;
            condition.Expr1 = expr1;
            condition.Expr2 = expr2;
            condition.Operator = operation;

            this.Conditions.Add(condition);

            return condition;
        }

        /// <summary>
        /// Conditions render in list order; for example, two conditions rendering as X and Y give
        /// (X) and (Y).
        /// </summary>
        public string GetSqlExpr(DbQueryFormats formats)
        {
            if (Conditions.Count == 0)
                return this.ConditionExpr;

            string sqlExpr = "";

            foreach (Condition condition in Conditions)
            {
                if (sqlExpr != "")
                    sqlExpr += " and ";
                sqlExpr += "(" + condition.GetEntitySqlExpr(formats) + ")";
            }
            return sqlExpr;
        }

        public class Condition
        {
            private DbEntityLink link;
            private Dictionary<string, object> info = new Dictionary<string, object>();
            private LinkCondType condType;

            string _expr1 = "";
            string _expr2 = "";
            string _operation = "=";


            /// <summary>
            /// Matching is case-sensitive: any string other than FE, EF, EE or CE, including FF,
            /// null or lower-case codes, maps to FieldField.
            /// </summary>
            public static LinkCondType StrToLinkCondType(string s)
            {
                switch (s)
                {
                    case "FE": return LinkCondType.FieldExpr;
                    case "EF": return LinkCondType.ExprField;
                    case "EE": return LinkCondType.ExprExpr;
                    case "CE":
                        return LinkCondType.CustomExpr;

                }

                return LinkCondType.FieldField;
            }

            public IDictionary<string, object> Info
            {
                get { return info; }
            }



            /// <summary>
            /// The inverse of StrToLinkCondType. FieldField and any value not listed give FF, so
            /// the five listed kinds round-trip through the two methods.
            /// </summary>
            public static string LinkCondTypeToStr(LinkCondType type)
            {
                switch (type)
                {
                    case LinkCondType.FieldExpr:
                        return "FE";
                    case LinkCondType.ExprField:
                        return "EF";
                    case LinkCondType.ExprExpr:
                        return "EE";
                    case LinkCondType.CustomExpr:
                        return "CE";
                }
                return "FF";
            }

            public Condition(DbEntityLink aLink)
            {
                link = aLink;
                this.condType = LinkCondType.FieldField;
            }

            public string Expr1
            {
                get { return _expr1; }
                set { _expr1 = value; }
            }

            public string Expr2

            {
                get { return _expr2; }
                set { _expr2 = value; }
            }

            public string Operator
            {
                get { return _operation; }
                set { _operation = value; }
            }

            public LinkCondType CondType
            {
                get
                {
                    return this.condType;
                }
                set
                {
                    this.condType = value;
                }
            }

            public Entity Entity1
            {
                get
                {
                    //if Relation is changed Entity can be changed too
                    return link.Entity1;
                }
            }

            public Entity Entity2
            {
                get
                {
                    //if Relation is changed Entity can be changed too
                    return link.Entity2;
                }
            }



            /// <summary>
            /// The left side is the raw Expr1 for ExprExpr and ExprField; otherwise it is Expr1
            /// qualified by the first entity's name. The right side is Expr2 qualified by the
            /// second entity's name for FieldField and ExprField; otherwise it is the raw Expr2. If
            /// either string needs quoting, both qualified fields get the identifier quotes.
            /// Example: FieldField with CustomerID on Orders, operator = and ID on Customers gives
            /// Orders.CustomerID = Customers.ID, with each qualified part followed by one space.
            /// </summary>
            public string GetEntitySqlExpr(DbQueryFormats formats)
            {
                StringBuilder result = new StringBuilder(200);

                char tmpChar = ' ';

                char tmpChar2 = ' ';

                string tmpStr1 = this.Expr1;
                string tmpStr2 = this.Expr2;

                bool NeedQuoting = DbUtils.NeedQuoting(tmpStr1) || DbUtils.NeedQuoting(tmpStr2);

                string A1 = NeedQuoting ? formats.IdentQuote1.ToString() : "";
                string A2 = NeedQuoting ? formats.IdentQuote2.ToString() : "";


                string s;
                if (this.CondType == LinkCondType.ExprExpr || this.CondType == LinkCondType.ExprField)
                {
                    s = tmpStr1;
                }
                else
                {
                    s = link.Entity1.Name + "." + A1 + tmpStr1 + A2 + tmpChar;
                }


                result.Append(s + " " + this.Operator + " ");
                string s1;
                if (this.CondType == LinkCondType.FieldField || this.CondType == LinkCondType.ExprField)
                {
                    s1 = this.link.Entity2.Name;
                    // With an empty Expr2, the right side is just the second entity's name.
                    if (!string.IsNullOrEmpty(tmpStr2))
                    {
                        s1 = s1 + "." + A1 + tmpStr2 + A2 + tmpChar2;
                    }
                }
                else
                {
                    s1 = tmpStr2;
                }


                result.Append(s1);

                return result.ToString();
            }

            /// <summary>
            /// Shows the raw expressions and the operator, without entity names or quoting, as in
            /// CustomerID = ID.
            /// </summary>
            public override string ToString()
            {
                return Expr1 + " " + this.Operator + " " + Expr2;
            }
        }

        public class ConditionList : Collection<Condition>
        {
            public ConditionList() {}
        }

        public string ConditionExpr
        {
            get { return conditionExpr; }
            set { conditionExpr = value; }
        }
        

        /// <summary>
        /// Renders a short label: the first entity with the first condition's Expr1, an arrow for
        /// the join type, then the second entity with Expr2. The arrow is &lt;-&gt; for full, -&gt;
        /// for left, &lt;- for right and - for any other type, such as inner or cross. Example: a
        /// left link gives Orders.CustomerID -&gt; Customers.ID. Later conditions are not shown,
        /// and a missing entity is skipped.
        /// </summary>
        public override string ToString()
        {
            string s;
            switch (_linkType)
            {
                case TableLinkType.Full:
                    s = " <-> ";
                    break;
                case TableLinkType.Left:
                    s = " -> ";
                    break;
                case TableLinkType.Right:
                    s = " <- ";
                    break;
                default:
                    s = " - ";
                    break;
            }

            Condition cnd = (this.Conditions.Count > 0) ? this.Conditions[0] : null;
            StringBuilder s1 = new StringBuilder(100);
            if (entity1 != null)
            {
                s1.Append(entity1.Name);
                if (cnd != null)
                {
                    s1.Append("." + cnd.Expr1);
                }
            }
            
            s1.Append(s);

            if (entity2 != null)
            {
                s1.Append(entity2.Name);
                if (cnd != null)
                {
                   s1.Append("." + cnd.Expr2);
                }
            }

            return s1.ToString();
        }
    }
}
