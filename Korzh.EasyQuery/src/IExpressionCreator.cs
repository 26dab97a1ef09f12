/*
 * Builds expressions for a data model, chosen either by an integer tag or by a class name.
 */
namespace Korzh.EasyQuery
{
    public interface IExpressionCreator
    {
        EqExpression Create(DataModel model, int tag);
        EqExpression CreateByClassName(DataModel model, string className);
    }
}
