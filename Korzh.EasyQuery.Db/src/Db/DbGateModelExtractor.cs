/*
 * Fills an empty DbModel from the database schema reached through a DbGate. Extract clears the
 * model and gathers table and foreign-key info, either for the whole database or for each listed
 * schema. It adds the tables that pass the filters, turns links between kept tables into
 * TableLinks, optionally splits multiply referenced tables into aliases, and then builds one
 * entity per model table with one attribute per field that passes the filters. Field lists are
 * fetched once per table name into a shared cache. Extract fills that cache while scanning tables,
 * and the entity pass reads it directly, so that order must be kept.
 */
using EasyData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Korzh.EasyQuery.Db
{
    internal class DbGateModelExtractor
    {
        private readonly DbModel _model;
        private readonly DbGate _dbGate;
        private readonly DbConnectionModelLoaderOptions _options;
        /// <summary>
        /// Keyed by table name alone and compared ignoring case, so the schema name plays no part
        /// in the lookup.
        /// </summary>
        private readonly Dictionary<string, DbFieldInfoList> _tableFieldsCache = new Dictionary<string, DbFieldInfoList>(StringComparer.OrdinalIgnoreCase);

        public DbGateModelExtractor(DbModel model, DbGate dbGate, DbConnectionModelLoaderOptions options)
        {
            _model = model;
            _dbGate = dbGate;
            // A null options argument falls back to defaults, so the rest of the class reads
            // _options without null checks.
            _options = options ?? new DbConnectionModelLoaderOptions();
        }

        /// <summary>
        /// Scans the database and fills the empty Model object with query model data
        /// </summary>
        public void Extract()
        {
            // Cleared first so that a repeated Extract call fetches fields again instead of
            // reusing those of an earlier run.
            _tableFieldsCache.Clear();

            _model.Clear();
            // Default operators must be in the model before FillOperatorsWithDefaults runs for
            // each attribute further down.
            _model.AddDefaultOperators();

            DbTableInfoList lstTbls;
            DbLinkInfoList lstLinks;

            // With no schemas listed, tables and links are read once for the connection's
            // database, with an empty schema name.
            if (_options.Schemas.Count == 0)
            {
                lstTbls = _dbGate.GetTables(_dbGate.Connection.Database, String.Empty);
                lstLinks = _dbGate.GetLinks(_dbGate.Connection.Database, String.Empty);
            }
            else
            {
                lstTbls = new DbTableInfoList();
                lstLinks = new DbLinkInfoList();

                // Keyed by tableInfo.ToString(), so a table returned under more than one listed
                // schema is added only once; links are not deduplicated this way.
                var addedTables = new Dictionary<string, DbTableInfo>();

                foreach (string schemaName in _options.Schemas)
                {
                    foreach (DbTableInfo tableInfo in _dbGate.GetTables(_dbGate.Connection.Database, schemaName))
                    {
                        var key = tableInfo.ToString();
                        if (!addedTables.ContainsKey(key))
                        {
                            addedTables.Add(key, tableInfo);
                            lstTbls.Add(tableInfo);
                        }
                    }

                    foreach (DbLinkInfo linkInfo in _dbGate.GetLinks(_dbGate.Connection.Database, schemaName))
                    {
                        lstLinks.Add(linkInfo);
                    }
                }
            }
            
            //Scan tables
            foreach (DbTableInfo tableInfo in lstTbls)
            {
                // Tables that fail the filters never enter the model, so the link pass below skips
                // links that touch them.
                if (ApplyTableFilters(tableInfo))
                {
                    // Called only to fill the field cache; the return value is dropped here and
                    // read back from the cache in the entity pass.
                    GetDbTableFields(tableInfo.DBName, tableInfo.SchemaName, tableInfo.Name);

                    DbTable dbTable = new DbTable();
                    dbTable.DBName = tableInfo.DBName;
                    dbTable.SchemaName = tableInfo.SchemaName;
                    dbTable.Name = tableInfo.Name;
                    // The alias starts equal to the table name and later becomes the entity name,
                    // unless the table splitter changes it.
                    dbTable.Alias = tableInfo.Name;
                    _model.Tables.Add(dbTable);
                }
            }

            //Scan Links
            foreach (DbLinkInfo dbLinkInfo in lstLinks)
            {
                DbTable dbTable1 = _model.Tables.FindByName(dbLinkInfo.Table1Name) as DbTable;
                DbTable dbTable2 = _model.Tables.FindByName(dbLinkInfo.Table2Name) as DbTable;
                // A link is kept only when both of its tables are in the model after filtering.
                if ((dbTable1 != null) && (dbTable2 != null))
                {
                    //2 is the max number of links between tables because later we will loop on tables to decide 0 or 1 in the M links
                    //so we have to avoid infinite looping
                    if (_model.Links.FindByTables(dbTable1, dbTable2).Count() <= 2 || _options.SplitTablesOnMultiReference)
                    {
                        var fieldsOfSourceTable = GetDbTableFields(_dbGate.Connection.Database, String.Empty, dbLinkInfo.Table1Name);
                        // A nullable source field gives a Left link, so rows whose foreign key is
                        // null are kept; a non-nullable one gives an Inner link.
                        bool nullableField = fieldsOfSourceTable.FirstOrDefault(f => f.Name == dbLinkInfo.Field1Name).IsNullable;
                        var newLink = new TableLink
                        {
                            Table1 = dbTable1,
                            Table2 = dbTable2,
                            LinkType = nullableField ? TableLinkType.Left : TableLinkType.Inner
                        };

                        var tlco = new TableLink.Condition(newLink)
                        {
                            Expr1 = dbLinkInfo.Field1Name,
                            Expr2 = dbLinkInfo.Field2Name,
                            Operator = "="
                        };

                        newLink.Conditions.Add(tlco);
                        _model.Links.Add(newLink);
                    }
                }
            }

            // Splitting runs after all links exist and before entities are built, so entities are
            // made for the tables it leaves in the model.
            if (_options.SplitTablesOnMultiReference)
            {
                var tableSplittetr = new TableSplitter(_model);
                tableSplittetr.SplitTablesIntoAliases();
            }

            //Scan fields of tables
            foreach (DbTable modelTable in _model.Tables)
            {

                // Matches on both name and schema to recover the original table info; its Name is
                // the key into the field cache.
                var dbTableInfo = lstTbls.First(t => t.Name == modelTable.Name && t.SchemaName == modelTable.SchemaName);
                DbFieldInfoList fields = _tableFieldsCache[dbTableInfo.Name];
                var tableEntity = _model.CreateEntity(null);

                string entityName = modelTable.Alias;
                // The name is prettified first and then made singular, so singularizing works on
                // the prettified text.
                if (_options.PrettifyNames)
                    entityName = DbModelExtractorUtils.PrettifyName(modelTable.Alias, _dbGate.GetFormatType());

                if (_options.ReplaceToSingularNames)
                {
                    entityName = DbModelExtractorUtils.MakeSingle(entityName);
                }

                tableEntity.Name = entityName;
                // A table whose every field is a key is treated as a many-to-many join table and
                // its entity is hidden; an empty field list also counts, because the loop then
                // returns true.
                if (IsM2MTable(fields))
                {
                    tableEntity.Hide();
                }
                _model.EntityRoot.SubEntities.Add(tableEntity);

                foreach (DbFieldInfo fieldInfo in fields)
                {

                    // Every field filter must accept the field, otherwise no attribute is created
                    // for it.
                    if (ApplyFieldFilters(_options.FieldFilters, fieldInfo))
                    {

                        DbEntityAttr attr = new DbEntityAttr(tableEntity);
                        if (_options.PrettifyNames)
                            attr.Caption = DbModelExtractorUtils.PrettifyName(fieldInfo.Name, _dbGate.GetFormatType());
                        else
                            attr.Caption = fieldInfo.Name;

                        // Key fields are hidden only when HideKeyFields is on; they are still
                        // added as attributes.
                        if (fieldInfo.IsKey && _options.HideKeyFields)
                            attr.Hide();

                        attr.IsNullable = fieldInfo.IsNullable;

                        attr.Tables.Add(modelTable);
                        attr.Expr = fieldInfo.Name;
                        attr.DataType = fieldInfo.FieldType;
                        attr.Size = (int)fieldInfo.Size;

                        // Non-null only when a link lists this field and this table as its source
                        // side, that is Field1Name and Table1Name.
                        ReferencedTable refInfo = FindReferencedTable(fieldInfo.Name, dbTableInfo.Name, lstLinks);
                        if (refInfo != null)
                        {
                            if (_options.PrettifyNames)
                                attr.Caption = DbModelExtractorUtils.PrettifyName(DbModelExtractorUtils.RemoveID(attr.Caption), _dbGate.GetFormatType());

                            // The editor ID joins the table and field names, so the Orders table
                            // with field CustomerID gives VE_Orders_CustomerID.
                            var editor = new SqlListValueEditor("VE_" + modelTable.Name + "_" + fieldInfo.Name, "");

                            var fieldsOfRefTable = GetDbTableFields(_dbGate.Connection.Database, modelTable.SchemaName, refInfo.TableName);
                            List<string> nameCandidates = new List<string>();

                            foreach (DbFieldInfo refFld in fieldsOfRefTable)
                            {
                                // Only string columns that are neither keys nor foreign keys can
                                // serve as the display name in the lookup list.
                                if (refFld.FieldType == DataType.String && !refFld.IsKey && !refFld.IsForeignKey)
                                {
                                    nameCandidates.Add(refFld.Name);
                                }
                            }

                            // With no name candidates no editor is registered, and the attribute
                            // keeps its default editor and UseInConditions setting.
                            if (nameCandidates.Count > 0)
                            {
                                SqlFormats formats = new SqlFormats();
                                formats.SetDefaultFormats(_dbGate.GetFormatType());
                                string quotedKeyFieldName = DbModelExtractorUtils.QuoteSqlName(refInfo.PrimaryKey, formats);

                                // With key ID, chosen name column CompanyName and table Customers,
                                // this builds SELECT DISTINCT ID, CompanyName, a newline, and FROM
                                // Customers, each name quoted as the format type requires.
                                editor.SQL = "SELECT DISTINCT " + quotedKeyFieldName;
                                if (_options.UseNameColumnsInLookups)
                                {
                                    string nameFieldName = DbModelExtractorUtils.ChooseNameField(nameCandidates, refInfo.TableName);
                                    nameFieldName = DbModelExtractorUtils.QuoteSqlName(nameFieldName, formats);
                                    editor.SQL += ", " + nameFieldName;
                                }
                                editor.SQL += "\n FROM " + DbModelExtractorUtils.QuoteSqlName(refInfo.TableName, formats);

                                attr.UseInConditions = true;
                                _model.Editors.Add(editor);
                                attr.SetDefaultEditorWithoutChecking(editor);
                            }
                        }

                     
                        // Operators are filled and the ID is assigned before the attribute is
                        // attached to its entity.
                        attr.FillOperatorsWithDefaults(_model);
                        _model.AssignEntityAttrID(attr);
                        tableEntity.Attributes.Add(attr);
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves fields of the table from Database and then caches the result in the _tableFieldsCache dictionary.
        /// </summary>
        private DbFieldInfoList GetDbTableFields(string dbName, string schemaName, string tableName)
        {            
            // Fields are read from the DbGate only on a cache miss; later calls for the same name,
            // in any letter case, return the cached list.
            if (!_tableFieldsCache.TryGetValue(tableName, out DbFieldInfoList fieldInfoList))
            {
                fieldInfoList = _dbGate.GetFields(dbName, schemaName, tableName);
                _tableFieldsCache[tableName] = fieldInfoList;
            }
            return fieldInfoList;
        }
        
        private bool ApplyTableFilters(DbTableInfo tableInfo)
        {
            // System tables are skipped only when SkipSystemTables is set; after that, every table
            // filter must return true.
            if (_options.SkipSystemTables && IsSystemTable(tableInfo))
                return false;
            foreach (Func<DbTableInfo, bool> filter in _options.TableFilters)
            {
                if (!filter(tableInfo))
                    return false;
            }
            return true;
        }

        protected virtual bool IsSystemTable(DbTableInfo tableInfo)
        {
            // Any table whose name begins with two underscores counts as a system table.
            if (tableInfo.Name.StartsWith("__"))
                return true;
            else
                return false;
        }

        private bool ApplyFieldFilters(IEnumerable<Func<DbFieldInfo, bool>> filters, DbFieldInfo fieldInfo)
        {
            foreach (Func<DbFieldInfo, bool> filter in filters)
            {
                if (!filter(fieldInfo))
                    return false;
            }
            return true;
        }

        private bool IsM2MTable(DbFieldInfoList fieldsOfTable)
        {
            foreach (DbFieldInfo field in fieldsOfTable)
            {
                if (!field.IsKey)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Auxiliary class to keep info about referenced foreign keys
        /// </summary>
        private class ReferencedTable
        {
            public string TableName;
            public string PrimaryKey;
        }

        /// <summary>
        /// Returns the first link whose source field and table names equal the given ones exactly,
        /// with case-sensitive comparison, or null when none does.
        /// </summary>
        private ReferencedTable FindReferencedTable(string FieldName, string TableName, DbLinkInfoList links)
        {
            foreach (DbLinkInfo link in links)
            {
                if (link.Field1Name == FieldName && link.Table1Name == TableName)
                    return new ReferencedTable() { TableName = link.Table2Name, PrimaryKey = link.Field2Name };
            }
            return null;
        }

    }
}
