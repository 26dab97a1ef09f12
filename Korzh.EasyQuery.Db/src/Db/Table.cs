/*
 * Abstract base for model tables. It holds the alias, schema, database name, priority, category,
 * extra condition, parameters and links, and supplies the quoting and alias rules that subclasses
 * use when producing SQL. Subclasses plug into the JSON format by overriding
 * ReadOnePropFromJsonAsync and WritePropertiesToJsonAsync. The base reads and writes the object
 * boundaries and dispatches each property name to them. Setting Store recomputes IsOldPriority.
 * Priority is inverted only for values assigned while that flag is already true, so the order of
 * setting Store and Priority changes the stored value.
 */
using EasyData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Korzh.EasyQuery.Db
{
    public abstract class Table: IComparable<Table>
    {
        /// <summary>
        /// Holds the category name read from JSON. Reading stores only this string and leaves
        /// Category unchanged.
        /// </summary>
        internal string _categoryName;

        /// <summary>
        /// Free-form extra data keyed by name; DbTable looks up "ef_propname" here for Entity SQL
        /// output.
        /// </summary>
        private Dictionary<string, Object> info = new Dictionary<string, object>();

        private TableStore _store;

        /// <summary>
        /// Links that involve this table. GetRank and GetWeight count only those where this table
        /// is Table1.
        /// </summary>
        public TableLinkList Links
        {
            get; private set;
        }  = new TableLinkList();

        /// <summary>
        /// When empty, Alias falls back to GetTableName.
        /// </summary>
        private string _alias = "";
        public string DBName { get; set; } = "";
        public string SchemaName { get; set; } = "";

        private string designLayout = "";

        private int _priority;

        private string extraCondition = "";

        public readonly QueryParamList Params = new QueryParamList();

        public abstract string GetSqlName(SqlFormats formats);

        public abstract string GetFromExpr(SqlFormats formats);

        /// <summary>
        /// A link is added at most once; membership is decided by the list's Contains.
        /// </summary>
        protected internal void EnsureLinkExistence(TableLink link)
        {
            if (!Links.Contains(link))
            {
                Links.Add(link);
            }
        }

        public Table() : base() { }

        /// <summary>
        /// Alias is read through its getter, so a source without an explicit alias gives the copy
        /// an explicit alias equal to the source's table name.
        /// </summary>
        public Table(Table source)
        {
            SchemaName = source.SchemaName;
            DBName = source.DBName;
            Alias = source.Alias;
        }

        public TableCategory Category { get; set; }

        /// <summary>
        /// The setter is internal and TableStore sets it on insert. Each assignment re-evaluates
        /// IsOldPriority.
        /// </summary>
        public TableStore Store
        {
            get
            {
                return _store;
            }
            internal set
            {
                _store = value;
                CheckPriorityFormat();
            }
        }

        public IDictionary<string, object> Info => info;

        public string Alias { 
            get { 
                if (!String.IsNullOrEmpty(_alias)) {
                    return _alias;
                } else {
                    return GetTableName();
                }
            }

            set
            {
                _alias = value;
            }
        }

        public string DesignLayout
        {
            get { return designLayout; }
            set { designLayout = value; }
        }

        #region Methods for generating SQL names

        /// <summary>
        /// Example: Alias "Orders" at SubQueryLevel 2 becomes "OrdersSQ2". With MaxIdentLen 6 it is
        /// cut back to "Orders". Truncation happens before quoting, so the quote characters do not
        /// count toward the limit.
        /// </summary>
        protected virtual string ComposeAlias(SqlFormats formats)
        {
            string tableAlias = (formats.SubQueryLevel > 0 ? Alias + "SQ" + formats.SubQueryLevel.ToString() : Alias);
            if (formats.MaxIdentLen > 0 && (tableAlias.Length > formats.MaxIdentLen)) {
                tableAlias = tableAlias.Substring(0, formats.MaxIdentLen);
            }

            return QuoteIfNecessary(tableAlias, formats);
        }

        internal string GetComposedAlias(SqlFormats formats)
        {
            return ComposeAlias(formats);
        }

        protected virtual bool NeedQuote(string s)
        {
            return SqlUtils.NeedQuoting(s);
        }

        /// <summary>
        /// The text is wrapped in IdentQuote1 and IdentQuote2 when AlwaysQuote is set or NeedQuote,
        /// which subclasses can widen, says so.
        /// </summary>
        protected string QuoteIfNecessary(string s, SqlFormats formats)
        {
            if (formats.AlwaysQuote || NeedQuote(s))
                return (formats.IdentQuote1.ToString() + s + formats.IdentQuote2.ToString());
            return s;
        }

        public virtual string GetPrimalExpr(SqlFormats formats)
        {
            return GetSqlName(formats);
        }

        /// <summary>
        /// By default a table is referenced only through its composed alias; DbTable overrides this
        /// to fall back to its name.
        /// </summary>
        public virtual string GetSqlExpr(SqlFormats formats)
        {
            return ComposeAlias(formats);
        }

        #region Full Name methods

        public String FullName
        {
            get
            {
                return GetFullName(true);
            }
        }

        /// <summary>
        /// Example: DBName "Shop", SchemaName "dbo", table "Orders", alias "o" gives
        /// "Shop:dbo.Orders (o)". The alias is omitted when it equals the table name, and the
        /// database only when includeDbName is false.
        /// </summary>
        public virtual string GetFullName(bool includeDbName)
        {
            var sb = new StringBuilder(70);
            if (DBName != "" & includeDbName) {
                sb.Append(DBName + ":");
            }
            if (SchemaName != "") {
                sb.Append(SchemaName + ".");
            }
            var tableName = GetTableName();
            sb.Append(tableName);
            if (Alias != "" && Alias != tableName) {
                sb.Append(" (" + Alias + ")");
            }
            return sb.ToString();

        }

        #endregion

        internal bool IsOldPriority { get; private set; }

        internal void CheckPriorityFormat() {
            // Since 3.2.8 priority direction has been changed. For accurate parsing old format 
            // we need to know what format version we are dealing with
            // This also correctly handles old queries as they had version 0
            IsOldPriority = Store != null ? Store.Model.FormatVersionJson < 3 && Store.Model.FormatVersionXml < 14 : false; 
        }

        ///Importance of a table in joining path
        ///Considered when a premade path contains several options
        public int Priority { 
            get {
                 return _priority; 
            }
            // Example: with IsOldPriority true, assigning 10 stores 990. The getter returns the
            // stored value unchanged, so writing to JSON emits the new direction.
            set {
                //we need it for backward compatibility with the older versions of model format
                _priority = (IsOldPriority ? 1000 - value : value);
            }
        }

        public String ExtraCondition {
            get { return extraCondition; }
            set { extraCondition = value; }
        }
        
        #endregion

        /// <summary>
        /// "virt" yields a VirtualTable, and any other tag, including "db" and "tbl", yields a
        /// DbTable.
        /// </summary>
        public static Table CreateByClass(string className)
        {
            if (className == "virt")
                return new VirtualTable();
            else
                return new DbTable();
        }


        public virtual int GetRank() {
            return Links.Where(l => l.Table1 == this).Count();
        }

        #region Save/Load in JSON

        public async Task WriteToJsonAsync(JsonWriter writer, CancellationToken ct = default)
        {
            await writer.WriteStartObjectAsync(ct).ConfigureAwait(false);
            await WritePropertiesToJsonAsync(writer, ct).ConfigureAwait(false);
            await writer.WriteEndObjectAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// The tag comes first and TableStore reads it to choose the class. Alias and priority are
        /// always written. Alias uses the getter's fallback, so a table without an explicit alias
        /// writes its name. Other properties appear only when non-empty.
        /// </summary>
        protected virtual async Task WritePropertiesToJsonAsync(JsonWriter writer, CancellationToken ct)
        {
            await writer.WritePropertyNameAsync("tag", ct).ConfigureAwait(false);
            await writer.WriteValueAsync(GetTableTag(), ct).ConfigureAwait(false);

            await writer.WritePropertyNameAsync("alias", ct).ConfigureAwait(false);
            await writer.WriteValueAsync(Alias, ct).ConfigureAwait(false);

            if (!String.IsNullOrEmpty(SchemaName)) {
                await writer.WritePropertyNameAsync("schema", ct).ConfigureAwait(false);
                await writer.WriteValueAsync(SchemaName, ct).ConfigureAwait(false);
            }

            if (!String.IsNullOrEmpty(DBName)) {
                await writer.WritePropertyNameAsync("db", ct).ConfigureAwait(false);
                await writer.WriteValueAsync(DBName, ct).ConfigureAwait(false);
            }

            if (!String.IsNullOrEmpty(DesignLayout)) {
                await writer.WritePropertyNameAsync("dsgnLayout", ct).ConfigureAwait(false);
                await writer.WriteValueAsync(DesignLayout, ct).ConfigureAwait(false);
            }

            await writer.WritePropertyNameAsync("priority", ct).ConfigureAwait(false);
            await writer.WriteValueAsync(Priority, ct).ConfigureAwait(false);

            if (Category != null)
            {
                await writer.WritePropertyNameAsync("category", ct).ConfigureAwait(false);
                await writer.WriteValueAsync(Category.Name, ct).ConfigureAwait(false);
            }

            if (!string.IsNullOrEmpty(ExtraCondition))
            {
                await writer.WritePropertyNameAsync("extraCond", ct).ConfigureAwait(false);
                await writer.WriteValueAsync(ExtraCondition, ct).ConfigureAwait(false);
            }

            if (Params.Count > 0) {
                await writer.WritePropertyNameAsync("params", ct).ConfigureAwait(false);
                await Params.WriteToJsonAsync(writer).ConfigureAwait(false);
            }


        }


        /// <summary>
        /// The reader must sit on StartObject. Each override must consume its property value fully;
        /// otherwise the next token is not a PropertyName and the loop throws.
        /// </summary>
        public async Task ReadFromJsonAsync(JsonReader reader, CancellationToken ct = default)
        {
            if (reader.TokenType != JsonToken.StartObject)
                throw new BadJsonFormatException(reader.Path);

            while (await reader.ReadAsync(ct).ConfigureAwait(false) && reader.TokenType != JsonToken.EndObject)
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    var propName = reader.Value.ToString();
                    await ReadOnePropFromJsonAsync(reader, propName, ct).ConfigureAwait(false);
                }
                else
                    throw new BadJsonFormatException(reader.Path);
            }
        }

        /// <summary>
        /// Unrecognised properties are skipped; "tag" lands here because the class was already
        /// chosen from it.
        /// </summary>
        protected virtual async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName, CancellationToken ct)
        {
            switch (propName)
            {
                case "alias":
                    Alias = await reader.ReadAsStringAsync(ct).ConfigureAwait(false);
                    break;
                case "schema":
                    SchemaName = await reader.ReadAsStringAsync(ct).ConfigureAwait(false);
                    break;
                case "db":
                    DBName = await reader.ReadAsStringAsync(ct).ConfigureAwait(false);
                    break;
                case "dsgnLayout":
                    DesignLayout = await reader.ReadAsStringAsync(ct).ConfigureAwait(false);
                    break;
                case "priority":
                    Priority = (await reader.ReadAsInt32Async(ct).ConfigureAwait(false)).Value;
                    break;
                case "category":
                    _categoryName = await reader.ReadAsStringAsync(ct).ConfigureAwait(false);
                    break;
                case "extraCond":
                    ExtraCondition = await reader.ReadAsStringAsync(ct).ConfigureAwait(false);
                    break;
                default:
                    await reader.SkipAsync(ct).ConfigureAwait(false);
                    break;
            }
        }

        #endregion

        public virtual String GetTableTag() {
            return "tbl";
        }

        /// <summary>
        /// Used by List.Sort in TableList.SortAlphabetically, so tables are ordered by
        /// culture-sensitive comparison of FullName.
        /// </summary>
        int IComparable<Table>.CompareTo(Table tbl) {
            return CompareToTable(tbl);
        }

        protected virtual int CompareToTable(Table tbl) {
            return string.Compare(FullName, tbl.FullName);
        }

        public virtual string GetSchemaName()
        {
            return "";
        }

        public virtual string GetTableName()
        {
            return "";
        }

        /// <summary>
        /// Unlike GetRank, priority is not scaled here, so the number of outgoing links can
        /// outweigh small differences in priority.
        /// </summary>
        public virtual int GetWeight()
        {
            return Priority + Links.Where(lnk => lnk.Table1 == this).Count();
        }

        /// <summary>
        /// The database name is shown only when the table belongs to a store whose model is a
        /// DbModel with ShowDbNameForTables set.
        /// </summary>
        public override string ToString()
        {
            bool includeDbName = false;

            if (Store is TableStore store && store.Model is DbModel dataModel) {
                includeDbName = dataModel.DbParams.ShowDbNameForTables;
            }

            return GetFullName(includeDbName);
        }
    }
}
