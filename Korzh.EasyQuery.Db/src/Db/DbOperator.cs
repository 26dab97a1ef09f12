/*
 * Operator subclass for database models. Model casts the base model to DbModel, giving null for
 * other model types, and Tables starts as an empty table list.
 */
namespace Korzh.EasyQuery.Db
{
    public class DbOperator : Operator
    {
        protected internal DbOperator() : this(null) {}

        public TableList Tables { get; private set; } = new TableList();

        protected internal DbOperator(DbModel model) : base(model) {}

        protected internal DbOperator(DbModel model, string id, string aCaption, string aExpr, string aDisplayFormat) :
            base(model, id, aCaption, aExpr, aDisplayFormat) { }

        public DbModel Model { get { return base.Model as DbModel; } }
    }
}
