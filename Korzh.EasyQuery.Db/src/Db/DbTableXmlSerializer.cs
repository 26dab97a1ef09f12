/*
 * Adds the DbTable attributes name, hints and quote to the shared table serializer: on load these
 * three are handled here and every other attribute falls through to the base class, and on save
 * they follow the base attributes.
 */
using System;
using System.Xml;

namespace Korzh.EasyQuery.Db
{
    using EasyData;

    public class DbTableXmlSerializer : TableXmlSerializer<DbTable>
    {
        public DbTableXmlSerializer(XmlSerializerFactory factory) : base(factory)
        {

        }

        protected override void LoadOneAttribute(DbTable table, string propName, string propValue)
        {
            if (Utils.TextEq(propName, "name"))
            {
                table.Name = propValue;
            }
            else if (Utils.TextEq(propName, "hints"))
            {
                table.Hints = propValue;
            }
            else if (Utils.TextEq(propName, "quote"))
            {
                table.IsQuoted = Boolean.Parse(propValue);
            }
            else
            {
                base.LoadOneAttribute(table, propName, propValue);
            }
        }

        protected override void SaveAttributes(DbTable table, XmlWriter writer)
        {
            base.SaveAttributes(table, writer);

            // name is always written, hints only when non-empty, and quote only when true, so on
            // load an absent one leaves the property unchanged.
            writer.WriteAttributeString("name", table.Name);
            
            if (!String.IsNullOrEmpty(table.Hints))
            {
                writer.WriteAttributeString("hints", table.Hints);
            }
                        
            if (table.IsQuoted) 
            {
                writer.WriteAttributeString("quote", table.IsQuoted.ToString());
            }
        }
    }
}
