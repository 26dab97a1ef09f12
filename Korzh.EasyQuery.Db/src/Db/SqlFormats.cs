using System.Collections.Generic;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// The SQL formats that the query builders use: the database formats plus the join, quoting
    /// and paging choices of the SQL builder.
    /// </summary>
    public class SqlFormats : DbQueryFormats
    {
        static SqlFormats _defaultSqlFormats = null;

        /// <summary>
        /// Default formats (MS SQL Server).
        /// </summary>
        public static new SqlFormats Default
        {
            get
            {
                if (_defaultSqlFormats == null)
                    _defaultSqlFormats = new SqlFormats();
                return _defaultSqlFormats;
            }
        }

        public SqlFormats() : base()
        {
        }

        public SqlFormats(FormatType formatType) : this()
        {
            SetDefaultFormats(formatType);
        }

        /// <summary>Quotes every name, not only those that need it.</summary>
        public bool AlwaysQuote { get; set; }

        /// <summary>Turns inner joins to outer ones where rows of the query's columns would get lost.</summary>
        public bool AutoOuterJoins { get; set; }

        public JoinsOrder JoinsOrder { get; set; } = JoinsOrder.Basic;

        /// <summary>Pages with ROW_NUMBER() instead of the limit clause.</summary>
        public bool LegacyPaging { get; set; }

        public bool NeedOrderByForPaging { get; set; } = true;

        public string RowNumberAlias { get; set; } = "__rowNum";

        /// <summary>Templates of the "{fn name(...)}" functions; $1, $2... stand for the arguments.</summary>
        public Dictionary<string, string> SqlFunctions { get; private set; } = new Dictionary<string, string>();

        /// <summary>The depth of the sub-query being built; above 0 tables get their own aliases.</summary>
        public int SubQueryLevel { get; set; }

        public bool SupportHashJoin { get; set; }

        public bool SupportRightJoin { get; set; } = true;

        protected override void CopyFromCore(QueryFormats source)
        {
            base.CopyFromCore(source);
            var sqlSource = source as SqlFormats;
            if (sqlSource == null)
                return;
            AlwaysQuote = sqlSource.AlwaysQuote;
            AutoOuterJoins = sqlSource.AutoOuterJoins;
            JoinsOrder = sqlSource.JoinsOrder;
            LegacyPaging = sqlSource.LegacyPaging;
            NeedOrderByForPaging = sqlSource.NeedOrderByForPaging;
            RowNumberAlias = sqlSource.RowNumberAlias;
            SqlFunctions = new Dictionary<string, string>(sqlSource.SqlFunctions);
            SubQueryLevel = sqlSource.SubQueryLevel;
            SupportHashJoin = sqlSource.SupportHashJoin;
            SupportRightJoin = sqlSource.SupportRightJoin;
        }
    }
}
