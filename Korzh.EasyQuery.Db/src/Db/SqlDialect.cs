/*
 * A named set of SQL formats; ToString shows its Name.
 */
namespace Korzh.EasyQuery.Db
{
    public class SqlDialect: SqlFormats
    {
        public string Name { get; set; }
        public override string ToString()
        {
            return this.Name;
        }

    }
}
