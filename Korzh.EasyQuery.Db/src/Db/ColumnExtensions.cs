/*
 * Extension methods that give a query column its SQL alias. GetAlias rebuilds the alias lazily
 * when the column's _needAliasRegeneration flag is set and stores it in column.Alias. It then
 * adapts that stored alias to the target SqlFormats by replacing non-alpha symbols and adding
 * quotes. RegenerateAlias derives the alias from the caption and numbers it until
 * Parent.FindByAlias returns null. UseAlias decides separately whether an alias is emitted at all.
 */
using System;
using System.Text;

namespace Korzh.EasyQuery.Db 
{
    public static class ColumnExtensions
    {
        #region Alias related
        /// <summary>
        /// Determines if the alias for particular column should be used
        /// </summary>
        /// <param name="column"></param>
        /// <param name="formats"></param>
        /// <returns>True if alias should be used otherwise false</returns>
        public static bool UseAlias(this Column column, SqlFormats formats)
        {
            // A DbEntityAttr can switch aliasing off; any other expression starts from true and
            // leaves the choice to the format setting.
            bool result = true;
            if (column.Expr.Attribute is DbEntityAttr dbAttr)
            {
                result = dbAttr.UseAlias;
            }

            if (result)
            {
                switch (formats.UseColumnAliases)
                {
                    case ColumnAliasesUsage.Never:
                        return false;
                    case ColumnAliasesUsage.IfNecessary:
                        // With IfNecessary, any expression other than a plain attribute gets an
                        // alias; an attribute gets one only if the caption is non-empty and
                        // differs from the attribute's own SQL text.
                        return !(column.Expr is EntityAttrExpr) || (column.Caption != column.Expr.GetSqlExpr(formats) && column.Caption != "");
                    default:
                        return true;
                }
            }

            return false;
        }

        public static string GetAlias(this Column column, SqlFormats formats)
        {
            // The alias is rebuilt only when flagged, so repeated calls reuse column.Alias.
            if (column._needAliasRegeneration)
            {
                RegenerateAlias(column, formats);
            }

            string result = column.Alias;
            if (formats.AlphaAlias)
            {
                result = ChangeNotAlphaSymbolsTo(result, '_');
            }

            if (SqlUtils.NeedQuoting(result) || formats.QuoteColumnAlias)
            {
                // The quotes come from SqlQuote1 and SqlQuote2, applied when the alias needs
                // quoting or the format always quotes aliases.
                result = formats.SqlQuote1 + result + formats.SqlQuote2;
            }

            return result;
        }

        private static string ChangeNotAlphaSymbolsTo(string s, char c)
        {
            StringBuilder sb = new StringBuilder(s);
            for (int i = 0; i < sb.Length; ++i)
            {
                if (SqlUtils.IsNonAlphaSymbol(sb[i]))
                {
                    sb[i] = c;
                }
            }
            return sb.ToString();
        }


        private static string RemoveSuspiciousSymbols(string s, char[] suspiciousSymbols)
        {
            StringBuilder sb = new StringBuilder(s);
            for (int i = 0; i < sb.Length; ++i)
            {
                if (Array.IndexOf(suspiciousSymbols, sb[i]) >= 0)
                    sb[i] = '_';
            }
            return sb.ToString();
        }

        private static void RegenerateAlias(Column column, SqlFormats formats)
        {
            column._needAliasRegeneration = false;

            // Both kinds of quote characters are turned into '_', so the caption cannot close the
            // quotes that GetAlias later puts around the alias.
            char[] suspiciousSymbols = new char[]
            {
                formats.IdentQuote1,
                formats.IdentQuote2,
                formats.SqlQuote1,
                formats.SqlQuote2
            };

            string proposedAlias = !string.IsNullOrEmpty(column.Caption) ? column.Caption : "Col";

            proposedAlias = RemoveSuspiciousSymbols(proposedAlias, suspiciousSymbols);

            // The alias is cleared before the clash search, so a lookup that compares column
            // aliases does not match this column's previous alias.
            column.Alias = string.Empty;

            string newAlias = proposedAlias;

            if (formats.MaxIdentLen > 0)
            {
                if (newAlias.Length > formats.MaxIdentLen)
                {
                    // Example: MaxIdentLen 6 and caption "Total Amount" give "Total ". If that is
                    // taken, the loop yields "Total2", because 12 + 1 exceeds 6 and the caption is
                    // cut to 5 characters.
                    newAlias = newAlias.Substring(0, formats.MaxIdentLen);
                }
            }

            int i = 1;

            if (column.Parent != null)
            {
                // The numbering starts at 2: "Total", then "Total2", "Total3". The caption is cut
                // so that the number stays within MaxIdentLen.
                while (column.Parent.FindByAlias(newAlias) != null)
                {
                    ++i;
                    string suffix = i.ToString();
                    newAlias = (formats.MaxIdentLen > 0 && proposedAlias.Length + suffix.Length > formats.MaxIdentLen
                        ? proposedAlias.Substring(0, Math.Max(0, formats.MaxIdentLen - suffix.Length)) : proposedAlias) + suffix;
                }
            }

            column.Alias = newAlias;
        }
        #endregion
    }
}
