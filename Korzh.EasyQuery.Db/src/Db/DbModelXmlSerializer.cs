/*
 * Serializes a DbModel to and from XML by extending the generic data-model serializer with
 * connection parameters, the table list and the table links. The constructor registers a
 * serializer per DB type in the shared Factory, and the load and save methods look these up by
 * each object's runtime type, so a table subclass is handled by its own serializer. Loading is
 * driven by the base class, which hands each child node to LoadNode; the DB nodes are read only
 * when the matching ModelReadWriteOptions flag is set. Links name their tables by alias, so they
 * resolve only after the tables node has been read.
 */
using System;
using System.Xml;

namespace Korzh.EasyQuery.Db
{
    using EasyData;

    public class DbModelXmlSerializer : DataModelXmlSerializer
    {
        public DbModelXmlSerializer() : base()
        {
            // Resolve later picks a serializer by the object's exact runtime type, which is why
            // DbTable and VirtualTable get entries of their own besides Table.
            Factory.Register<DbEntityAttr,  DbEntityAttrXmlSerializer>()
                .Register<DbOperator,       DbOperatorXmlSerializer>()
                .Register<Table,            TableXmlSerializer>()
                .Register<DbTable,          DbTableXmlSerializer>()
                .Register<VirtualTable,     VirtualTableXmlSerializer>()
                .Register<TableLink,        TableLinkXmlSerializer>();
        }

        /// <summary>
        /// Called for each model-level XML attribute; the base handles the shared ones, and this
        /// adds primaryTable, which is ignored when the model is not a DbModel.
        /// </summary>
        protected override void LoadOneModelAtrributeFromReader(DataModel model, XmlReader reader)
        {
            base.LoadOneModelAtrributeFromReader(model, reader);
            var dbModel = model as DbModel;
            
            if (dbModel != null)
            {
                if (Utils.TextEq(reader.Name, "primaryTable"))
                {
                    (model as DbModel).PrimaryTableName = reader.Value;
                }
            }
        }

        protected override void LoadNode(DataModel model, XmlReader reader, ModelReadWriteOptions options)
        {
            base.LoadNode(model, reader, options);

            //DB-specific
            var dbModel = model as DbModel;
            if(dbModel != null)
            {
                // Each DB node is read only when its option flag is set; otherwise nothing here
                // loads it.
                if (Utils.TextEq(reader.Name, "DBParams") && options.HasFlag(ModelReadWriteOptions.DbParams))
                {
                    LoadDbParamsFromReader(dbModel, reader);
                }
                else if (Utils.TextEq(reader.Name, "tables") && options.HasFlag(ModelReadWriteOptions.DbInfo))
                {
                    LoadTablesFromReader(dbModel, reader);
                }
                else if (Utils.TextEq(reader.Name, "links") && options.HasFlag(ModelReadWriteOptions.DbInfo))
                {
                    LoadLinksFromReader(dbModel, reader);
                }
            }
        }

        #region load methods 

