/*
 * ODBC script preparer that only names its provider, keeping SqlScriptPreparer's formatting.
 */
namespace MelroVan.DAL
{
    public class OdbcScriptPreparer : SqlScriptPreparer
    {
        public override string Provider => "ODBC";
    }
}
