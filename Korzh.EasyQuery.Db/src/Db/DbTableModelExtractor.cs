/*
 * Adds a DataTable's structure to a DbModel. It reuses the model table with the same name or
 * creates one, then adds one attribute per column, either under a new sub-entity named after the
 * table or directly under the root entity.
 */
using EasyData;
using System.Data;

namespace Korzh.EasyQuery.Db
{
    internal class DbTableModelExtractor
    {
        DbModel _model;

        public DbTableModelExtractor(DbModel model)
        {
            _model = model;
        }

        public void Extract(DataTable dataTable, bool createEntity)
        {
            DbTable dbTable = (DbTable)_model.Tables.FindByName(dataTable.TableName);

            // A new DbTable gets only its name; DBName, schema and alias are left as they are.
            if (dbTable == null)
            {
                dbTable = new DbTable();
                dbTable.Name = dataTable.TableName;
                _model.Tables.Add(dbTable);
            }

            Entity tableEntity;
            if (createEntity)
            {
                tableEntity = _model.CreateEntity(_model.EntityRoot);
                tableEntity.Name = dbTable.Name;
                _model.EntityRoot.SubEntities.Add(tableEntity);
            }
            else
            {
                // Without a new entity, the columns become attributes of the root entity itself.
                tableEntity = _model.EntityRoot;
            }

            foreach (DataColumn col in dataTable.Columns)
            {

                DbEntityAttr attr = new DbEntityAttr(tableEntity);
                attr.Caption = col.ColumnName;
                attr.Tables.Add(dbTable);
                attr.Expr = col.ColumnName;
                // The column's system type is mapped to the model's DataType.
                attr.DataType = DataUtils.GetDataTypeBySystemType(col.DataType);
                // DataColumn.MaxLength is -1 when the column has no limit, so Size is -1 for such
                // columns.
                attr.Size = col.MaxLength;
                attr.FillOperatorsWithDefaults(_model);
                // The ID is assigned before the attribute is added to its entity, the same order
                // the database extractor uses.
                _model.AssignEntityAttrID(attr);
                tableEntity.Attributes.Add(attr);
            }
        }
    }
}
