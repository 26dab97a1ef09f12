/*
 * Holds the settings a query formatter uses to write SQL for a given database: quote characters,
 * date and boolean literal formats, paging and record-count templates, parameter prefix, and
 * whether schema or database names are used. SetDefaultFormats fills these from one of the five
 * presets handled here, chosen by FormatType. The constructor and the lazily created Default
 * instance both start from the MS SQL Server preset. The same settings pass through CopyFromCore
 * for cloning, SaveNodes/LoadNode for XML and SaveToJsonDict/LoadFromJsonDict for JSON. Each of
 * these handles the base class first and the database-specific values after it.
 */
using System;
using System.ComponentModel;
using System.Xml;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// A set of the SQL formatting template.
    /// </summary>
    public class DbQueryFormats: QueryFormats
    {
        /// <summary>
        /// Shared instance behind Default; it stays null until Default is first read.
        /// </summary>
        static DbQueryFormats _defaultFormats = null;

        /// <summary>
        /// Default formats depending on MS SQL 7/2000
        /// </summary>
        public static DbQueryFormats Default
        {
            get
            {
                // The instance is created on first read and that same object is returned on every
                // later read, so a change made through Default is seen by all later users of it.
                if (_defaultFormats == null)
                {
                    _defaultFormats = new DbQueryFormats();
                    // The constructor has already applied the MS SQL Server preset, so this call
                    // assigns the same values again.
                    _defaultFormats.SetDefaultFormats(FormatType.MsSqlServer);
                }
                return _defaultFormats;
            }
        }

        /// <summary>
        /// Creates a new instance of <see cref="DbQueryFormats"/> class.
        /// </summary>
        public DbQueryFormats()
            : base()
        {
            // SetDefaultFormats(FormatType.MsSqlServer) on the next line assigns SupportPaging =
            // true, so a newly constructed instance ends up with paging on.
            SupportPaging = false; //it is usually intended for MS SQL Client
            SetDefaultFormats(FormatType.MsSqlServer);
        }

        /// <summary>
        /// Copies all properties from the another <see cref="QueryFormats"/> object. 
        /// </summary>
        /// <param name="source">A <see cref="QueryFormats"/> object that should be copied from.</param>
        protected override void CopyFromCore(QueryFormats source)
        {
            // Base properties are copied first; the cast below then decides whether the
            // database-specific ones follow.
            base.CopyFromCore(source);
            var dbSource = source as DbQueryFormats;
            // When the source is only a QueryFormats, the as-cast yields null and every
            // database-specific property of this instance keeps its current value.
            if (dbSource == null)
                return;
            BracketJoins = dbSource.BracketJoins;
            DefaultSchemaName = dbSource.DefaultSchemaName;
            GroupByCalcColumns = dbSource.GroupByCalcColumns;
            IdentQuote1 = dbSource.IdentQuote1;
            IdentQuote2 = dbSource.IdentQuote2;
            ParameterPrefix = dbSource.ParameterPrefix;
            PrefixUnicodeConsts = dbSource.PrefixUnicodeConsts;
            // The FormatType label is copied along with the individual values, so the copy reports
            // the source's preset even if the source's values were edited after that preset was
            // applied.
            FormatType = dbSource.FormatType;
            LimitClauseTemplate = dbSource.LimitClauseTemplate;
            RecordCountTemplate = dbSource.RecordCountTemplate;
            RecordCountAlias = dbSource.RecordCountAlias;
            SqlQuote1 = dbSource.SqlQuote1;
            SqlQuote2 = dbSource.SqlQuote2;
            SqlSyntax = dbSource.SqlSyntax;
            SupportPaging = dbSource.SupportPaging;
            UseAsInFrom = dbSource.UseAsInFrom;
            UseDbName = dbSource.UseDbName;
            UseEntityContainerName = dbSource.UseEntityContainerName;
            UseSchema = dbSource.UseSchema;
            UseTableAlias = dbSource.UseTableAlias;
        }

        /// <summary>
        /// Sets one of the predefined sets of formatting templates.
        /// </summary>
        /// <param name="formatType">The type of the preferable that database format.</param>
        public void SetDefaultFormats(FormatType formatType)
        {
            // FormatType records the requested value even when it matches none of the branches
            // below; in that case no other property changes.
            FormatType = formatType;
            // Each branch returns early, so a call only assigns the properties it lists; unlisted
            // ones (for example PrefixUnicodeConsts) keep values from earlier
            // calls.
            if (formatType == FormatType.Universal)
            {
                SqlSyntax = SqlSyntax.Ansi;
                LimitClauseTemplate = "";
                RecordCountTemplate = "";
                // Read as a .NET custom date format, '#' is not a specifier, so it is copied as a
                // literal delimiter on both sides of the date and time parts.
                DateFormat = "#yyyy-MM-dd#";
                DateTimeFormat = "#yyyy-MM-dd HH:mm#";
                TimeFormat = "#HH:mm#";
                TrueValue = "true";
                FalseValue = "false";
                QuoteTime = false;
                QuoteBool = false;
                SqlQuote1 = '[';
                SqlQuote2 = ']';
                IdentQuote1 = '[';
                IdentQuote2 = ']';
                UseDbName = false;
                UseSchema = false;
                UseAsInFrom = true;
                GroupByCalcColumns = true;
                OrderByStyle = OrderByStyles.PreferOrdinals;
                SupportPaging = false;
                return;
            }
            if (formatType == FormatType.MsSqlServer)
            {
                SqlSyntax = SqlSyntax.Ansi;
                // The placeholders use .NET composite formatting. Formatting with 10 and 20 gives
                // " OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY", so argument 0 is the row count and
                // argument 1 the number of rows skipped. The MySql and PostgreSql templates below
                // use the same argument order.
                LimitClauseTemplate = " OFFSET {1:d} ROWS FETCH NEXT {0:d} ROWS ONLY";
                // COUNT(*) OVER() is a window aggregate, so every returned row carries the total
                // number of matching rows; the Universal and MySql presets leave this template
                // empty.
                RecordCountTemplate = "COUNT(*) OVER()";
                DateFormat = "yyyy-MM-dd";
                DateTimeFormat = "yyyy-MM-dd HH:mm";
                TimeFormat = "HH:mm";
                TrueValue = "1";
                FalseValue = "0";
                OrderByStyle = OrderByStyles.PreferNames;
                QuoteTime = true;
                QuoteBool = false;
                SqlQuote1 = '\"';
                SqlQuote2 = '\"';
                IdentQuote1 = '[';
                IdentQuote2 = ']';
                UseDbName = false;
                UseSchema = true;
                UseAsInFrom = true;
                GroupByCalcColumns = true;
                SupportPaging = true;
                PrefixUnicodeConsts = true;
                // The '@' prefix is shared with the MySql and PostgreSql presets, while Oracle
                // uses ':'. The Universal branch does not assign ParameterPrefix, so it keeps the
                // '@' initializer or whatever an earlier call set.
                ParameterPrefix = "@";
                MaxIdentLen = 0;
                return;
            }
            if (formatType == FormatType.Oracle)
            {
                SqlSyntax = SqlSyntax.Backquote;
                LimitClauseTemplate = "";
                RecordCountTemplate = "COUNT(*) OVER()";
                // Read as a .NET custom date format, each backslash-escaped apostrophe becomes a
                // literal apostrophe and the double-quoted part is copied as is. The result is a
                // TO_DATE call whose first argument is the quoted date and whose second is the
                // quoted Oracle mask.
                DateFormat = "TO_DATE(\\'yyyy-MM-dd\\', \"\\'YYYY-MM-DD\\'\")";
                DateTimeFormat = "TO_DATE(\\'yyyy-MM-dd HH:mm:ss\\', \"\\'YYYY-MM-DD HH24:MI:SS\\'\")";
                TimeFormat = "TO_DATE(\\'HH:mm:ss\\', \"\\'HH24:MI:SS\\'\")";
                QuoteTime = false;
                QuoteBool = false;
                SqlQuote1 = '\"';
                SqlQuote2 = '\"';
                IdentQuote1 = '\"';
                IdentQuote2 = '\"';
                TrueValue = "1";
                FalseValue = "0";
                UseDbName = false;
                UseSchema = true;
                UseAsInFrom = false; //oracle never supports "AS" keyword in "from" and "join"  
                GroupByCalcColumns = true;
                MaxIdentLen = 28; //30 in Oracle 12C
                SupportPaging = false;
                ParameterPrefix = ":";
                return;
            }
            if (formatType == FormatType.MySql)
            {
                SqlSyntax = SqlSyntax.Ansi;
                // MySql gets a LIMIT template but SupportPaging false, while PostgreSql below gets
                // the same template with SupportPaging true.
                LimitClauseTemplate = " LIMIT {0:d} OFFSET {1:d}";
                RecordCountTemplate = "";
                DateFormat = "yyyy-MM-dd";
                DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
                TimeFormat = "HH:mm:ss";
                QuoteTime = true;
                QuoteBool = false;
                SqlQuote1 = '\"';
                SqlQuote2 = '\"';
                // Identifiers are wrapped in backticks here, for example `Orders`, while
                // SqlQuote1/SqlQuote2 stay double quotes.
                IdentQuote1 = '`';
                IdentQuote2 = '`';
                UseDbName = false;
                UseSchema = false;
                UseAsInFrom = true;
                OrderByStyle = OrderByStyles.PreferOrdinals;
                GroupByCalcColumns = true;
                SupportPaging = false;
                ParameterPrefix = "@";
                MaxIdentLen = 0;
                return;
            }
            if (formatType == FormatType.PostgreSql)
            {
                SqlSyntax = SqlSyntax.Ansi;
                LimitClauseTemplate = " LIMIT {0:d} OFFSET {1:d}";
                RecordCountTemplate = "COUNT(*) OVER()";
                DateFormat = "yyyy-MM-dd";
                DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
                TimeFormat = "HH:mm:ss";
                QuoteTime = true;
                QuoteBool = false;
                SqlQuote1 = '\"';
                SqlQuote2 = '\"';
                IdentQuote1 = '"';
                IdentQuote2 = '"';
                UseDbName = false;
                UseSchema = false;
                UseAsInFrom = true;
                OrderByStyle = OrderByStyles.PreferNames;
                GroupByCalcColumns = true;
                SupportPaging = true;
                ParameterPrefix = "@";
                MaxIdentLen = 0;
                return;
            }
        }

        /// <summary>
        /// Writes properties of the query formats to an XML content.
        /// </summary>
        /// <param name="writer">The destination xml writer.</param>
        protected override void SaveNodes(XmlWriter writer)
        {
            // Base elements are written before these. FormatType and RecordCountAlias are not
            // among the elements written, so loading from XML leaves them as they were.
            base.SaveNodes(writer);

            // IdentQuote1 and IdentQuote2 are written to XML, so they are restored when loaded
            // from XML.
            writer.WriteElementString("BracketJoins", bracketJoins.ToString());

            writer.WriteElementString("DefaultSchemaName", defaultSchemaName);

            writer.WriteElementString("GroupByCalcColumns", GroupByCalcColumns.ToString());
            writer.WriteElementString("IdentQuote1", IdentQuote1.ToString());
            writer.WriteElementString("IdentQuote2", IdentQuote2.ToString());

            writer.WriteElementString("LimitClauseTemplate", LimitClauseTemplate);
            // Values are written with ToString(), so bools appear as True or False and SqlSyntax
            // by its enum name; LoadNode reads them back with Boolean.Parse and a case-insensitive
            // Enum.Parse.
            writer.WriteElementString("ParameterPrefix", ParameterPrefix.ToString());
            writer.WriteElementString("PrefixUnicodeConsts", PrefixUnicodeConsts.ToString());

            writer.WriteElementString("RecordCountTemplate", RecordCountTemplate);

            // Each char is written as a one-character string, which is exactly what char.Parse in
            // LoadNode needs on the way back.
            writer.WriteElementString("SqlQuote1", sqlQuote1.ToString());
            writer.WriteElementString("SqlQuote2", sqlQuote2.ToString());
            writer.WriteElementString("SqlSyntax", sqlSyntax.ToString());
            writer.WriteElementString("SupportPaging", SupportPaging.ToString());
            writer.WriteElementString("UseAsInFrom", UseAsInFrom.ToString());
            writer.WriteElementString("UseDbName", useDbName.ToString());
            writer.WriteElementString("UseEntityContainerName", UseEntityContainerName.ToString());
            writer.WriteElementString("UseSchema", useSchema.ToString());
        }

        /// <summary>
        /// Writes properties of the query formats to a JSON object.
        /// </summary>
        /// <param name="dict">The destination JSON object.</param>
        public override void SaveToJsonDict(JsonDict dict)
        {
            // Mirrors SaveNodes, but with string values placed in the dictionary instead of XML
            // elements.
            base.SaveToJsonDict(dict);

            dict["BracketJoins"] = bracketJoins.ToString();

            dict["DefaultSchemaName"] = defaultSchemaName;


            dict["GroupByCalcColumns"] = GroupByCalcColumns.ToString();
            dict["ParameterPrefix"] = ParameterPrefix.ToString();
            dict["PrefixUnicodeConsts"] = PrefixUnicodeConsts.ToString();

            dict["SqlQuote1"] = sqlQuote1.ToString();
            dict["SqlQuote2"] = sqlQuote2.ToString();
            dict["IdentQuote1"] = IdentQuote1.ToString();
            dict["IdentQuote2"] = IdentQuote2.ToString();
            dict["SqlSyntax"] = sqlSyntax.ToString();
            dict["SupportPaging"] = SupportPaging.ToString();

            // The templates are stored as they are, including the empty strings some presets
            // assign.
            dict["LimitClauseTemplate"] = LimitClauseTemplate;
            dict["RecordCountTemplate"] = RecordCountTemplate;

            dict["UseAsInFrom"] = UseAsInFrom.ToString();
            dict["UseDbName"] = useDbName.ToString();
            dict["UseEntityContainerName"] = UseEntityContainerName.ToString();
            dict["UseSchema"] = useSchema.ToString();
        }

        /// <summary>
        /// Loads properties of the query formats from a JSON object.
        /// </summary>
        /// <param name="dict">The source JSON object.</param>
        public override void LoadFromJsonDict(JsonDict dict)
        {
            // The base class reads its keys first; the loop below then looks only for the
            // database-specific names.
            base.LoadFromJsonDict(dict);
            // Each pair is checked against the names below, and a key matching none of them is
            // ignored, so properties missing from the dictionary keep their current values.
            foreach (var p in dict)
            {
                // Quote characters are taken as the first character of the stored string, so "[x"
                // yields '[' and an empty string throws IndexOutOfRangeException. Bool values need
                // "True" or "False" in any letter case for bool.Parse.
                if (Utils.TextEq("bracketJoins", p.Key))
                    bracketJoins = bool.Parse(p.Value.ToString());
                else if (Utils.TextEq("defaultSchemaName", p.Key))
                    defaultSchemaName = p.Value.ToString();
                else if (Utils.TextEq("GroupByCalcColumns", p.Key))
                    GroupByCalcColumns = bool.Parse(p.Value.ToString());
                else if (Utils.TextEq("ParameterPrefix", p.Key))
                    ParameterPrefix = p.Value.ToString();
                else if (Utils.TextEq("PrefixUnicodeConsts", p.Key))
                    PrefixUnicodeConsts = bool.Parse(p.Value.ToString());
                else if (Utils.TextEq("identQuote1", p.Key))
                    IdentQuote1 = p.Value.ToString()[0];
                else if (Utils.TextEq("identQuote2", p.Key))
                    IdentQuote2 = p.Value.ToString()[0];
                else if (Utils.TextEq("sqlQuote1", p.Key))
                    sqlQuote1 = p.Value.ToString()[0];
                else if (Utils.TextEq("sqlQuote2", p.Key))
                    sqlQuote2 = p.Value.ToString()[0];
                else if (Utils.TextEq("sqlSyntax", p.Key))
                    sqlSyntax = (SqlSyntax)Enum.Parse(typeof(SqlSyntax), p.Value.ToString(), true);
                else if (Utils.TextEq("SupportPaging", p.Key))
                    SupportPaging = bool.Parse(p.Value.ToString());
                else if (Utils.TextEq("LimitClauseTemplate", p.Key))
                    LimitClauseTemplate = p.Value.ToString();
                else if (Utils.TextEq("RecordCountTemplate", p.Key))
                    RecordCountTemplate = p.Value.ToString();
                else if (Utils.TextEq("UseAsInFrom", p.Key))
                    UseAsInFrom = bool.Parse(p.Value.ToString());
                else if (Utils.TextEq("useDbName", p.Key))
                    useDbName = bool.Parse(p.Value.ToString());
                else if (Utils.TextEq("UseEntityContainerName", p.Key))
                    UseEntityContainerName = bool.Parse(p.Value.ToString());
                else if (Utils.TextEq("UseSchema", p.Key))
                    useSchema = bool.Parse(p.Value.ToString());
            }
        }

        /// <summary>
        /// Serves as a hash function for a QueryFormats object.
        /// </summary>
        /// <returns>A hash code for the current QueryFormats.</returns>
        public override int GetHashCode()
        {
            // XOR of bool hashes cancels in pairs; a null DefaultSchemaName or template throws here.
            return
                base.GetHashCode() ^
                bracketJoins.GetHashCode() ^
                defaultSchemaName.GetHashCode() ^
                ParameterPrefix.GetHashCode() ^
                PrefixUnicodeConsts.GetHashCode() ^
                GroupByCalcColumns.GetHashCode() ^
                sqlQuote1.GetHashCode() ^
                sqlQuote2.GetHashCode() ^
                sqlSyntax.GetHashCode() ^
                LimitClauseTemplate.GetHashCode() ^
                UseAsInFrom.GetHashCode() ^
                useDbName.GetHashCode() ^
                UseEntityContainerName.GetHashCode() ^
                useSchema.GetHashCode() ^
                UseTableAlias.GetHashCode();

        }

        /// <summary>
        /// Determines whether the specified Object is equal to the current QueryFormats.
        /// </summary>
        /// <param name="obj">The object to compare with the current QueryFormats.</param>
        /// <returns>true if the specified Object is equal to the current QueryFormats; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            // The as-cast returns null for any other type, including a plain QueryFormats, so such
            // an object is never equal to this one.
            var objFormats = obj as DbQueryFormats;
            // The static string.Equals used below treats two null strings as equal and a null and
            // a non-null string as different.
            if (objFormats == null)
                return false;
            // The base settings and then the Db-specific ones are compared one by one.
            return base.Equals(obj)
                && bracketJoins == objFormats.bracketJoins
                && string.Equals(defaultSchemaName, objFormats.defaultSchemaName)
                && string.Equals(ParameterPrefix, objFormats.ParameterPrefix)
                && PrefixUnicodeConsts == objFormats.PrefixUnicodeConsts
                && GroupByCalcColumns == objFormats.GroupByCalcColumns
                && sqlQuote1 == objFormats.sqlQuote1
                && sqlQuote2 == objFormats.sqlQuote2
                && identQuote1 == objFormats.identQuote1
                && identQuote2 == objFormats.identQuote2
                && sqlSyntax == objFormats.sqlSyntax
                && string.Equals(LimitClauseTemplate, objFormats.LimitClauseTemplate)
                && string.Equals(RecordCountTemplate, objFormats.RecordCountTemplate)
                && UseAsInFrom == objFormats.UseAsInFrom
                && useDbName == objFormats.useDbName
                && UseEntityContainerName == objFormats.UseEntityContainerName
                && useSchema == objFormats.useSchema
                && UseTableAlias == objFormats.UseTableAlias;
        }

        /// <summary>
        /// Loads a value of the certain format property from an XML tag.
        /// </summary>
        /// <param name="nodeName">The property name.</param>
        /// <param name="nodeValue">The property value in an XML form.</param>
        protected override void LoadNode(string nodeName, string nodeValue)
        {
            // The base class gets every node first; this method then checks the same name against
            // the database-specific properties.
            base.LoadNode(nodeName, nodeValue);

            // Boolean.Parse and char.Parse throw FormatException on malformed text, for example
            // "yes" for a bool or "ab" for a char.
            if (Utils.TextEq(nodeName, "BracketJoins"))
                BracketJoins = Boolean.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "DefaultSchemaName"))
                DefaultSchemaName = nodeValue;
            else if (Utils.TextEq(nodeName, "GroupByCalcColumns"))
                GroupByCalcColumns = Boolean.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "IdentQuote1"))
                IdentQuote1 = char.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "IdentQuote2"))
                IdentQuote2 = char.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "ParameterPrefix"))
                ParameterPrefix = nodeValue;
            else if (Utils.TextEq(nodeName, "PrefixUnicodeConsts"))
                PrefixUnicodeConsts = Boolean.Parse(nodeValue);
            // This chain is evaluated for every node name, independently of the chain above;
            // because all names differ, at most one assignment runs per node.
            if (Utils.TextEq(nodeName, "SqlQuote1"))
                SqlQuote1 = char.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "SqlQuote2"))
                SqlQuote2 = char.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "SqlSyntax"))
                SqlSyntax = (SqlSyntax)Enum.Parse(typeof(SqlSyntax), nodeValue, true);
            else if (Utils.TextEq(nodeName, "SupportPaging"))
                SupportPaging = Boolean.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "LimitClauseTemplate"))
                LimitClauseTemplate = nodeValue;
            else if (Utils.TextEq(nodeName, "RecordCountTemplate"))
                RecordCountTemplate = nodeValue;
            else if (Utils.TextEq(nodeName, "UseAsInFrom"))
                UseAsInFrom = Boolean.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "UseEntityContainerName"))
                UseEntityContainerName = Boolean.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "UseDbName"))
                UseDbName = bool.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "UseSchema"))
                useSchema = Boolean.Parse(nodeValue);
        }

        /// <summary>
        /// Gets or sets the alias of the column where total count for the number of records matched criteria is kept.
        /// </summary>
        public string RecordCountAlias { get; set; } = "T0TA1R3C";

        /// <summary>
        /// Stays null until SetDefaultFormats runs; the constructor calls it, so a constructed
        /// instance holds the MS SQL Server template.
        /// </summary>
        private string limitClauseTemplate;
        /// <summary>
        /// Gets or sets the template for the limit clause, which is intended to retrieve a part of the rows.
        /// </summary>
        /// <remarks>Standard SQL is: ' LIMIT {0:d} OFFSET {1:d}'</remarks>
        public string LimitClauseTemplate
        {
            get => limitClauseTemplate;
            set => limitClauseTemplate = value;
        }

        /// <summary>
        /// Gets or sets the template for the calculation column, which holds the total amount of all records that match of query criteria.
        /// </summary>
        /// <remarks>Standard SQL is: 'COUNT(*) OVER()'</remarks>
        public string RecordCountTemplate { get; set; }

        protected internal int SubQueryLevel = 0;

        /// <summary>
        /// Gets or sets the first quote symbol for the SQL identifier.
        /// </summary>
        [DefaultValue('"')]
        public char SqlQuote1
        {
            get => sqlQuote1;
            set => sqlQuote1 = value;
        }

        /// <summary>
        /// Gets or sets the second quote symbol for the SQL identifier.
        /// </summary>
        [DefaultValue('"')]
        public char SqlQuote2
        {
            get => sqlQuote2;
            set => sqlQuote2 = value;
        }


        /// <summary>
        /// DefaultValue only records metadata; the actual starting value comes from the identQuote1
        /// field initializer and is then replaced by the preset the constructor applies.
        /// </summary>
        [DefaultValue('[')]
        public char IdentQuote1
        {
            get => identQuote1;
            set => identQuote1 = value;
        }

        [DefaultValue(']')]
        public char IdentQuote2
        {
            get => identQuote2;
            set => identQuote2 = value;
        }

        /// <summary>
        /// Builds the result by char and string concatenation. With '[' and ']', "Order Details"
        /// becomes "[Order Details]"; a null ident concatenates as empty and gives "[]".
        /// </summary>
        public string QuoteIdentifier(string ident)
        {
            return IdentQuote1 + ident + IdentQuote2;
        }

        [DefaultValue(SqlSyntax.Ansi)]
        public SqlSyntax SqlSyntax
        {
            get => sqlSyntax;
            set => sqlSyntax = value;
        }

        [DefaultValue(true)]
        public bool UseSchema
        {
            get => useSchema;
            set => useSchema = value;
        }

        [DefaultValue(false)]
        public bool UseDbName
        {
            get => useDbName;
            set => useDbName = value;
        }

        /// <summary>
        /// Starts as "" from its field initializer; no preset assigns it, so only the setter,
        /// copying or loading changes it.
        /// </summary>
        [DefaultValue("")]
        public string DefaultSchemaName
        {
            get => defaultSchemaName;
            set => defaultSchemaName = value;
        }

        /// <summary>
        /// The setter is private, so inside this class only SetDefaultFormats and CopyFromCore
        /// change it; it describes the last preset applied, not any later edits.
        /// </summary>
        public FormatType FormatType { get; private set; }

        [DefaultValue(true)]
        public bool BracketJoins
        {
            get => bracketJoins;
            set => bracketJoins = value;
        }

        /// <summary>
        /// Only the Oracle preset sets this to false; the other four set it to true.
        /// </summary>
        [DefaultValue(true)]
        public bool UseAsInFrom
        {
            get => _useAsInFrom;
            set => _useAsInFrom = value;
        }

        /// <summary>
        /// SetDefaultFormats, LoadNode and the JSON loader do not assign it; only the setter and
        /// CopyFromCore change it, yet Equals and GetHashCode both include it.
        /// </summary>
        [DefaultValue(true)]
        public bool UseTableAlias
        {
            get => _useTableAlias;
            set => _useTableAlias = value;
        }

        [DefaultValue(false)]
        public bool UseEntityContainerName
        {
            get => _useEntityContainerName;
            set => _useEntityContainerName = value;
        }

        [DefaultValue(true)]
        public bool GroupByCalcColumns
        {
            get => _useGroupByCalcColumns;
            set => _useGroupByCalcColumns = value;
        }

        /// <summary>
        /// Only the MS SQL Server preset assigns it, to true; the others leave whatever value it
        /// already had.
        /// </summary>
        [DefaultValue(false)]
        public bool PrefixUnicodeConsts { get; set; }

        [DefaultValue("@")]
        public string ParameterPrefix { get; set; } = "@";

        /// <summary>
        /// These initializers run before the constructor body, which then replaces most of them
        /// through the MS SQL Server preset; bracketJoins, defaultSchemaName, _useTableAlias and
        /// _useEntityContainerName keep their initial values.
        /// </summary>
        private bool useDbName;
        private char sqlQuote1 = '"';
        private char sqlQuote2 = '"';
        private char identQuote1 = '[';
        private char identQuote2 = ']';
        private SqlSyntax sqlSyntax = SqlSyntax.Ansi;
        private bool useSchema = true;
        private string defaultSchemaName = "";
        private bool bracketJoins = true;
        private bool _useAsInFrom = true;
        private bool _useTableAlias = true;
        private bool _useEntityContainerName = false;
        private bool _useGroupByCalcColumns = true;
    }
}
