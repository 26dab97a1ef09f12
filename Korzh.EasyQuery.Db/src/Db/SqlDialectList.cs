/*
 * A collection of dialects that can be searched by name.
 */
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery.Db {
    public class SqlDialectList : Collection<SqlDialect>
    {
        /// <summary>
        /// Linear search with a case-sensitive string comparison. It returns the first match, or
        /// null if no dialect has that name.
        /// </summary>
        public SqlDialect FindByName(string name)
        {
            foreach (SqlDialect dialect in this) {
                if (dialect.Name == name) return dialect;
            }
            return null;
        }
    }
}
