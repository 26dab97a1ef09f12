/*
 * Represents a table backed by a real database object. It renders the table name for SQL, prefixed
 * with a schema and database when the formats ask for them, and writes FROM entries with an alias
 * and an optional WITH hints clause. GetSqlExpr and GetFromExpr decide on aliasing with the same
 * test: formats.UseTableAlias or a subquery level above zero. That way, column references and the
 * FROM clause agree on whether the alias is used. For JSON, it adds name, hints and quote to the
 * base table properties, and its tag is "db".
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Korzh.EasyQuery.Db
{
    public class DbTable : Table
    {
        #region Table Properties

        private string _tableName = "";

        public DbTable() : base() { }
        /// <summary>
        /// The base constructor copies schema, database name and alias. The name, hints and quote
        /// flag are copied only when the source is also a DbTable. The alias is already set when
        /// Name is assigned, so the Name setter leaves it unchanged.
        /// </summary>
        public DbTable(Table source) : base(source) 
        {
            if (source is DbTable table)
            {
                Name = table.Name;
                Hints = table.Hints;
                IsQuoted = table.IsQuoted;
            }
        }

        public string Name {
            get { return _tableName; }
            // The alias follows the name only while it is empty or still equal to the old name.
            // With no alias, setting "Orders" makes Alias "Orders". Renaming to "Orders2" moves it
            // again. An alias such as "o" is kept.
            set {
                if (Alias == string.Empty || Alias == _tableName)
                    Alias = value;
                _tableName = value;
            }
        }

        public string Hints { get; set; }

        public bool IsQuoted { get; set; }

        #endregion

        #region Methods for generating SQL names

        /// <summary>
        /// The quote flag forces quoting of every identifier this table emits, including its schema
        /// and database prefixes, because all of them go through QuoteIfNecessary.
        /// </summary>
        protected override bool NeedQuote(string s) {
            return IsQuoted || base.NeedQuote(s);
        }

        /// <summary>
        /// Example with IsQuoted set, quotes [ and ], and UseSchema and UseDbName on, for Name
        /// "Orders", SchemaName "dbo" and DBName "Shop": the result is "[Shop].[dbo].[Orders]". For
        /// Entity SQL, an "ef_propname" entry in Info replaces all of this and is returned
        /// unquoted.
        /// </summary>
        public override string GetSqlName(SqlFormats formats)
        {
            if (formats.SqlSyntax == SqlSyntax.EntitySql && Info.TryGetValue("ef_propname", out var propName))
                return propName.ToString();

            var tableName = QuoteIfNecessary(Name, formats);

            // An empty SchemaName falls back to the default schema from the formats, so a prefix
            // can appear even when the table has no schema of its own.
            var schemaName = ((SchemaName != string.Empty) ? SchemaName : formats.DefaultSchemaName);
            if (formats.UseSchema && !string.IsNullOrEmpty(schemaName))
                tableName = QuoteIfNecessary(schemaName, formats) + "." + tableName;

            if (formats.UseDbName && !string.IsNullOrEmpty(DBName))
                tableName = QuoteIfNecessary(DBName, formats) + "." + tableName;

            return tableName;
        }

        public override string GetSqlExpr(SqlFormats formats)
        {
            // The alias is returned only when aliasing is active; otherwise the full qualified
            // name is used.
            if (!string.IsNullOrEmpty(Alias)) {
                if (formats.UseTableAlias || (formats.SubQueryLevel > 0)) {
                    return ComposeAlias(formats);
                }
            }

            return GetSqlName(formats);

        }

        /// <summary>
        /// Example: Name "Orders", alias "o", UseTableAlias and UseAsInFrom on, Hints "NOLOCK"
        /// gives "Orders AS o WITH ( NOLOCK )". Hints that already start with "(" are used as
        /// trimmed.
        /// </summary>
        public override string GetFromExpr(SqlFormats formats)
        {
            var strFrom = GetSqlName(formats);

            if (formats.UseTableAlias || (formats.SubQueryLevel > 0))
            {
                if (formats.UseAsInFrom)
                    strFrom += " AS";
                strFrom = strFrom + " " + ComposeAlias(formats);
            }

            if (!string.IsNullOrEmpty(Hints))
            {
                var hintsTrimmed = Hints.Trim();
                if (!hintsTrimmed.StartsWith("("))
                    hintsTrimmed = "( " + hintsTrimmed + " )";
                strFrom = strFrom+" WITH " + hintsTrimmed;
            }

            return strFrom;

        }

        #endregion

        #region Save/Load to JSON

        protected override async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName, CancellationToken ct)
        {
            switch (propName)
            {
                case "name":
                    // The base properties, alias among them, are written before name. So on
                    // reading, the alias is restored first and the Name setter then keeps it,
                    // unless it is empty.
                    Name = await reader.ReadAsStringAsync(ct).ConfigureAwait(false);
                    break;
                case "hints":
                    Hints = await reader.ReadAsStringAsync(ct).ConfigureAwait(false);
                    break;
                case "quote":
                    IsQuoted = (bool)await reader.ReadAsBooleanAsync(ct).ConfigureAwait(false);
                    break;
                default:
                    await base.ReadOnePropFromJsonAsync(reader, propName, ct).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Hints is written even when null or empty, so the output always has name, hints and quote
        /// after the base properties.
        /// </summary>
        protected override async Task WritePropertiesToJsonAsync(JsonWriter writer, CancellationToken ct)
        {
            await  base.WritePropertiesToJsonAsync(writer, ct).ConfigureAwait(false);

            await writer.WritePropertyNameAsync("name", ct).ConfigureAwait(false);
            await writer.WriteValueAsync(Name, ct).ConfigureAwait(false);

            await writer.WritePropertyNameAsync("hints", ct).ConfigureAwait(false);
            await writer.WriteValueAsync(Hints, ct).ConfigureAwait(false);

            await writer.WritePropertyNameAsync("quote", ct).ConfigureAwait(false);
            await writer.WriteValueAsync(IsQuoted, ct).ConfigureAwait(false);

        }

        #endregion

        public override string GetTableTag()
        {
            return "db";
        }

        public override string GetSchemaName()
        {
            return this.SchemaName;
        }

        public override string GetTableName()
        {
            return Name;
        }

        /// <summary>
        /// Priority is weighted by 100 and then the number of links where this table is Table1 is
        /// added. For example, priority 2 with 3 such links gives 203. Priority dominates while a
        /// table has fewer than 100 such links.
        /// </summary>
        public override int GetRank()
        {
            var rank = Links.Where(lnk => lnk.Table1 == this).Count();
            return Priority * 100 + rank;
        }

    }
}
