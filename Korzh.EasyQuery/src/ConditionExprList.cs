/*
 * A list of expressions that keeps its owning Condition informed: each non-null expression placed
 * in the list is attached to that condition, and each one taken out is detached.
 */
namespace Korzh.EasyQuery
{
    public class ConditionExprList : ExprList
    {
        private Condition _condition;

        public ConditionExprList(Condition condition) : base()
        {
            _condition = condition;
        }

        protected override void SetItem(int index, EqExpression item)
        {
            EqExpression expr = this[index];
            // Assigning the same instance again does nothing, so no detach/attach pair or Changed
            // notification fires.
            if (!ReferenceEquals(expr, item))
            {
                if (expr != null)
                {
                    _condition.DetachExpr(expr);
                }
                base.SetItem(index, item);
                if (item != null)
                {
                    _condition.AttachExpr(item);
                }
                // Only replacement notifies the condition of a change; insertion and removal here
                // only attach or detach.
                _condition.Changed();
            }
        }

        protected override void RemoveItem(int index)
        {
            _condition.DetachExpr(this[index]);
            base.RemoveItem(index);
        }

        protected override void InsertItem(int index, EqExpression item)
        {
            base.InsertItem(index, item);
            if (item != null)
                _condition.AttachExpr(item);
        }
    }
}
