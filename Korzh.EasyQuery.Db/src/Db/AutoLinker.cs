using EasyData;
using System;
using System.Linq;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// Helper class that automatically creates links between tables using the same field(s). <br/>
    /// This is useful when model is created by Korzh.EasyQuery.DbModelExtractor when no explicit 
    /// FOREIGN KEY constraints are used in DB schema.
    /// </summary>
    public class AutoLinker
    {
        private readonly DbModel _model;
        private readonly DbGate _dbGate;

        /// <summary>
        /// These lists are static and never assigned in the code shown, so the matching helpers
        /// depend on them being filled before Link runs.
        /// </summary>
        private static DataTypeList LinkDataTypes;
        private static DataTypeList IntDataTypes;

        /// <summary>
        /// Creates an instance of AutoLinker
        /// </summary>
        /// <param name="model">Model</param>
        /// <param name="dbGate">Database gate</param>
        public AutoLinker(DbModel model, DbGate dbGate)
        {
            _model = model;
            _dbGate = dbGate;
        }

        /// <summary>
        /// Gets or sets the progress indicator used while linking.
        /// </summary>
        public IProgressIndicator ProgressIndicator { get; set; }

        private bool CouldBeALinkingField(DbFieldInfo fld)
        {
            // A field qualifies only if its type is a linking type and its size is under 40, which
            // keeps long text and DateTime columns out.
            return LinkDataTypes.Contains(fld.FieldType) && fld.Size < 40;
        }

        private bool AreSimilarTypes(DataType dt1, DataType dt2)
        {
            // Any two integer types count as compatible, so for example Int32 and Int64 key
            // columns can still be linked.
            return dt1 == dt2 || (IntDataTypes.Contains(dt1) && IntDataTypes.Contains(dt2));
        }

        /// <summary>
        /// Scans the current model and try to add TableLinks between all pairs of tables that use the same field name,
        /// thus imitating probable linking based on some naming convention.
        /// Each field considered a linking field should be of one of the linking data types
        /// and shouldn't be more than 40 symbols
        /// (so DateTime and long descriptions don't suit)
        /// </summary>
        public void Link()
        {
            // Estimates the number of table pairs for progress; with 5 tables it gives (1+5)/2*5 =
            // 15, because integer division floors 3.0 before multiplying.
            int Iterations = (1 + _model.Tables.Count) / 2 * _model.Tables.Count;
            int Iteration = 0;
            ProgressIndicator?.SetMinMax(0, 100);
            ProgressIndicator?.SetPosition(0);

            for (int i = 0; i < _model.Tables.Count - 1; i++)
            {
                DbTable table1 = _model.Tables[i] as DbTable;
                if (table1 != null)
                {
                    // Table1's fields are read once per outer pass and reused against every later
                    // table.
                    DbFieldInfoList fields_1 = _dbGate.GetFields(table1.DBName, table1.SchemaName, table1.Name);

                    for (int j = i + 1; j < _model.Tables.Count; j++)
                    {
                        ++Iteration;

                        ProgressIndicator?.SetPosition((int)((double)Iteration / Iterations * 100));

                        if (_model.Tables[j] is DbTable table2)
                        {
                            // A pair that already has any link in either direction is skipped, so
                            // existing foreign key links are never duplicated.
                            TableLink lnk = _model.Links.FindByTables(table1, table2).FirstOrDefault();
                            if (lnk == null)
                            {
                                bool isLinkFound = false;

                                DbFieldInfoList fields_2 = _dbGate.GetFields(table2.DBName, table2.SchemaName, table2.Name);

                                foreach (DbFieldInfo fld1 in fields_1)
                                {
                                    foreach (DbFieldInfo fld2 in fields_2)
                                        if (CouldBeALinkingField(fld1) && AreSimilarTypes(fld1.FieldType, fld2.FieldType) && fld1.Name.CompareToCI(fld2.Name) == 0)
                                        {
                                            lnk = new TableLink();
                                            lnk.Table1 = table1;
                                            lnk.Table2 = table2;
                                            lnk.AddCondition(LinkCondType.FieldField, fld1.Name, fld2.Name, "=");

                                            _model.Links.Add(lnk);
                                            isLinkFound = true;
                                            // This break leaves only the inner loop; the
                                            // isLinkFound check below ends the outer one, so each
                                            // pair gets at most one link.
                                            break;
                                        }

                                    if (isLinkFound)
                                        break; // we do not expect to create more than 1 autolink for given pair of tables
                                }
                            }
                        }
                    }
                }
            }
        }

    }
}
