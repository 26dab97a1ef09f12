/*
 * Descriptor for creating a database entity attribute. Besides the base fields, it carries the
 * list of tables the attribute reads from, which DbModel.CreateEntityAttr copies into the new
 * attribute. The constructors that take a name or expression use that text as both expression and
 * caption and set the data type to String.
 */
using System;
using System.Collections.Generic;

using EasyData;

namespace Korzh.EasyQuery.Db
{
    public class DbEntityAttrDescriptor : EntityAttrDescriptor
    {
        public List<Table> Tables { get; set; } = new List<Table>();

        public DbEntityAttrDescriptor() {
        }

        public DbEntityAttrDescriptor(Entity parentEntity) 
        {
            Parent = parentEntity;
        }

        public DbEntityAttrDescriptor(Entity parentEntity, string fieldName, Table table)
        {
            Parent = parentEntity;
            Expression = fieldName;
            Caption = fieldName;
            DataType = DataType.String;
            if (table != null)
                Tables.Add(table);
        }

        public DbEntityAttrDescriptor(Entity parentEntity, EntAttrKind kind, string expr, Table table) 
        {
            Parent = parentEntity;
            Kind = kind;
            Expression = expr;
            Caption = expr;
            DataType = DataType.String;
            if (table != null)
                Tables.Add(table);
        }

        /// <summary>
        /// Table1 and Table2 are views over slots 0 and 1 of Tables; a null assignment is ignored.
        /// </summary>
        public Table Table1
        {
            get {
                if (Tables.Count > 0)
                    return Tables[0];
                else
                    return null;
            }
            set {
                if (value != null) {
                    if (Tables.Count > 0)
                        Tables[0] = value;
                    else
                        Tables.Add(value);
                }
            }
        }

        public Table Table2
        {
            get {
                if (Tables.Count > 1)
                    return Tables[1];
                else
                    return null;
            }
            set {
                if (value != null) {
                    if (Tables.Count > 1)
                        Tables[1] = value;
                    else {
                        // With an empty list the value is added twice, so it fills both slot 0 and
                        // slot 1; with one table it is appended as the second.
                        if (Tables.Count == 0)
                            Tables.Add(value);
                        Tables.Add(value);
                    }
                }
            }
        }
    }
}
