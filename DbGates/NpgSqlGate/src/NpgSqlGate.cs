/*
 * Connects the EasyQuery gate layer to PostgreSQL through Npgsql: it holds one NpgsqlConnection
 * and reads databases, tables, views, columns, keys and foreign-key links from it. Metadata comes
 * from the ADO.NET GetSchema collections and from queries on information_schema, and each
 * PostgreSQL type name is turned into a DataType by one shared switch. The Core* methods fill
 * lists the caller supplies, clearing them first. GetTableFieldsMap first runs GetTableKeys and
 * reads it to the end, then opens its own column query and uses the key lists to mark key fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using EasyData;
using Korzh.EasyQuery.Db;
using Npgsql;
namespace Korzh.EasyQuery.DbGates
{
    public class NpgSqlGate : DbGate
    {
        #region DataTypes
        /// <summary>
        /// Each constant is compared exactly and case-sensitively in GetDataTypeByPostgreSqlType,
        /// so "bit(1)" matches only that literal text and a name carrying modifiers, such as
        /// "varchar(10)", maps to Unknown.
        /// </summary>
        const string BOOLEAN = "boolean";
        const string BOOL = "bool";
        const string BIT = "bit(1)";
        const string TINYINT = "tinyint";
        const string SMALLINT = "smallint";
        const string INT2 = "int2";
        const string INTEGER = "integer";
        const string INT4 = "int4";
        const string BIGINT = "bigint";
        const string MEDIUMINT = "mediumint";
        const string INT8 = "int8";
        const string FLOAT = "float";
        const string DOUBLE = "double precision";
        const string REAL = "real";
        const string DECIMAL = "decimal";
        const string NUMERIC = "numeric";
        const string CHAR = "char";
        const string VARCHAR = "varchar";
        const string CHARVARING = "character varying";
        const string TINYTEXT = "tinytext";
        const string TEXT = "text";
        const string MEDIUMTEXT = "mediumtext";
        const string LONGTEXT = "longtext";
        const string TINYBLOB = "tinyblob";
        const string BLOB = "blob";
        const string MEDIUMBLOB = "mediumblob";
        const string LONGBLOB = "longblob";
        const string BYTEA = "bytea";
        const string BITN = "bit(n)";
        const string BITVARYING = "bitvarying";
        const string VARBIT = "varbit";
        const string DATE = "date";
        const string TIME = "time";
        const string DATETIME = "datetime";
        const string DATETIMEOFFSET = "time with time zone";
        const string TIMESTAMP = "timestamp";

        private const string TIMESTAMPWITHOUTTIMESOZE = "timestamp without time zone";
        const string TIMESTAMPZ = "timestamp with time zone";

        const string UUID = "uuid";
        #endregion DataTypes
        
        public override string GetName()
        {
            return "PostgreSQL (NpgSql)";
        }

        /// <summary>
        /// Short identifier for this gate, separate from the display name returned by GetName.
        /// </summary>
        public override string GetGateId()
        {
            return "NPGSQL";
        }

        public override string GetSqlDialect() => "PostgreSQL";

        #region Connection Members
        /// <summary>
        /// Gets the connection.
        /// </summary>
        /// <value>The connection.</value>
        public NpgsqlConnection Connection { get; private set; }
        
        /// <summary>
        /// Hands the typed Connection to the base class as a plain DbConnection.
        /// </summary>
        protected override DbConnection GetConnection()
        {
            return Connection;
        }
        
        /// <summary>
        /// Accepts only an NpgsqlConnection and copies its connection string so ConnectionString
        /// matches the connection in use; any other type throws and leaves the current Connection
        /// as it was.
        /// </summary>
        protected override void SetConnection(DbConnection connection)
        {
            if (connection is NpgsqlConnection npgSqlConnection)
            {
                Connection = npgSqlConnection;
                ConnectionString = Connection.ConnectionString;
            }
            else
                throw new DbGateException($"The connection must be of type {typeof(NpgsqlConnection)}");
        }
        
        /// <summary>
        /// Static, so callers can get the provider's connection type without creating a gate.
        /// </summary>
        public static Type ConnectionType => typeof(NpgsqlConnection);
        
        /// <summary>
        /// Checks that a connection object exists; setting Connected then opens it.
        /// </summary>
        protected override void CoreCheckConnection()
        {
            // Only checks that an object exists; the connection's state and connection string are
            // not examined here.
            if (Connection == null)
            {
                throw new DbGateException("Connection is null");
            }
            Connected = true;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Starts with an empty NpgsqlConnection, so Connection is never null before SetConnection
        /// replaces it and CoreCheckConnection passes even with no connection string.
        /// </summary>
        public NpgSqlGate()
        {
            Connection = new NpgsqlConnection();
        }
        #endregion

        public override FormatType GetFormatType()
        {
            return FormatType.PostgreSql;
        }

        /// <summary>
        /// Key name the base class uses for the user id in a connection string; GetPwdName below
        /// supplies the password key the same way.
        /// </summary>
        protected override string GetUidName()
        {
            return "UID";
        }

        protected override string GetPwdName()
        {
            return "PWD";
        }

        #region GetSchema methods

        /// <summary>
        /// Clears the list, then adds one DbInfo for each row of the "Databases" schema collection,
        /// read from its database_name column.
        /// </summary>
        protected override void CoreGetDatabases(DbInfoList databases)
        {
            databases.Clear();

            LogInfo("Getting the list of databases for connection: " + Connection?.Host);
            LogDebug("Connection.GetSchema('Databases')");

            var schemaTable = Connection.GetSchema("Databases");
            foreach (DataRow row in schemaTable.Rows)
            {
                var dbName = row["database_name"];
                if (dbName != null)
                    databases.Add(new DbInfo(dbName.ToString()));
            }
        }

        /// <summary>
        /// Index 0 of the restriction array filters by catalog and index 1 by schema; index 2, the
        /// table name, stays null, so the table name is not restricted.
        /// </summary>
        protected override void CoreGetTables(string dbName, string schemaName, DbTableInfoList tables)
        {
            tables.Clear();
            CoreCheckConnection();

            var restrictions = new string[3];
            if (dbName != null && dbName != "")
                restrictions[0] = dbName;

            if (schemaName != null && schemaName != "")
                restrictions[1] = schemaName;
            else
                restrictions[1] = "";


            LogInfo("Getting the list of tables for database: " + dbName);
            LogDebug("connection.GetSchema('Tables', restrictions)");

            var schemaTable = Connection.GetSchema("Tables", restrictions);
            foreach (DataRow row in schemaTable.Rows)
            {
                // The dbName and schemaName parameters are reused here as per-row variables; the
                // restriction array was already built, so overwriting them does not change the
                // query.
                dbName = (string)row["TABLE_CATALOG"];
                schemaName = (string)row["TABLE_SCHEMA"];
                // Drops system schemas: "information_schema" and any name beginning with "pg_",
                // such as "pg_catalog", are skipped, while "public" is kept, and so is a row with
                // an empty schema.
                if (string.IsNullOrEmpty(schemaName) || (schemaName != "information_schema" && !schemaName.StartsWith("pg_")))
                {
                    var tableName = (string)row["TABLE_NAME"];
                    tables.Add(new DbTableInfo(dbName, schemaName, tableName, false));
                }

            }
            LogDebug("connection.GetSchema('Views', restrictions)");

            // Views use the same restrictions and are added with the final flag set to true; this
            // loop has no schema filter.
            schemaTable = Connection.GetSchema("Views", restrictions);
            foreach (DataRow row in schemaTable.Rows)
            {
                dbName = (string)row["TABLE_CATALOG"];
                schemaName = (string)row["TABLE_SCHEMA"];
                var tableName = (string)row["TABLE_NAME"];
                tables.Add(new DbTableInfo(dbName, schemaName, tableName, true));
            }
        }

        /// <summary>
        /// Builds a map from table name to its field list with one query over
        /// information_schema.columns for the whole schema. GetTableKeys runs first and its reader
        /// is disposed before this command opens its own reader on the same connection.
        /// </summary>
        protected override Dictionary<string, DbFieldInfoList> GetTableFieldsMap(string dbName, string schemaName)
        {
            //getting primary keys and columns for tables
            var keys = GetTableKeys(dbName, schemaName);

            var sql = "SELECT table_name, column_name, character_maximum_length, data_type, is_nullable FROM information_schema.columns " +
                      "WHERE table_catalog= @dbName";
            // An empty schema name becomes the literal 'public' in the SQL text, and the
            // @schemaName parameter is added only when the text uses it.
            if (!String.IsNullOrEmpty(schemaName))
                sql += " AND table_schema= @schemaName";
            else
                sql += " AND table_schema= 'public'";
            sql += " ORDER BY table_name;";


            LogDebug("SQL: " + sql);

            var filedMap = new Dictionary<string, DbFieldInfoList>();

            using (var command = this.Connection.CreateCommand())
            {
                command.CommandText = sql;
                command.CommandType = CommandType.Text;
                // A null database name is bound as an empty string, not as null.
                command.Parameters.AddWithValue("dbName", dbName ?? "");
                if (!String.IsNullOrEmpty(schemaName))
                    command.Parameters.AddWithValue("schemaName", schemaName);
                using (var reader = command.ExecuteReader(CommandBehavior.Default))
                {
                    while (reader.Read())
                    {
                        var tableName = reader["table_name"].ToString();
                        // Rows are ordered by table_name, so the columns of one table arrive
                        // together; a table's list is created the first time its name is seen.
                        // Column order within a table is not set by the ORDER BY.
                        if (!filedMap.ContainsKey(tableName))
                            filedMap[tableName] = new DbFieldInfoList();

                        List<string> tableKeys;
                        // A table missing from the key map gets an empty list, so Exists returns
                        // false for all of its columns.
                        tableKeys = keys.TryGetValue(tableName, out var tableKeyList) ? tableKeyList : new List<string>();

                        var field = new DbFieldInfo();
                        field.Name = reader["column_name"].ToString();
                        // A column is marked as a key if it belongs to any PRIMARY KEY or FOREIGN
                        // KEY constraint found by GetTableKeys, matched by table name only.
                        field.IsKey = tableKeys.Exists(item => item == field.Name);
                        field.IsNullable = reader["is_nullable"].ToString().ToUpper() == "YES";
                        // character_maximum_length is NULL for non-character types; the DBNull
                        // value passes the null check but its ToString is "", so Size stays unset.
                        // Sizes above 65535 become 0, so varchar(100000) gives Size 0 and
                        // varchar(50) gives 50.
                        var val = reader["character_maximum_length"];
                        if (val != null)
                        {
                            var strVal = val.ToString();
                            if (strVal != "")
                                field.Size = long.Parse(strVal);
                            if (field.Size > 65535)
                                field.Size = 0;
                        }
                        val = reader["data_type"];
                        if (val != null)
                        {
                            var strVal = val.ToString();
                            if (strVal != "")
                                field.FieldType = GetDataTypeByPostgreSqlType(strVal);
                        }

                        filedMap[tableName].Add(field);
                    }
                }
            }

            return filedMap;
        }

        /// <summary>
        /// Returns a map from table name to the column names that take part in PRIMARY KEY or
        /// FOREIGN KEY constraints. Because of the LEFT JOINs, tables with no such constraint still
        /// return rows whose column_name is NULL, and these are stored as "". DISTINCT keeps
        /// constraint_name, so a column in both a primary and a foreign key appears twice, which
        /// does not affect the Exists check in the caller.
        /// </summary>
        private Dictionary<string, List<string>> GetTableKeys(string dbName, string schemaName)
        {
            LogInfo("Get list of fields for tables in DB: " + dbName);
            var sql = @" SELECT DISTINCT  t.table_catalog,
                             t.table_schema,
                             t.table_name as table_name,
                             kcu.constraint_name,
                             kcu.column_name as column_name,
                             kcu.ordinal_position
                             FROM INFORMATION_SCHEMA.TABLES t
                             LEFT JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
                                  ON tc.table_catalog = t.table_catalog
                                  AND tc.table_schema = t.table_schema
                                  AND tc.table_name = t.table_name
                                  AND (tc.constraint_type = 'PRIMARY KEY'
                                  OR tc.constraint_type = 'FOREIGN KEY')
                             LEFT JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu
                             ON kcu.table_catalog = tc.table_catalog
                             AND kcu.table_schema = tc.table_schema
                             AND kcu.table_name = tc.table_name
                             AND kcu.constraint_name = tc.constraint_name
                             AND t.table_catalog = @dbName AND t.table_schema = @schemaName" +
                       @" ORDER BY t.table_catalog,
                             t.table_schema,
                             t.table_name,
                             kcu.constraint_name,
                             kcu.ordinal_position;";

            LogDebug("Sql for keys: " + sql);

            var keys = new Dictionary<string, List<string>>();

            using (var command = this.Connection.CreateCommand())
            {
                command.CommandText = sql;
                command.CommandType = CommandType.Text;
                command.Parameters.AddWithValue("dbName", dbName ?? "");
                // Same fallback as GetTableFieldsMap: a missing schema name means "public".
                command.Parameters.AddWithValue("schemaName", !string.IsNullOrEmpty(schemaName) ? schemaName : "public");
                using (var reader = command.ExecuteReader(CommandBehavior.Default))
                {
                    while (reader.Read())
                    {
                        var keyTableName = reader["table_name"].ToString();
                        var keyColumnName = reader["column_name"].ToString();

                        // Names are added in reader order, that is, by constraint name and then
                        // ordinal position within each table.
                        if (keys.TryGetValue(keyTableName, out var listKeys))
                            listKeys.Add(keyColumnName);
                        else
                            keys[keyTableName] = new List<string> { keyColumnName };
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Runs the caller's SQL unchanged with SchemaOnly, so only column metadata comes back, and
        /// builds one field per row of the schema table. Name, size and type come from the
        /// ColumnName, ColumnSize and DataTypeName columns.
        /// </summary>
        protected override void CoreGetFieldsBySQL(string sql, DbFieldInfoList fields)
        {
            fields.Clear();
            CoreCheckConnection();

            using (var cmd = new NpgsqlCommand(sql, Connection))
            using (var reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly))
            {
                LogInfo("Getting the list of fields by sql: " + sql);
                LogDebug("reader.GetSchemaTable()");

                var schemaTable = reader.GetSchemaTable();
                foreach (DataRow row in schemaTable.Rows)
                {
                    var field = new DbFieldInfo();
                    field.Name = (string)row["ColumnName"];
                    // Uses the same rules as the information_schema path: an empty value leaves
                    // Size unset and anything above 65535 becomes 0. Here the value is parsed as
                    // int, not long.
                    var val = row["ColumnSize"];
                    if (val != null)
                    {
                        var strVal = val.ToString();
                        if (strVal != "")
                            field.Size = int.Parse(strVal);
                        if (field.Size > 65535)
                            field.Size = 0;
                    }
                    // The provider's type name goes through the same switch, so any name not
                    // listed there gives Unknown.
                    val = row["DataTypeName"];
                    if (val != null)
                    {
                        var strVal = val.ToString();
                        if (strVal != "")
                            field.FieldType = GetDataTypeByPostgreSqlType(strVal);
                    }

                    fields.Add(field);
                }
            }
        }

        /// <summary>
        /// Reads all FOREIGN KEY constraints of one catalog and schema in a single query, joining
        /// the three views on constraint_name. In each row, table_name and column_name belong to
        /// the table that declares the constraint, and the foreign_* columns name the table it
        /// references. They are passed to DbLinkInfo in that order as the pk and fk names.
        /// </summary>
        protected override void CoreGetLinks(string dbName, string schemaName, DbLinkInfoList links)
        {
            links.Clear();
            CoreCheckConnection();

            var sql = @"SELECT
                    tc.table_name, kcu.column_name, 
                    ccu.table_name AS foreign_table_name,
                    ccu.column_name AS foreign_column_name 
                FROM 
                    information_schema.table_constraints AS tc 
                    JOIN information_schema.key_column_usage AS kcu ON tc.constraint_name = kcu.constraint_name
                    JOIN information_schema.constraint_column_usage AS ccu ON ccu.constraint_name = tc.constraint_name
                WHERE constraint_type = 'FOREIGN KEY'" +
                      " AND tc.table_catalog = @dbName AND tc.table_schema = @schemaName";

            LogInfo("Getting the list of links for database: " + dbName);
            LogDebug("SQL: " + sql);

            using (var command = Connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("dbName", dbName ?? "");
                // The schema falls back to "public", the same as in the field and key queries.
                command.Parameters.AddWithValue("schemaName", !string.IsNullOrEmpty(schemaName) ? schemaName : "public");
                using (var reader = command.ExecuteReader(CommandBehavior.Default))
                {
                    while (reader.Read())
                    {
                        var pkTableName = reader["table_name"].ToString();
                        var pkColumnName = reader["column_name"].ToString();
                        var fkTableName = reader["foreign_table_name"].ToString();
                        var fkColumnName = reader["foreign_column_name"].ToString();
                        // Self-references are skipped: a constraint from employees.manager_id to
                        // employees.id adds no link.
                        if (pkTableName != fkTableName)
                        {
                            links.Add(new DbLinkInfo(pkTableName, fkTableName, pkColumnName, fkColumnName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a type name by exact match and returns Unknown for anything not listed. For
        /// example, "smallint" gives Word, "numeric" gives Float, "time" gives Time, and "time with
        /// time zone" gives DateTime.
        /// </summary>
        private DataType GetDataTypeByPostgreSqlType(string postgresType)
        {
            switch (postgresType)
            {
                case UUID:
                    return DataType.Guid;
                case BOOL:
                case BIT:
                case BOOLEAN:
                    return DataType.Bool;

                // 16-bit integer names all map to Word.
                case SMALLINT:
                case TINYINT:
                case INT2:
                    return DataType.Word;
                case INTEGER:
                case INT4:
                    return DataType.Int32;
                case BIGINT:
                case INT8:
                case MEDIUMINT:
                    return DataType.Int64;

                // Floating-point and exact numeric types both map to Float, so a numeric's
                // precision and scale are not kept in the field type.
                case REAL:
                case DOUBLE:
                case DECIMAL:
                case NUMERIC:
                case FLOAT:
                    return DataType.Float;

                case CHAR:
                case TINYTEXT:
                case TEXT:
                case VARCHAR:
                case CHARVARING:
                    return DataType.String;

                // Only these long text names map to Memo; "text" itself maps to String above.
                case LONGTEXT:
                case MEDIUMTEXT:
                    return DataType.Memo;

                // Binary types and variable-length bit strings map to Blob, but the single bit(1)
                // maps to Bool.
                case TINYBLOB:
                case BLOB:
                case MEDIUMBLOB:
                case LONGBLOB:
                case BYTEA:
                case BITN:
                case BITVARYING:
                case VARBIT:
                    return DataType.Blob;

                case DATE:
                    return DataType.Date;
                case TIME:
                    return DataType.Time;
                // Timestamps with or without a time zone, and "time with time zone", all map to
                // DateTime.
                case DATETIME:
                case TIMESTAMP:
                case TIMESTAMPZ:
                case DATETIMEOFFSET:
                case TIMESTAMPWITHOUTTIMESOZE:
                    return DataType.DateTime;
                default:
                    return DataType.Unknown;
            }
        }
        #endregion

        #region DataAdapter methods
        /// <summary>
        /// Returns NpgsqlDataAdapter instance
        /// </summary>
        /// <param name="sqlText"></param>
        /// <returns></returns>
        public override DbDataAdapter GetDataAdapter(string sqlText)
        {
            // The adapter runs the given SQL unchanged on this gate's Connection.
            return new NpgsqlDataAdapter(sqlText, this.Connection);
        }
        #endregion
    }
}
