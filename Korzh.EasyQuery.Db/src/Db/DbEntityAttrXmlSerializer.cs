/*
 * Reads and writes the DB-specific XML attributes of a DbEntityAttr, layered on the generic
 * entity-attribute serializer it derives from. On load, each name/value pair passes through
 * LoadAttribute, which resolves table aliases against the attribute's DbModel, so the model's
 * tables must already be loaded. LoadNodes then gives an attribute that arrived without an ID a
 * fresh one and default operators. On save, the base attributes come first and the DB flags
 * follow, some written only when true and others only when false.
 */
using System;
using System.Xml;

namespace Korzh.EasyQuery.Db
{
    using EasyData;

    public class DbEntityAttrXmlSerializer : EntityAttrXmlSerializer<DbEntityAttr>
    {
        public DbEntityAttrXmlSerializer(XmlSerializerFactory factory) : base(factory)
        {

        }

        /// <summary>
        /// Every pair is also passed to base.LoadAttribute, whether or not a branch here matched
        /// it. "tables" holds a comma-separated alias list: "Orders,Customers" looks up each alias
        /// in turn and adds each table found once, and unknown aliases are skipped without error.
        /// Boolean.Parse accepts "True" or "False" in any case and throws FormatException on
        /// anything else.
        /// </summary>
        protected override void LoadAttribute(DbEntityAttr attr, string propName, string propValue)
        {
            if(attr != null)
            {
                var dbAttr = attr as DbEntityAttr;
                var model = (DbModel) dbAttr.Model;
                if (Utils.TextEq(propName, "tables"))
                {
                    var aliases = propValue.Split(',');
                    Table table = null;
                    foreach (var alias in aliases)
                    {
                        table = model.Tables.FindByAlias(alias); 
                        if (table != null)
                        {
                            dbAttr.Tables.AddIfNotExists(table);
                        }
                    }
                }
                else if (Utils.TextEq(propName, "table"))
                {
                    var table = model.Tables.FindByAlias(propValue);
                    if (table != null)
                    {
                        dbAttr.Tables.AddIfNotExists(table);
                    }
                }
                else if (Utils.TextEq(propName, "ucfiob"))
                {
                    dbAttr.UseCustomFuncInOrderBy = Boolean.Parse(propValue);
                }
                else if (Utils.TextEq(propName, "UAL"))
                {
                    dbAttr.UseAlias = propValue.SafeParseBool(true);
                }
                else if (Utils.TextEq(propName, "aggr"))
                {
                    dbAttr.IsAggregate = Boolean.Parse(propValue);
                }
                else if (Utils.TextEq(propName, "quote"))
                {
                    dbAttr.IsQuoted = Boolean.Parse(propValue);
                }
                else if (Utils.TextEq(propName, "name"))
                {
                    // The "name" attribute sets Caption, not a table or column name.
                    dbAttr.Caption = propValue;
                }
            }

            base.LoadAttribute(attr, propName, propValue);
        }

        protected override void LoadNodes(DbEntityAttr attr, XmlReader reader)
        {
            if(attr != null)
            {
                var dbAttr = attr as DbEntityAttr;
                base.LoadNodes(attr, reader);
                // Checked after base.LoadNodes so that an ID read from the XML is kept; only an
                // attribute still lacking one gets the next generated number and the model's
                // default operators.
                if(string.IsNullOrEmpty(dbAttr.ID))
                {
                    dbAttr.ID = DbEntityAttr.GetNextId().ToString();
                    dbAttr.FillOperatorsWithDefaults(dbAttr.Model);
                }
            }
            else
            {
                base.LoadNodes(attr, reader);
            }

        }

        protected override void SaveAttributes(DbEntityAttr attr, System.Xml.XmlWriter writer)
        {
            // UAL and ucfiob are written only when false, quote and aggr only when true, and
            // tables always, as a comma list that the "tables" branch of LoadAttribute can split
            // again; an absent attribute leaves the property unchanged on load.
            base.SaveAttributes(attr, writer);

            if (attr != null)
            {
                var dbAttr = attr as DbEntityAttr;
                if(dbAttr.IsQuoted) 
                {
                    writer.WriteAttributeString("quote", dbAttr.IsQuoted.ToString());
                }
                if(!dbAttr.UseAlias) 
                {
                    writer.WriteAttributeString("UAL", dbAttr.UseAlias.ToString());
                }
                if(dbAttr.IsAggregate)
                {
                    writer.WriteAttributeString("aggr", dbAttr.IsAggregate.ToString());
                }
                writer.WriteAttributeString("tables", dbAttr.Tables.GetCommaText());

                if(!dbAttr.UseCustomFuncInOrderBy)
                {
                    writer.WriteAttributeString("ucfiob", dbAttr.UseCustomFuncInOrderBy.ToString());
                }
            }
        }

    }
}
