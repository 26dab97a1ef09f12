/*
 * Assigns integer tags to expression kinds and maps them to and from the class names of an older
 * format. BasicExpressionsCreator turns a name into a tag and then into an expression.
 */
namespace Korzh.EasyQuery
{
    public static class ExprTag
    {
        public const int Unknown = 0;
        public const int Constant = 1;
        public const int EntityAttribute = 2;
        public const int ParentEntityAttribute = 3;
        public const int AggregateFunction = 4;
        public const int Query = 11;

        public static string TagToOldClassName(int tag) {
            switch (tag) {
                case Constant:
                    return "CONST";
                case EntityAttribute:
                    return "ENTATTR";
                case AggregateFunction:
                    return "AGGRFUNC";
                case ParentEntityAttribute:
                    return "PARENTENTATTR";
                case Query:
                    return "QUERY";
                // Any other tag, including Unknown, maps to "EXPR".
                default:
                    return "EXPR";
            }
        }

        public static int OldClassNameToTag(string className) {
            if (className != null) {
                switch (className) {
                    case "CONST":
                        return ExprTag.Constant;
                    case "ENTATTR":
                    // Two names map to one tag, so mapping back gives "ENTATTR" or
                    // "PARENTENTATTR".
                    case "ENTITY":
                        return ExprTag.EntityAttribute;
                    case "AGGRFUNC":
                        return ExprTag.AggregateFunction;
                    case "PARENTENTATTR":
                    case "PARENTENTITYATTR":
                        return ExprTag.ParentEntityAttribute;
                    case "QUERY":
                        return Query;
                }
            }

            // Null, unmatched or differently cased names, including "EXPR", give Unknown.
            // BasicExpressionsCreator.Create returns null for that tag.
            return ExprTag.Unknown;
        }
    }

    public class ExprList : System.Collections.ObjectModel.Collection<EqExpression> 
    {
    }
}
