/*
 * Converts between the CustomSql tag and the legacy class name "CUSTOMSQL". Any other tag maps to
 * "EXPR", and any other name to ExprTag.Unknown.
 */
namespace Korzh.EasyQuery.Db {
    public static class DbExprTag {
        public const int CustomSql = 21;

        public static string TagToOldClassName(int tag) {
            if(tag == CustomSql) 
                return "CUSTOMSQL";
            else  
                return "EXPR";
        }
      
        public static int OldClassNameToTag(string className) {
            if(className == "CUSTOMSQL")  
                return CustomSql; 
            else
                return ExprTag.Unknown;
        }
    }
}
