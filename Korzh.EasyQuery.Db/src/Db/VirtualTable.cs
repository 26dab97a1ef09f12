/*
 * Represents a table defined by a SQL expression (Expr) instead of a stored name. In FROM it is
 * written as the expression followed by its composed alias, and everywhere else only by that
 * alias. Expr travels as "expr" in JSON under the tag "virt", which Table.CreateByClass maps back
 * to this class.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Korzh.EasyQuery.Db
{
    public class VirtualTable: Table
    {
        public VirtualTable(): base() {
            
        }

        public String Expr { get; set; }

        public override string GetPrimalExpr(SqlFormats formats)
        {
            return Expr;
        }

        /// <summary>
        /// Without an explicit alias, Alias falls back to the base GetTableName, which returns an
        /// empty string for this class.
        /// </summary>
        public override string GetSqlName(SqlFormats formats)
        {
            return ComposeAlias(formats);
        }

        public override string GetSqlExpr(SqlFormats formats)
        {
            return ComposeAlias(formats);
        }

        /// <summary>
        /// Example: Expr "(SELECT Id FROM T)" with alias "t" gives "(SELECT Id FROM T) t". No AS is
        /// added, whatever UseAsInFrom says.
        /// </summary>
        public override string GetFromExpr(SqlFormats formats)
        {
            return GetPrimalExpr(formats) + " " + ComposeAlias(formats);
        }


        protected override async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName, CancellationToken ct)
        {
            if (propName == "expr")
                Expr = await reader.ReadAsStringAsync(ct).ConfigureAwait(false);
            else
                await base.ReadOnePropFromJsonAsync(reader, propName, ct).ConfigureAwait(false);
        }

        protected override async Task WritePropertiesToJsonAsync(JsonWriter writer, CancellationToken ct)
        {
            await  base.WritePropertiesToJsonAsync(writer, ct).ConfigureAwait(false);

            await writer.WritePropertyNameAsync("expr", ct).ConfigureAwait(false);
            await writer.WriteValueAsync(Expr, ct).ConfigureAwait(false);
        }

        public override string GetTableTag()
        {
            return "virt";
        }

    }
}
