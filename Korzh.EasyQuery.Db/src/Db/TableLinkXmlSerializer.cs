/*
 * Reads and writes a TableLink as a Link element. Its attributes name the two joined tables by
 * alias, an optional junction table, the link type and flags, and its child Condition elements
 * hold the join conditions. Loading visits every attribute through LoadOneAttribute, returns to
 * the element, and then reads the children in LoadNodes. Table aliases are resolved against the
 * link's DbModel, so the model's tables must be loaded before the link, and an alias that is not
 * found stops the load with DataModel.Error. Saving writes the attributes and then one empty
 * Condition element per condition.
 */
using System;
using System.Xml;

namespace Korzh.EasyQuery.Db
{
    using EasyData;

    public class TableLinkXmlSerializer : XmlSerializer<TableLink>
    {
        public TableLinkXmlSerializer(XmlSerializerFactory factory) : base(factory)
        {

        }

        public override void LoadFromReader(TableLink value, XmlReader reader)
        {
            // MoveToNextAttribute walks the attributes of the Link element; MoveToElement then
            // puts the reader back on the element so LoadNodes can test IsEmptyElement and read
            // the children.
            while (reader.MoveToNextAttribute())
            {
                LoadOneAttribute(value, reader.Name, reader.Value);
            }
            reader.MoveToElement();

            LoadNodes(value, reader);
        }

        protected virtual void LoadNodes(TableLink link, XmlReader reader)
        {
            // Saved Condition elements carry only attributes and are therefore written
            // self-closed, giving no EndElement node. The first EndElement met is the Link's own
            // closing tag, where reading stops.
            if (reader.IsEmptyElement) return;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (Utils.TextEq(reader.Name, "Condition"))
                    {
                        var cond = new TableLink.Condition(link);
                        // Unknown attributes of a Condition are ignored, and an absent attribute
                        // leaves that part of the condition as the constructor set it.
                        while (reader.MoveToNextAttribute())
                        {
                            if (Utils.TextEq(reader.Name, "type"))
                            {
                                cond.CondType = TableLink.Condition.StrToLinkCondType(reader.Value);
                            }
                            else if (Utils.TextEq(reader.Name, "expr1"))
                            {
                                cond.Expr1 = reader.Value;
                            }
                            else if (Utils.TextEq(reader.Name, "expr2"))
                            {
                                cond.Expr2 = reader.Value;
                            }
                            else if (Utils.TextEq(reader.Name, "op"))
                            {
                                cond.Operator = reader.Value;
                            }
                        }
                        link.Conditions.Add(cond);
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            }
        }

        protected virtual void LoadOneAttribute(TableLink link, string propName, string propValue)
        {
            // model is null when the link's Model is not a DbModel; every table lookup then yields
            // null and throws the same error as an unknown alias.
            var model = link.Model as DbModel;

            if (Utils.TextEq(propName, "enabled"))
            {
                // Boolean.Parse accepts only True or False in any case; any other text throws
                // FormatException.
                link.IsEnabled = Boolean.Parse(propValue);
            }
            if (Utils.TextEq(propName, "table1"))
            {
                link.Table1 = model?.Tables.FindByAlias(propValue);
                if (link.Table1 == null)
                    throw new DataModel.Error("Can't find table: " + propValue);
            }
            else if (Utils.TextEq(propName, "table2"))
            {
                link.Table2 = model?.Tables.FindByAlias(propValue);
                if (link.Table2 == null)
                    throw new DataModel.Error("Can't find table: " + propValue);
            }
            else if (Utils.TextEq(propName, "jtable"))
            {
                link.JunctionTable = model?.Tables.FindByAlias(propValue);
                if (link.JunctionTable == null)
                    throw new DataModel.Error("Can't find table: " + propValue);
            }
            else if (Utils.TextEq(propName, "type"))
            {
                link.LinkType = TableLink.StrToLinkType(propValue);
            }
            else if (Utils.TextEq(propName, "qf"))
            {
                link.QuoteFields = Boolean.Parse(propValue);
            }
            else if (Utils.TextEq(propName, "obl"))
            {
                link.IsObligatory = Boolean.Parse(propValue);
            }
            else if (Utils.TextEq(propName, "condExpr") || Utils.TextEq(propName, "conditionExpr"))
            {
                // Both condExpr and conditionExpr are accepted on load, while SaveAttributes
                // writes condExpr.
                link.ConditionExpr = propValue;
            }
        }

        public override void SaveToWriter(TableLink value, System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("Link");
            SaveAttributes(value, writer);
            SaveNodes(value, writer);
            writer.WriteEndElement();
        }

        protected virtual void SaveAttributes(TableLink link, XmlWriter writer)
        {
            // Both ends of the link are required because they are written as aliases; a missing
            // one throws before any attribute is written.
            if (link.Table1 == null)
                throw new NullReferenceException("Table1 property cannot be null in a link");
            if (link.Table2 == null)
                throw new NullReferenceException("Table2 property cannot be null in a link");

            // enabled is written only when false, qf and obl only when true, and jtable and
            // condExpr only when set; the loader leaves a property unchanged when its attribute is
            // absent.
            if (!link.IsEnabled)
            {
                writer.WriteAttributeString("enabled", link.IsEnabled.ToString());
            }

            writer.WriteAttributeString("table1", link.Table1.Alias);
            writer.WriteAttributeString("table2", link.Table2.Alias);

            if (link.JunctionTable != null)
            {
                writer.WriteAttributeString("jtable", link.JunctionTable.Alias);
            }

            // The link type is written with ToString and read back with TableLink.StrToLinkType.
            writer.WriteAttributeString("type", link.LinkType.ToString());

            if (link.QuoteFields)
            {
                writer.WriteAttributeString("qf", link.QuoteFields.ToString());
            }

            if (link.IsObligatory)
            {
                writer.WriteAttributeString("obl", link.IsObligatory.ToString());
            }
            if(!string.IsNullOrEmpty(link.ConditionExpr))
            {
                writer.WriteAttributeString("condExpr", link.ConditionExpr);
            }
        }

        protected virtual void SaveNodes(TableLink link, XmlWriter writer)
        {
           foreach (var cond in link.Conditions)
           {
                writer.WriteStartElement("Condition");
                // Every condition writes all four attributes, with its type converted by
                // LinkCondTypeToStr so that StrToLinkCondType can read it back.
                writer.WriteAttributeString("type", TableLink.Condition.LinkCondTypeToStr(cond.CondType));
                writer.WriteAttributeString("expr1", cond.Expr1);
                writer.WriteAttributeString("expr2", cond.Expr2);
                writer.WriteAttributeString("op", cond.Operator);
                writer.WriteEndElement();
           }
        }
    }
}
