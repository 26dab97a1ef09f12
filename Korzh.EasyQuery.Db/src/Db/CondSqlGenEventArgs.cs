using System;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// Arguments of the event <see cref="EntitySqlQueryBuilder.SqlGenEvent"/> which is generated when all the SQL-code for a SQL condition is ready.
    /// <para>It may be useful if your model uses aliases in SQL-expressions (e.g. <see cref="DbModelHelper.getTableSql(ModelReadContext, string)"/> function)
    /// and you need to pass such SQL (usually a part of SQL FROM clause) to your client. Client can use it's own table names for which that aliases will be mapped.
    /// </para>
    /// </summary>
    public class CondSqlGenEventArgs : EventArgs
    {
        private Condition condition;
        private string sql;
        /// <summary>
        /// Condition object that holds information about the SQL expression.
        /// </summary>
        public Condition Condition => condition;

        /// <summary>
        /// Resulting SQL code. It may be changed by event handler to affect the final SQL
        /// </summary>
        public string SQL { 
            get => sql; 
            set => sql = value; 
        }
        public CondSqlGenEventArgs(Condition cond, string sql)
        { 
            condition = cond; 
            this.sql = sql; 
        }
    }

    /// <summary>
    /// Represents the method that will handle the <see cref="EntitySqlQueryBuilder.SqlGenEvent"/> event.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void CondSqlGenEventHandler(Object sender, CondSqlGenEventArgs e);
}
