/*
 * Provides the XML reading and writing shared by every table kind. A table is a Table element
 * whose attributes hold the alias, schema, database, layout, priority, category and extra
 * condition, with an optional Params child. Subclasses such as the DbTable serializer override
 * LoadOneAttribute and SaveAttributes to add their own attributes, while LoadFromReader and
 * SaveToWriter keep the element structure fixed. The non-generic class at the end serves plain
 * Table objects and is registered by the model serializer.
 */
using System;
using System.Xml;

namespace Korzh.EasyQuery.Db
{
    using EasyData;

    public class TableXmlSerializer<T> : XmlSerializer<T>
        where T : Table
    {
        public TableXmlSerializer(XmlSerializerFactory factory) : base(factory)
        {

        }

        public override void LoadFromReader(T table, System.Xml.XmlReader reader)
        {
            table.CheckPriorityFormat();

            while (reader.MoveToNextAttribute())
            {
                LoadOneAttribute(table, reader.Name, reader.Value);
            }
            // The reader is returned to the element after the attribute walk so LoadNodes can
            // check IsEmptyElement and read the children.
            reader.MoveToElement();

            LoadNodes(table, reader);
        }

        protected virtual void LoadOneAttribute(T table, string propName, string propValue)
        {
            if (Utils.TextEq(propName, "schema"))
            {
                table.SchemaName = propValue;
            }
            else if (Utils.TextEq(propName, "db"))
            {
                table.DBName = propValue;
            }
            else if (Utils.TextEq(propName, "alias"))
            {
                table.Alias = propValue;
            }
            else if (Utils.TextEq(propName, "dsgnlayout"))
            {
                table.DesignLayout = propValue;
            }
            else if (Utils.TextEq(propName, "priority"))
            {
                var prty = int.Parse(propValue);
                // Priorities above 10 from formats older than 14 are reversed against 1000: a
                // stored 30 becomes 970, while 5 stays 5, and any value in format 14 or later is
                // kept as stored.
                if (prty > 10 && FormatVersion < 14) prty = 1000 - prty;

                table.Priority = prty;
            }
            else if (Utils.TextEq(propName, "category"))
            {
                // Only the category name is stored on load, matching SaveAttributes, which writes
                // Category.Name.
                table._categoryName = propValue;
            }
            else if (Utils.TextEq(propName, "extraCond"))
            {
                table.ExtraCondition = propValue;
            }
        }

        protected virtual void LoadNodes(T table, System.Xml.XmlReader reader)
        {
            if(reader.IsEmptyElement) return;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (Utils.TextEq(reader.Name, "Params"))
                    {
                        // Params is loaded in place by the serializer registered for its runtime
                        // type; other child elements are not loaded.
                        Factory.Resolve(table.Params.GetType()).LoadFromReader(table.Params, reader);
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            }
        }

        public override void SaveToWriter(T value, System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("Table");
            SaveAttributes(value, writer);
            SaveNodes(value, writer);
            writer.WriteEndElement();
        }

        protected virtual void SaveAttributes(T table, XmlWriter writer)
        {
            // class is always written because the model serializer reads it first to decide which
            // Table subclass to create before the remaining attributes are loaded.
            writer.WriteAttributeString("class", table.GetTableTag());
            writer.WriteAttributeString("alias", table.Alias);

            if (!String.IsNullOrEmpty(table.SchemaName))
            {
                writer.WriteAttributeString("schema", table.SchemaName);
            }
            if (!String.IsNullOrEmpty(table.DBName))
            {
                writer.WriteAttributeString("db", table.DBName);
            }
            if (!String.IsNullOrEmpty(table.DesignLayout))
            {
                writer.WriteAttributeString("dsgnLayout", table.DesignLayout);
            }
            // A priority of 0 is not written, so a table loaded without the attribute keeps the
            // priority it started with.
            if (table.Priority != 0)
            {
                writer.WriteAttributeString("priority", table.Priority.ToString());
            }
            if (table.Category != null)
            {
                writer.WriteAttributeString("category", table.Category.Name);
            }
            if (!String.IsNullOrEmpty(table.ExtraCondition))
            {
                writer.WriteAttributeString("extraCond", table.ExtraCondition);
            }
        }

        protected virtual void SaveNodes(T table, XmlWriter writer)
        {
            // The Params element is omitted when there are no parameters; LoadNodes only acts when
            // it finds one, so the absence is harmless on load.
            if (table.Params.Count > 0)
            {
                Factory.Resolve(table.Params.GetType()).SaveToWriter(table.Params, writer);
            }
        }

    }

    public class TableXmlSerializer: TableXmlSerializer<Table>
    {
        public TableXmlSerializer(XmlSerializerFactory factory) : base(factory)
        {

        }
    }
}
