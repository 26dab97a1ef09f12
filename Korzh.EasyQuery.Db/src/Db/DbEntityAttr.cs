/*
 * Binds a model attribute to database tables and turns its expression into SQL text. Tables holds
 * the tables the expression refers to. For a virtual attribute this list is filled by scanning
 * Expr with ExtractTablesByExpr, both when a model is assigned and when the expression is
 * processed. Rendering either quotes Expr and prefixes it with the first table, or fills the
 * {table}/{tableN} placeholders of a virtual template. Parameters of the linked tables are
 * reported and collected together with the attribute's own. JSON output keeps flags and table
 * aliases when DbInfo is requested, and otherwise only the rendered SQL name. Reading maps the
 * aliases back through the model's table list.
 */
using System;
using System.Threading.Tasks;

using static System.String;

using static Korzh.EasyQuery.Db.SqlUtils;
using Newtonsoft.Json;
using System.Threading;
using EasyData;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// <c>DbEntityAttr</c> class represents <b>one</b> attribute in either entity&apos;s collection.
    /// </summary>
    public class DbEntityAttr : EntityAttr
    {

        public bool UseAlias { get; set; } = true;

        public bool UseCustomFuncInOrderBy { get; set; } = true;

        #region Create & Init

        protected internal DbEntityAttr(Entity parentEntity, bool isVirtual) : base(parentEntity, isVirtual)
        {
            // Every constructor creates an empty list, so Tables is never null and the rendering
            // methods can index it straight away.
            Tables = new TableList();    
        }

        protected internal DbEntityAttr(Entity parentEntity, EntAttrKind kind) : base(parentEntity, kind)
        {
            Tables = new TableList();
        }

        /// <summary>
        /// Chains to the isVirtual constructor with false, so this attribute also starts with an
        /// empty table list.
        /// </summary>
        protected internal DbEntityAttr(Entity parentEntity) : this(parentEntity, false) { }

        #endregion

        /// <summary>
        /// Order matters: Tables[0] is the table used as the prefix, and Tables[i] fills the
        /// "{table(i+1)}" placeholder.
        /// </summary>
        public TableList Tables { get; private set; }

        public bool IsQuoted { get; set; }


        /// <summary>
        /// Read only by GetSqlName, and only when the syntax is Json; there it replaces the SQL
        /// name entirely.
        /// </summary>
        public string EntityPropName { get; set; }

        /// <summary>
        /// True if the base attribute has parameters or any linked table has at least one
        /// parameter; otherwise false.
        /// </summary>
        public override bool HasParams()
        {
            if(base.HasParams())
            {
                return true;
            }
            foreach (var table in Tables)
            {
                if (table.Params.Count > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// One static counter shared by every instance. The pre-increment makes the first id
        /// returned 1.
        /// </summary>
        static int _nextId = 0;
        internal static new int GetNextId() 
        {
            return ++_nextId;
        }

        public override void OnModelAssignment()
        {
            base.OnModelAssignment();

            // Only virtual attributes derive their tables from the expression; non-virtual ones
            // keep whatever was added to Tables directly.
            if (IsVirtual)
            {
                ExtractTablesByExpr(Model as DbModel, this.Expr, this.Tables);
            }
        }

        protected override void ProcessVirtualExpr()
        {
            base.ProcessVirtualExpr();
            // The rescan needs both a model to look tables up in and a non-empty expression.
            // Tables are added through AddIfNotExists.
            if (Model != null && !IsNullOrEmpty(Expr))
            {
                ExtractTablesByExpr(Model as DbModel, this.Expr, this.Tables);
            }
        }

        protected override string GetDataAttrFullExpr()
        {
            // Appends the first table's full name and Expr to the base text, e.g. full name
            // "dbo.Orders" and Expr "Total" give " <dbo.Orders.Total>".
            return  base.GetDataAttrFullExpr() + string.Format(" <{0}.{1}>", Tables[0].FullName, Expr);
        }

        public override string GetParamIdBase()
        {
            // Data attributes build the id from Expr and other kinds from ID; in both cases the
            // double and single quotes, square brackets and backticks are stripped.
            return (Kind == EntAttrKind.Data ? Expr : ID).RemoveSymbols('"', '\'', '[', ']', '`');
        }

        public virtual string GetSqlExpr(SqlFormats formats)
        {
            string result = GetSqlExprWithoutCustomFunc(formats);
            // CustomFunc is a template with an "{expr}" slot, e.g. "UPPER({expr})" around "o.Name"
            // gives "UPPER(o.Name)". Without a CustomFunc the plain expression is returned.
            if (!String.IsNullOrEmpty(CustomFunc)) result = CustomFunc.Replace("{expr}", result);
            return result;
        }

        public virtual string GetSqlExprWithoutCustomFunc(SqlFormats formats)
        {
            // Json syntax wants the attribute ID, with no quoting and no table prefix.
            if (formats.SqlSyntax == SqlSyntax.Json) return ID;

            string result;
            if (!IsVirtual)
            {
                result = Expr;
                // Quoted when flagged, when the formats force it, or when NeedQuoting finds a
                // character outside letters, digits and underscore or a reserved word. For
                // example, "Order Date" becomes "[Order Date]" when the quotes are '[' and ']'.
                if (IsQuoted || formats.AlwaysQuote || NeedQuoting(result)) 
                    result = formats.IdentQuote1 + result + formats.IdentQuote2;
                // FilterMode renders the bare column without a table part.
                if (Tables.Count > 0 && !formats.FilterMode)
                    result = Tables[0].GetSqlExpr(formats) + "." + result;
            }
            else
            {
                result = Expr;
                // For a virtual attribute Expr is a template such as "{table1}.Price *
                // {table2}.Rate"; each placeholder N is replaced by the SQL expression of
                // Tables[N-1].
                for (var i = 0; i < Tables.Count; i++)
                {
                    result = result.Replace("{table" + (i + 1) + "}", Tables[i].GetSqlExpr(formats));
                    // The unnumbered "{table}" is a synonym for the first table.
                    if (i == 0)
                        result = result.Replace("{table}", Tables[i].GetSqlExpr(formats));    
                }
            }
            return result;
        }

        /// <summary>
        /// Unlike GetSqlExpr, this never applies CustomFunc and quotes only when IsQuoted is set or
        /// the text has a space. It also takes the prefix from the table's SQL name and can leave
        /// the table part out.
        /// </summary>
        public virtual string GetSqlName(SqlFormats formats, bool includeTableName = true)
        {
            // With Json syntax and no EntityPropName, the method carries on with normal SQL
            // rendering.
            if(formats.SqlSyntax == SqlSyntax.Json && !IsNullOrEmpty(EntityPropName))
            {
                return EntityPropName;
            }
            if (!IsVirtual)
            {
                string expr = Expr;
                if (IsQuoted || expr.IndexOf(' ') >= 0) expr = formats.IdentQuote1 + expr + formats.IdentQuote2;
                if (includeTableName && Tables.Count > 0 && !formats.FilterMode)
                    expr = Tables[0].GetSqlName(formats) + "." + expr;
                return expr;
            }
            else
            {
                var result = Expr;
                for (var i = 0; i < Tables.Count; i++)
                {
                    result = result.Replace("{table" + (i+1) + "}", Tables[i].GetSqlExpr(formats));
                    // Numbered placeholders use the table's SQL expression, while "{table}" uses
                    // the first table's SQL name.
                    if(i == 0) result = result.Replace("{table}", Tables[i].GetSqlName(formats));
                }
                return result;
            }
        }

        /// <summary>
        /// When the base comparison fails, the attribute is rendered with every quote character set
        /// to '\0'. Those characters are then removed, and the result is compared
        /// case-insensitively with expr. This lets an expression written without identifier quotes
        /// match an attribute that normally renders quoted.
        /// </summary>
        public override bool CompareWithExpr(string expr)
        {
            var result = base.CompareWithExpr(expr);
            if (!result)
            {
                var formats = new SqlFormats();
                formats.SqlQuote1 = '\0';
                formats.SqlQuote2 = '\0';
                formats.IdentQuote1 = '\0';
                formats.IdentQuote2 = '\0';
                // The expression form includes CustomFunc, so this check matches the full function
                // call.
                result = String.Compare(GetSqlExpr(formats).Replace("\0", ""), expr, StringComparison.OrdinalIgnoreCase) == 0; 
                if(!result)
                    result = String.Compare(GetSqlName(formats).Replace("\0", ""), expr, StringComparison.OrdinalIgnoreCase) == 0;
            }
            return result;
        }

        public override void CopyFrom(EntityAttr attr)
        {
            base.CopyFrom(attr);
            // A source that is not a DbEntityAttr copies only the base data; Tables and the DB
            // flags stay unchanged.
            var dbAttr = attr as DbEntityAttr;
            if (dbAttr != null) {
                this.EntityPropName = dbAttr.EntityPropName;

                this.IsQuoted = dbAttr.IsQuoted;
                this.UseAlias = dbAttr.UseAlias;
                this.UseCustomFuncInOrderBy = dbAttr.UseCustomFuncInOrderBy;

                this.Tables.CopyFrom(dbAttr.Tables);
            }
        }

        public override void AddParamsTo(QueryParamList prms)
        {
            base.AddParamsTo(prms);
            // Each linked table's parameters are copied in after the attribute's own.
            foreach (var table in Tables)
            {
                prms.CopyFrom(table.Params, false);
            }
        }

        #region JSON support

        protected override async Task WritePropertiesToJsonAsync(JsonWriter writer, ModelReadWriteOptions rwOptions)
        {
            await base.WritePropertiesToJsonAsync(writer, rwOptions).ConfigureAwait(false);
            // With the tables (model files) the attribute keeps its flags and table aliases so it can be
            // rebuilt; without them (the client side) only the rendered SQL name is written.
            if (rwOptions.HasFlag(ModelReadWriteOptions.DbInfo))
            {
                await writer.WritePropertyNameAsync("qtd").ConfigureAwait(false);
                await writer.WriteValueAsync(IsQuoted);
                await writer.WritePropertyNameAsync("ual").ConfigureAwait(false);
                await writer.WriteValueAsync(UseAlias).ConfigureAwait(false);
                // "ucfiob" is written only when it is false; on reading, a missing property leaves
                // the default of true.
                if (!UseCustomFuncInOrderBy)
                {
                    await writer.WritePropertyNameAsync("ucfiob").ConfigureAwait(false);
                    await writer.WriteValueAsync(UseCustomFuncInOrderBy).ConfigureAwait(false);
                }
                await writer.WritePropertyNameAsync("aggr").ConfigureAwait(false);
                await writer.WriteValueAsync(IsAggregate).ConfigureAwait(false);

                // Tables are stored only by alias; ReadPropertyFromJsonAsync resolves each alias
                // back to a table of the model.
                await writer.WritePropertyNameAsync("tbls").ConfigureAwait(false);
                await writer.WriteStartArrayAsync().ConfigureAwait(false);
                foreach (var table in Tables)
                {
                    await writer.WriteValueAsync(table.Alias).ConfigureAwait(false);
                }
                await writer.WriteEndArrayAsync().ConfigureAwait(false);
            }
            else
            {
                await writer.WritePropertyNameAsync("sql").ConfigureAwait(false);
                // Without DbInfo the client gets only the name rendered with SqlFormats.Default,
                // including the table part.
                await writer.WriteValueAsync(GetSqlName(SqlFormats.Default, true)).ConfigureAwait(false);
            }
        }

        protected override async Task ReadPropertyFromJsonAsync(JsonReader reader, string propName)
        {
            switch (propName)
            {
                case "qtd":
                    // ReadAsBooleanAsync gives null for a JSON null, and .Value then throws
                    // InvalidOperationException. The same holds for the other flags below.
                    IsQuoted = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)).Value;
                    break;
                case "ual":
                    UseAlias = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)).Value;
                    break;
                case "ucfiob":
                    UseCustomFuncInOrderBy = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)).Value;
                    break;
                case "aggr":
                    IsAggregate = (await reader.ReadAsBooleanAsync().ConfigureAwait(false)).Value;
                    break;
                case "tbls":
                    // Moves onto the value, which must be an array; anything else raises
                    // BadJsonFormatException with the reader's path.
                    await reader.ReadAsync();
                    if (reader.TokenType != JsonToken.StartArray)
                    {
                        throw new BadJsonFormatException(reader.Path);
                    }
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        // The array ends the loop. Each element is taken as an alias string.
                        if (reader.TokenType == JsonToken.EndArray) break;
                        var aliasName = reader.Value.ToString();
                        // Requires Model to be a DbModel whose Tables already holds the aliases
                        // being read.
                        var table = (Model as DbModel).Tables.FindByAlias(aliasName);
                        // Aliases the model does not know are skipped without an error.
                        if (table != null)
                        {
                            Tables.AddIfNotExists(table);
                        }
                    }
                    break;
                default:
                    // Any other property name is left to the base attribute.
                    await base.ReadPropertyFromJsonAsync(reader, propName).ConfigureAwait(false);
                    break;
            }
        }
        #endregion
    }
}
