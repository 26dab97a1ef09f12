using System;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A factory for creating EqExpression objects.
    /// </summary>
    internal class BasicExpressionsCreator : IExpressionCreator
    {
        /// <summary>
        /// Creates Expression based on a tag
        /// </summary>
        /// <param name="tag">Expression Tag</param>
        /// <returns>new EqExpression object</returns>
        public EqExpression Create(DataModel model, int tag)
        {
            // ParentEntityAttribute, Unknown and any other tag without a case return null, so
            // callers must handle a null result.
            switch (tag)
            {
                case ExprTag.Constant:
                    // A new constant is a String scalar with an empty value. Loading sets the real
                    // type and value.
                    return new ConstExpr(model, DataType.String);
                case ExprTag.EntityAttribute:
                    return new EntityAttrExpr(model);
                case ExprTag.AggregateFunction:
                    return new AggrFuncExpr(model);
                case ExprTag.Query:
                    return new QueryExpr(model);
            }

            return null;
        }

        /// <summary>
        /// Creates Expression based on an old class name (we keep it for compatibility with EasyQuery 2.0 and 4.0)
        /// </summary>
        /// <param name="model">Datamodel</param>
        /// <param name="className">A class name. Usually an old EQBuilder expression class name</param>
        /// <returns>new EqExpression object</returns>
        public EqExpression CreateByClassName(DataModel model, string className)
        {
            // A name that is null or unrecognized maps to Unknown (0), so Create returns null.
            var tag = ExprTag.OldClassNameToTag(className);
            return this.Create(model, tag);
        }

    }
}
