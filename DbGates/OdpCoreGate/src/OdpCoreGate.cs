/*
 * Connects the EasyQuery DbGate framework to Oracle through the ODP.NET managed driver. It lists
 * databases, tables, views and foreign-key links, describes columns, and maps Oracle type names to
 * EasyData DataType values. The gate owns one OracleConnection, created in the constructor and
 * replaced by SetConnection, and every query below runs on it. CoreGetTables, CoreGetLinks and
 * CoreGetFieldsBySQL call CheckConnection before querying. GetTableFieldsMap first gathers key
 * columns through GetTableKeys, then walks the GetSchema("Columns") rows, marking key columns and
 * converting type names through GetDataTypeByOdpType.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data;

using Oracle.ManagedDataAccess.Client;

using EasyData;

using Korzh.EasyQuery.Db;

namespace Korzh.EasyQuery.DbGates
{
    /// <summary>
    /// Oracle-specific gate: the base DbGate calls the Core* and Get* overrides, and this class
    /// answers them with Oracle dictionary queries or OracleConnection.GetSchema collections.
    /// </summary>
    public class OdpCoreGate : DbGate
    {
        /// <summary>
        /// Never null after construction, because the constructor assigns an empty OracleConnection
        /// and SetConnection accepts only a non-null OracleConnection.
        /// </summary>
        private OracleConnection _connection;

        /// <summary>
        /// Oracle type names compared against upper-cased type strings in GetDataTypeByOdpType;
        /// ROWID, RAW and LONG RAW are declared but have no case there, so they map to Unknown.
        /// </summary>
        private const string PLS_BFILE = "BFILE";
        private const string PLS_BLOB  = "BLOB";
        private const string PLS_CLOB  = "CLOB";
        private const string PLS_NCLOB = "NCLOB";

        private const string PLS_DATE = "DATE";

        private const string PLS_TIMESTAMP = "TIMESTAMP";

        private const string PLS_BOOLEAN = "BOOLEAN";

        private const string PLS_ROWID = "ROWID";

        private const string PLS_NUMBER = "NUMBER";
        private const string PLS_NUMERIC = "NUMERIC";
        private const string PLS_DEC = "DEC";
        private const string PLS_SHORTDECIMAL = "SHORTDECIMAL";
        private const string PLS_DECIMAL = "DECIMAL";

        private const string PLS_SHORTINTEGER = "SHORTINTEGER";
        private const string PLS_INTEGER = "INTEGER";
        private const string PLS_LONGINTEGER = "LONGINTEGER";

        private const string PLS_FLOAT = "FLOAT";
        private const string PLS_REAL = "REAL";
        private const string PLS_DOUBLE = "DOUBLE";
        private const string PLS_DOUBLE_PRECISION = "DOUBLE PRECISION";


        private const string PLS_CHAR        = "CHAR";
        private const string PLS_NCHAR       = "NCHAR";
        private const string PLS_NVARCHAR2   = "NVARCHAR2";
        private const string PLS_VARCHAR2    = "VARCHAR2";

        private const string PLS_LONG        = "LONG";

        private const string PLS_RAW         = "RAW";
        private const string PLS_LONGRAW     = "LONG RAW";


        /// <summary>
        /// Adds this gate type to DbGate's registry so it can be picked by the id returned from
        /// GetGateId.
        /// </summary>
        public static void Register()
        {
            DbGate.Register(typeof(OdpCoreGate));
        }

        public override string GetName()
        {
            return "Oracle (ODP.NET Core)";
        }

        public override string GetGateId()
        {
            return "OdpCore";
        }

        public override string GetSqlDialect()
        {
            return "Oracle";
        }

        public override FormatType GetFormatType()
        {
            return FormatType.Oracle;
        }

        public OracleConnection Connection
        {
            get
            {
                return _connection;
            }
        }

        protected override System.Data.Common.DbConnection GetConnection()
        {
            return _connection as System.Data.Common.DbConnection;
        }

        /// <summary>
        /// The pattern match rejects any other DbConnection subtype with a DbGateException, and the
        /// gate's ConnectionString is copied from the new connection so the two stay in step.
        /// </summary>
        protected override void SetConnection(System.Data.Common.DbConnection connection)
        {
            if (connection is OracleConnection tConnection)
            {
                _connection = tConnection;
                ConnectionString = _connection.ConnectionString;
            }
            else
                throw new DbGateException(
                    $"The connection must be of type {typeof(OracleConnection)}");
        }

        /// <summary>
        /// Static, so callers can learn the required connection type without creating a gate.
        /// </summary>
        public static System.Type ConnectionType
        {
            get
            {
                return typeof(OracleConnection);
            }
        }

        protected override void CoreCheckConnection()
        {
            // Checks that a connection object exists; setting Connected then opens it.
            if (_connection == null)
                throw new DbGateException("Connection is null");
            
            Connected = true;
            
        }

        /// <summary>
        /// Starts with an empty OracleConnection, so GetConnection has an object to return before
        /// SetConnection is called.
        /// </summary>
        public OdpCoreGate() : base()
        {
            _connection = new OracleConnection();
        }


        /// <summary>
        /// Key names as written in an ODP.NET connection string for the user id and password.
        /// </summary>
        protected override string GetUidName()
        {
            return "User Id";
        }

        protected override string GetPwdName()
        {
            return "Password";
        }

        #region getting lists of DB objects

        protected override void CoreGetDatabases(DbInfoList databases)
        {
            databases.Clear();
            LogInfo("Getting the list of databases for connection: " + ConnectionString);
            LogDebug("Connection.GetSchema('Databases')");
            // Reads the provider's "Databases" schema collection; each row's database_name value
            // is added as a DbInfo by its string form.
            System.Data.DataTable dt = _connection.GetSchema("Databases");
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                object o = dr["database_name"];
                if (!(o == null))
                {
                    databases.Add(new DbInfo(o.ToString()));
                }
            }
        }

        protected override void CoreGetTables(string dbName, string schemaName, DbTableInfoList tables)
        {
            tables.Clear();

            CheckConnection();
            
            LogInfo("Getting the list of tables for database: " + dbName);
            // With no database name, only the current user's objects are listed, from the
            // USER_TABLES and USER_VIEWS dictionary views; tables are added with isView false and
            // views with true, always with an empty schema.
            if (string.IsNullOrEmpty(dbName))
            {
                string sqlTables = "SELECT * FROM USER_TABLES";
                string sqlViews  = "SELECT * FROM USER_VIEWS";
                using (OracleCommand command = _connection.CreateCommand())
                {
                    command.CommandText = sqlTables;
                    LogDebug("SQL for the tables: " + sqlTables);
                    using (OracleDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string tableName = (string)reader["TABLE_NAME"];
                            tables.Add(new DbTableInfo(dbName, "", tableName, false));
                        }
                    }
                }


                LogDebug("Sql for views: ", sqlViews);
                using (OracleCommand command = _connection.CreateCommand())
                {
                    command.CommandText = sqlViews;
                    using (OracleDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string viewName = (string)reader["VIEW_NAME"];
                            tables.Add(new DbTableInfo(dbName, "", viewName, true));
                        }
                    }
                }
            }
            else
            {
                // Unset slots stay null, which GetSchema treats as no restriction; slot 0 holds
                // the database name and slot 1 the schema name.
                string[] restrictions = new string[2];
                if (!string.IsNullOrEmpty(dbName))
                {
                    restrictions[0] = dbName;
                }
                if (!string.IsNullOrEmpty(schemaName))
                {
                    restrictions[1] = schemaName;
                }

                LogDebug("connection.GetSchema('Tables', restrictions): ", restrictions);
                System.Data.DataTable schemaTable = _connection.GetSchema("Tables", restrictions);
                foreach (System.Data.DataRow dr in schemaTable.Rows)
                {
                    string str = (string)dr["TABLE_NAME"];
                    string owner = ((string)dr.ItemArray[2]).ToLower();
                    // Table and view entries keep the requested dbName and an empty schema name,
                    // whatever owner the schema row reports.
                    tables.Add(new DbTableInfo(dbName, "", str, false));
                }

                LogDebug("connection.GetSchema('Views', restrictions): ", restrictions);
                schemaTable = _connection.GetSchema("Views", restrictions);
                foreach (System.Data.DataRow dr in schemaTable.Rows)
                {
                    string str = (string)dr["VIEW_NAME"];
                    string owner = ((string)dr.ItemArray[0]).ToLower();
                    tables.Add(new DbTableInfo(dbName, "", str, true));
                }
            }

        }

        protected override void CoreGetLinks(string dbName, string schemaName, DbLinkInfoList links)
        {
            links.Clear();

            CheckConnection();

            // Joins each foreign-key (type 'R') constraint column to the primary constraint it
            // references, pairing columns by POSITION so composite keys line up: a key (A, B)
            // referencing (X, Y) yields the rows A→X and B→Y.
            string sql = @"SELECT a.constraint_name, a.table_name, a.column_name,  c.owner, 
                           c_pk.table_name r_table_name,  b.column_name r_column_name
                           FROM user_cons_columns a
                           JOIN user_constraints c ON a.owner = c.owner
                           AND a.constraint_name = c.constraint_name
                           JOIN user_constraints c_pk ON c.r_owner = c_pk.owner
                           AND c.r_constraint_name = c_pk.constraint_name
                           JOIN user_cons_columns b ON C_PK.owner = b.owner
                           AND  C_PK.CONSTRAINT_NAME = b.constraint_name AND b.POSITION = a.POSITION     
                           WHERE c.constraint_type = 'R'";

            // The owner filter is added only for a non-empty dbName and is bound as the :owner
            // parameter rather than pasted into the SQL text.
            if (!string.IsNullOrEmpty(dbName))
                sql += " AND a.owner = :owner";
            LogInfo("Getting the list of links for database: " + dbName);
            LogDebug("SQL: " + sql);

            using (OracleCommand command = Connection.CreateCommand())
            {
                command.CommandText = sql;
                if (!string.IsNullOrEmpty(dbName))
                    command.Parameters.Add(new OracleParameter("owner", dbName));
                using (OracleDataReader dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        string foreignTableName = dr["TABLE_NAME"].ToString();
                        string foreignColName = dr["COLUMN_NAME"].ToString();
                        string primaryTableName = dr["R_TABLE_NAME"].ToString();
                        string primaryColName = dr["R_COLUMN_NAME"].ToString();
                        // Self-referencing keys, where a table points at itself, are dropped, so
                        // only links between two different tables are returned.
                        if (foreignTableName != primaryTableName)
                        {
                            links.Add(new DbLinkInfo(foreignTableName, primaryTableName, foreignColName, primaryColName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a map from table name to its column list; key columns are fetched first so each
        /// column can be flagged as it is read.
        /// </summary>
        protected override Dictionary<string, DbFieldInfoList> GetTableFieldsMap(string dbName, string schemaName)
        {
            Dictionary<string, List<string>> tableKeys = GetTableKeys(dbName, schemaName);

            // Three-slot restriction array for the "Columns" collection; slot 1 is left null and
            // so unrestricted.
            string[] restrictions = new string[3];

            if (!string.IsNullOrEmpty(dbName))
            {
                restrictions[0] = dbName;
            }
            if (!string.IsNullOrEmpty(dbName))
            {
                restrictions[2] = schemaName;
            }


            Dictionary<string, DbFieldInfoList> tablesFields = new Dictionary<string, DbFieldInfoList>();
            LogDebug("connection.GetSchema('Columns', restrictions)", restrictions);
            System.Data.DataTable dataTable = _connection.GetSchema("Columns", restrictions);
            foreach (System.Data.DataRow dr in dataTable.Rows)
            {
                string tableName = (string)dr["TABLE_NAME"];
                //add table to the list if doesn't exist
                if (!tablesFields.ContainsKey(tableName))
                {
                    tablesFields[tableName] = new DbFieldInfoList();
                }
                List<string> tableFieldList;
                // Tables with no key entry get an empty list, so IsKey comes out false for all
                // their columns.
                List<string> keyList = tableKeys.TryGetValue(tableName, out tableFieldList) ?
                    tableFieldList : new List<string>();

                var field = new DbFieldInfo();
                field.Name = (string)dr["COLUMN_NAME"];
                
                // Any NULLABLE value other than "N" counts as nullable.
                field.IsNullable = (string)dr["NULLABLE"] != "N";
                field.IsKey = keyList.Contains(field.Name);

                // Columns are read by position here: ordinal 5 is parsed as the size and ordinal 4
                // as the type name; an empty string leaves the default value, and a non-numeric
                // size makes long.Parse throw.
                object o = dr[5];
                if (o != null)
                {
                    string str = o.ToString();
                    if (str != "")
                        field.Size = long.Parse(str);
                }
                o = dr[4];
                if (o != null)
                {
                    string str = o.ToString();
                    if (str != "")
                        field.FieldType = GetDataTypeByOdpType(str);
                }

                tablesFields[tableName].Add(field);
            }

            return tablesFields;
        }

        /// <summary>
        /// Returns, for each table name, the columns that take part in primary ('P') or foreign
        /// ('R') constraints in ALL_CONSTRAINTS, so foreign-key columns are flagged as keys too.
        /// </summary>
        private Dictionary<string, List<string>> GetTableKeys(string dbName, string schemaName)
        {
            LogInfo("Getting the list if fields for DB: " + dbName);

            string sqlSimple = "SELECT cols.column_name field_name, cols.table_name table_name, cols.position, cons.status, cons.owner FROM all_constraints cons, all_cons_columns cols WHERE (cons.constraint_type = 'P' OR cons.constraint_type = 'R') AND cons.constraint_name = cols.constraint_name AND cons.owner = cols.owner";

            Dictionary<string, List<string>> tableKeys = new Dictionary<string, List<string>>();

            using (OracleCommand command = Connection.CreateCommand())
            {
                command.CommandText = sqlSimple;
                command.CommandType = CommandType.Text;
                using (OracleDataReader dr = command.ExecuteReader(CommandBehavior.Default))
                {
                    while (dr.Read())
                    {
                        string tableName = dr["TABLE_NAME"].ToString();
                        string fieldName = dr["FIELD_NAME"].ToString();



                        // Appends to the list for a known table or starts a new one: rows (ORDERS,
                        // ID) and (ORDERS, CUSTOMER_ID) give ORDERS → [ID, CUSTOMER_ID].
                        if (tableKeys.TryGetValue(tableName, out var keyList))
                        {
                            keyList.Add(fieldName);
                        }
                        else
                        {
                            tableKeys[tableName] = new List<string> { fieldName };
                        }
                    }
                }
            }
            return tableKeys;
        }



        #region get fields

        /// <summary>
        /// Describes the columns a query would return without fetching rows: SchemaOnly makes the
        /// reader return only metadata, which GetSchemaTable exposes one row per column.
        /// </summary>
        protected override void CoreGetFieldsBySQL(string sql, DbFieldInfoList fields)
        {
            fields.Clear();
            CheckConnection();

            LogInfo("Getting the list of fields from sql: " + sql);
            using (OracleCommand command = new OracleCommand(sql, _connection))
            {
                using (OracleDataReader dr = command.ExecuteReader(CommandBehavior.SchemaOnly))
                {
                    foreach (System.Data.DataRow row in dr.GetSchemaTable().Rows)
                    {
                        var field = new DbFieldInfo();
                        object o;
                        o = row["ColumnName"];
                        field.Name = o.ToString();

                        o = row["ColumnSize"];
                        // ColumnSize is unboxed directly as int, so the value stored in that cell
                        // must be a boxed int for this cast to succeed.
                        field.Size = o != null ? (int)o : 0;

                        o = row["DataType"];
                        // DataType holds the .NET type of the column; any failure while mapping
                        // it, including a failed cast, falls back to DataType.Unknown instead of
                        // aborting the whole field list.
                        try
                        {
                            field.FieldType = DataUtils.GetDataTypeBySystemType((System.Type)o);
                        }
                        catch
                        {
                            field.FieldType = DataType.Unknown;
                        }

                        fields.Add(field);

                    }
                }
            }
        }

        #endregion


        /// <summary>
        /// Matches the whole type name after upper-casing, so "varchar2" matches VARCHAR2, but a
        /// string with extra text such as "TIMESTAMP(6)" matches nothing and returns Unknown.
        /// </summary>
        private DataType GetDataTypeByOdpType(string odpDataType)
        {
            switch (odpDataType.ToUpper())
            {
                case PLS_SHORTINTEGER: return DataType.Int32;
                case PLS_INTEGER: return DataType.Int32;
                case PLS_LONGINTEGER: return DataType.Int64;
                // NUMBER and DECIMAL become Currency, while NUMERIC, DEC and the floating-point
                // names become Float.
                case PLS_DECIMAL: case PLS_NUMBER: return DataType.Currency;
                case PLS_NUMERIC: case PLS_DOUBLE: case PLS_DEC: case PLS_FLOAT: case PLS_DOUBLE_PRECISION: case PLS_REAL: return DataType.Float;
                case PLS_BOOLEAN: return DataType.Bool;
                case PLS_DATE: return DataType.DateTime;
                // TIMESTAMP becomes Time, while DATE becomes DateTime.
                case PLS_TIMESTAMP: return DataType.Time;
                case PLS_NCHAR: case PLS_CHAR: return DataType.String;
                case PLS_NVARCHAR2: case PLS_VARCHAR2: return DataType.String;
                // LONG maps to Memo; the large-object names BFILE, CLOB, NCLOB and BLOB all map to
                // Blob.
                case PLS_LONG: return DataType.Memo;
                case PLS_BFILE: case PLS_NCLOB: case PLS_CLOB: case PLS_BLOB: return DataType.Blob;
                default:
                    return DataType.Unknown;
            }
        }
        #endregion
    }
}
