/*
 * Extends the table XML serializer for VirtualTable with one more attribute, "expr", which holds
 * the table's Expr on both load and save.
 */
using System.Xml;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// This class represents XmlSerializer for VirtualTable
    /// </summary>
    public class VirtualTableXmlSerializer : TableXmlSerializer<VirtualTable> {
        
        public VirtualTableXmlSerializer(XmlSerializerFactory factory) : base(factory) { }

        protected override void LoadOneAttribute(VirtualTable table, string propName, string propValue)
        {
            // Handles "expr" here and passes every other attribute to the base loader.
            if (Utils.TextEq(propName, "expr"))
                table.Expr = propValue;
            else
                base.LoadOneAttribute(table, propName, propValue);
        }

        protected override void SaveAttributes(VirtualTable table, XmlWriter writer)
        {
            // "expr" is written after the base attributes.
            base.SaveAttributes(table, writer);
            writer.WriteAttributeString("expr", table.Expr);
        }
    }
}