        /// <summary>
        /// Loads DBParams node.
        /// </summary>
        protected virtual void LoadDbParamsFromReader(DbModel model, XmlReader reader)
        {
            // A self-closed <DBParams/> yields no children and no EndElement node, so reading is
            // skipped; otherwise the loop reads child elements until the first EndElement.
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (Utils.TextEq(reader.Name, "ConnectionString"))
                        {
                            model.DbParams.ConnectionString = reader.GetElementContentAsString();
                        }
                        else if (Utils.TextEq(reader.Name, "LoginPrompt"))
                        {
                            // LoginPrompt becomes true only when the element text matches "true";
                            // any other text, such as "1", gives false.
                            model.DbParams.LoginPrompt = Utils.TextEq(reader.GetElementContentAsString(), "true");
                        }
                        else if (Utils.TextEq(reader.Name, "GateClass"))
                        {
                            model.DbParams.GateClass = reader.GetElementContentAsString();
                        }
                        else if (Utils.TextEq(reader.Name, "SqlDialect"))
                        {
                            model.DbParams["SqlDialect"] = reader.GetElementContentAsString();
                        }
                        else if (Utils.TextEq(reader.Name, "SqlSyntax"))
                        {
                            model.DbParams["SqlSyntax"] = reader.GetElementContentAsString();
                        }
                        else
                        {
                            // Any other element name becomes a parameter keyed by that name,
                            // mirroring SaveDbParamsNode, which writes each parameter as an
                            // element named after it.
                            model.DbParams[reader.Name] = reader.GetElementContentAsString();
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Loads Tables node.
        /// </summary>
        protected virtual void LoadTablesFromReader(DbModel model, XmlReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // Only Table children are loaded; other elements are passed over.
                        if (Utils.TextEq(reader.Name, "Table"))
                        {
                            LoadTableFromReader(model, reader);
                        }
                        //skip other nodes
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Loads one Table node.
        /// </summary>
        protected virtual void LoadTableFromReader(DbModel model, XmlReader reader)
        {
            // The class attribute written by TableXmlSerializer.SaveAttributes selects which Table
            // subclass to create, and the serializer is then resolved for that subclass.
            var classTag = reader.GetAttribute("class");
            var table = Table.CreateByClass(classTag);

            var tableSerializer = Factory.Resolve(table.GetType());
            // The table serializer needs the model's format version, for example to convert
            // priorities stored by formats older than 14.
            tableSerializer.FormatVersion = model.FormatVersionXml;
            tableSerializer.LoadFromReader(table, reader); //load all

            // A table already in the list is not added a second time.
            model.Tables.AddIfNotExists(table);
        }

        protected virtual void LoadLinksFromReader(DbModel model, XmlReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (Utils.TextEq(reader.Name, "link"))
                            LoadLinkFromReader(model, reader);
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

        protected virtual void LoadLinkFromReader(DbModel model, XmlReader reader)
        {
            // The link joins model.Links before its attributes are read, so if a table alias
            // cannot be resolved and DataModel.Error is thrown, the partly loaded link stays in
            // the list.
            var link = new TableLink();
            model.Links.Add(link);
            Factory.Resolve(link.GetType()).LoadFromReader(link, reader);
        }
        #endregion

        #region save methods
        protected override void SaveAttributes(DataModel model, XmlWriter writer, ModelReadWriteOptions options)
        {
            base.SaveAttributes(model, writer, options);
            // primaryTable is written only for a DbModel with a non-empty name, matching what
            // LoadOneModelAtrributeFromReader reads.
            if (model is DbModel dbModel)
            {
                if (!string.IsNullOrEmpty(dbModel.PrimaryTableName))
                    writer.WriteAttributeString("primaryTable", dbModel.PrimaryTableName);
            }
        }

        protected override void SaveNodes(DataModel model, XmlWriter writer, ModelReadWriteOptions options)
        {
            // Tables is written before Links because the link serializer resolves table1, table2
            // and jtable by alias from the model's already loaded tables.
            if (model is DbModel dbModel)
            {
                if (options.HasFlag(ModelReadWriteOptions.DbParams))
                    SaveDbParamsNode(dbModel, writer);
                if (options.HasFlag(ModelReadWriteOptions.DbInfo))
                {
                    SaveTablesNode(dbModel, writer);
                    SaveLinksNode(dbModel, writer);
                }
            }
            base.SaveNodes(model, writer, options);
        }

        protected virtual void SaveDbParamsNode(DbModel model, XmlWriter writer)
        {
            writer.WriteStartElement("DBParams");
            foreach (var param in model.DbParams)
            {
                // Each parameter becomes an element named after it with its value as text, so a
                // parameter name has to be a valid XML element name for the output to be well
                // formed.
                writer.WriteElementString(param.Name, param.Value);
            }
            writer.WriteEndElement();
        }

        protected virtual void SaveTablesNode(DbModel model, XmlWriter writer)
        {
            writer.WriteStartElement("Tables");
            foreach (var table in model.Tables)
            {
                // The serializer is resolved per table, so mixed DbTable and VirtualTable entries
                // each write through their own registered serializer.
                Factory.Resolve(table.GetType()).SaveToWriter(table, writer);
            }
            writer.WriteEndElement();
        }

        protected virtual void SaveLinksNode(DbModel model, XmlWriter writer)
        {
            writer.WriteStartElement("Links");

            foreach (var link in model.Links)
            {
                Factory.Resolve(link.GetType()).SaveToWriter(link, writer);
            }
            writer.WriteEndElement();
        }
        #endregion
    }
}
