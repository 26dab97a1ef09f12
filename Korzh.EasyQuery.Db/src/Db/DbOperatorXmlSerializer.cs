/*
 * Reads and writes a DbOperator's "tables" XML attribute, adding it on top of the generic operator
 * serializer. On load, a non-empty "tables" value is split on commas. Each alias that resolves in
 * the operator's model is added to the operator's tables. Every other attribute, and an empty
 * value, goes to the base loader. On save, the base attributes are written first, then "tables" as
 * comma text when the list is not empty.
 */
using System;

namespace Korzh.EasyQuery.Db
{
    using EasyData;

    public class DbOperatorXmlSerializer : OperatorXmlSerializer<DbOperator>
    {
        public DbOperatorXmlSerializer(XmlSerializerFactory factory) : base(factory)
        {

        }

        protected override void LoadAttribute(DbOperator op, string propName, string propValue)
        {
            if(!string.IsNullOrEmpty(propValue))
            {
                if(Utils.TextEq(propName, "tables"))
                {
                    var aliases = propValue.Split(',');
                    foreach(var alias in aliases)
                    {
                        // Aliases are not trimmed, so "a, b" looks up " b". An alias that finds no
                        // table is skipped without error.
                        var table = op.Model.Tables.FindByAlias(alias);
                        if (table != null)
                        {
                            op.Tables.Add(table);
                        }
                    }
                    // Returning here keeps the base loader from also handling "tables".
                    return;
                }
            }
            base.LoadAttribute(op, propName, propValue);
        }

        protected override void SaveAttributes(DbOperator op, System.Xml.XmlWriter writer)
        {
            base.SaveAttributes(op, writer);
            var dbAttr = op as DbOperator;
            if(dbAttr.Tables.Count > 0)
            {
               writer.WriteAttributeString("tables", dbAttr.Tables.GetCommaText());
            }
        }
    }
}
