/*
 * Oracle script preparer that wraps identifiers in double quotes unless they already are, so name
 * becomes "name" and "name" stays.
 */
using System;

namespace MelroVan.DAL
{
    public class OracleScriptPreparer : SqlScriptPreparer
    {
        public override string Provider => "Oracle";

        protected override string QuoteName(string fieldName)
        {
            if (fieldName.StartsWith("\"") && fieldName.EndsWith("\""))
            {
                return fieldName;
            }
            else
            {
                return "\"" + fieldName + "\"";
            }
        }
    }
}
