/*
 * Connects the EasyQuery gate layer to MySQL through a MySqlConnection and reads database
 * structure from it: databases, tables and views, columns with key and nullability flags, the
 * columns of an arbitrary SQL result, and foreign-key links. An instance starts with an empty
 * connection. SetConnection replaces it and copies its connection string, and CoreCheckConnection
 * sets Connected before the table, SQL-field and link readers query it. Most reads use GetSchema
 * collections, while foreign keys come from INFORMATION_SCHEMA.key_column_usage queried with a
 * @dbName parameter. GetTableFieldsMap fetches the foreign-key map first, uses it to flag each
 * column, and maps MySQL type names to DataType through GetDataTypeByMySqlType.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using MySql.Data.MySqlClient;

using EasyData;
using Korzh.EasyQuery.Db;

namespace Korzh.EasyQuery.DbGates {
    /// <summary>
    /// MySQL-specific gate that supplies the DbGate overrides for connection handling and structure
    /// reading.
    /// </summary>
    public class MySqlGate : DbGate {

        /// <summary>
        /// Holds the one connection every query in this class runs on. The constructor fills it
        /// with a new MySqlConnection, and SetConnection replaces it.
        /// </summary>
        private MySqlConnection _connection = null;

        /// <summary>
        /// Lower-case MySQL type names matched exactly and case-sensitively by the switch in
        /// GetDataTypeByMySqlType. A name in another case, such as "INT", falls through to
        /// DataType.Unknown.
        /// </summary>
        private const string TINYINT = "tinyint";
        private const string SMALLINT = "smallint";
        private const string MEDIUMINT = "mediumint";
        private const string INT = "int";
        private const string BIGINT = "bigint";
        private const string FLOAT = "float";
        private const string DOUBLE = "double";
        private const string REAL = "real";
        private const string DECIMAL = "decimal";
        private const string NUMERIC = "numeric";
        private const string CHAR = "char";
        private const string VARCHAR = "varchar";
        private const string TINYTEXT = "tinytext";
        private const string TEXT = "text";
        private const string MEDIUMTEXT = "mediumtext";
        private const string LONGTEXT = "longtext";
        private const string TINYBLOB = "tinyblob";
        private const string BLOB = "blob";
        private const string MEDIUMBLOB = "mediumblob";
        private const string LONGBLOB = "longblob";
        private const string DATE = "date";
        private const string TIME = "time";
        private const string DATETIME = "datetime";
        private const string TIMESTAMP = "timestamp";
        private const string SET = "set";
        private const string GEOMETRY = "geometry";
        private const string POINT = "point";
        private const string LINESTRING = "linestring";
        private const string POLYGON = "polygon";
        private const string GEOMETRYCOLLECTION = "geometrycollection";
        private const string MULTIPOINT = "multipoint";
        private const string MULTILINESTRING = "multilinestring";
        private const string MULTIPOLYGON = "multipolygon";

        /// <summary>
        /// Static, so the gate type can be registered without creating an instance.
        /// </summary>
        public static void Register() {
            DbGate.Register(typeof(MySqlGate));
        }

        public override string GetName() {
            return "MySQL";
        }

        /// <summary>
        /// The gate id and the dialect are both "MYSQL", while GetName returns the display form
        /// "MySQL".
        /// </summary>
        public override string GetGateId() {
            return "MYSQL";
        }

        public override string GetSqlDialect() {
            return "MYSQL";
        }

        public MySqlConnection Connection {
            get {
                return _connection;
            }
        }

        protected override DbConnection GetConnection() {
            return _connection;
        }

        /// <summary>
        /// Accepts only a MySqlConnection. A null or any other DbConnection fails the pattern match
        /// and throws DbGateException naming the expected type. On success the gate's
        /// ConnectionString is copied from the new connection so the two agree.
        /// </summary>
        protected override void SetConnection(DbConnection connection) { 
            if(connection is MySqlConnection conn) {
                this._connection = conn;
                this.ConnectionString = this.Connection.ConnectionString;
                return;
            }
            throw new DbGateException(string.Format("The connection must be of type {0}", typeof(MySqlConnection)));
        }

        public static Type ConnectionType {
            get {
                return typeof(MySqlConnection);
            }
        }

        /// <summary>
        /// Throws if no connection is held, then ensures it is connected. The table, SQL-field and
        /// link readers call it before querying.
        /// </summary>
        protected override void CoreCheckConnection() {

            if (_connection == null) {
                throw new DbGateException("Connection is null");
            }

            // Setting Connected opens the connection if it is not open yet.
            this.Connected = true;
        }

        /// <summary>
        /// Starts with an unconfigured MySqlConnection, so _connection is not null before
        /// SetConnection is called.
        /// </summary>
        public MySqlGate() {
            _connection = new MySqlConnection();
        }

        public override FormatType GetFormatType() {
            return FormatType.MySql;
        }

        /// <summary>
        /// Key name returned for the user id setting, paired with "PWD" below for the password.
        /// </summary>
        protected override string GetUidName() {
            return "UID";
        }

        protected override string GetPwdName() {
            return "PWD";
        }

        #region Gets the structure of DB when setting up a project

        /// <summary>
        /// Empties the list, then adds one DbInfo for each row of the "Databases" schema
        /// collection, named by its database_name column.
        /// </summary>
        protected override void CoreGetDatabases(DbInfoList databases) {

            databases.Clear();

            LogInfo("Getting the list of databases for connection: " + ConnectionString);

            LogDebug("Connection.GetSchema('Databases')");

            foreach (DataRow dr in _connection.GetSchema("Databases").Rows) {
                string dbName = (string)dr["database_name"];
                if (dbName != null) {
                    databases.Add(new DbInfo(dbName));
                }
            }

        }

        /// <summary>
        /// Fills tables with base tables first and views second. Each entry is tagged with dbName
        /// and an empty schema, and the last constructor argument is false for tables and true for
        /// views.
        /// </summary>
        protected override void CoreGetTables(string dbName, string schemaName, DbTableInfoList tables) {
            tables.Clear();
            CoreCheckConnection();

            if (string.IsNullOrEmpty(dbName)) {
                // An empty dbName falls back to the connection's current database, so both the
                // restriction below and each DbTableInfo use that name.
                dbName = this.Connection.Database;
            }

            // Null entries in a GetSchema restriction array mean no filter. schemaName goes in
            // slot 0 and dbName in slot 1, and the third slot stays unfiltered.
            var restrs = new string[3];
            if (!string.IsNullOrEmpty(schemaName)) {
                restrs[0] = schemaName;
            }
            if (!string.IsNullOrEmpty(dbName)) {
                restrs[1] = dbName;
            }

            LogInfo("Getting the list of tables and views for database: " + dbName);

            foreach (DataRow dr in _connection.GetSchema("Tables", restrs).Rows) {
                var fldName = (string)dr["table_name"];
                // Lower-cased first, so a type reported as "BASE TABLE" still matches the
                // comparison below.
                var fldType = ((string)dr["table_type"]).ToLowerInvariant();
                // Rows are kept only if their table type is a base table. Views are read in the
                // pass below, and system views and other kinds are skipped.
                if (fldType == "base table") {
                    tables.Add(new DbTableInfo(dbName, "", fldName, false));
                }
            }
            // Views are read through the "Views" collection after the "Tables" pass, which skips
            // them, so each view appears once.
            foreach (DataRow dr in _connection.GetSchema("Views", restrs).Rows) {
                string fldName = (string)dr["table_name"];
                tables.Add(new DbTableInfo(dbName, "", fldName, true));
            }
        }

        /// <summary>
        /// Returns the lists of all fields in the database grouped by table name
        /// </summary>
        /// <param name="dbName">database name</param>
        /// <param name="schemaName">schema name</param>
        /// <returns>Lists of DbFieldInfo objects where key is the table name</returns>
        protected override Dictionary<string, DbFieldInfoList> GetTableFieldsMap(string dbName, string schemaName) {
            // Builds a map from table name to that table's column list. The foreign-key map is
            // read first so each column can be flagged as it is read. Both queries run on
            // _connection as it stands, so it must already be open.
            LogInfo("Getting list of fields for DB: " + dbName);

            var fkMap = GetTableForeignKeys(dbName, schemaName);

            var result = new Dictionary<string, DbFieldInfoList>();
            // Four restriction slots for the "Columns" collection. As with tables, null entries
            // leave that level unfiltered.
            string[] restrs = new string[4];
            if (!string.IsNullOrEmpty(schemaName)) {
                restrs[0] = schemaName;
            }
            if (!string.IsNullOrEmpty(dbName)) {
                restrs[1] = dbName;
            }
            foreach (DataRow reader in _connection.GetSchema("Columns", restrs).Rows) {
                var tableName = reader["table_name"].ToString();
                // The if governs only the assignment. The braced block below runs for every column
                // row, so a table's list is created on its first column and reused for the rest.
                if (!result.ContainsKey(tableName))
                    result[tableName] = new DbFieldInfoList();
                {
                    // Tables with no foreign keys get an empty list, so every column in them ends
                    // up with IsForeignKey false.
                    var currentFkList = fkMap.TryGetValue(tableName, out var fkList) ? fkList : new List<string>();

                    var field = new DbFieldInfo();
                    field.Name = reader["column_name"].ToString();
                    field.IsPrimaryKey = reader["column_key"].ToString() == "PRI";
                    // Exact, case-sensitive comparison of column names. IsKey below is true when
                    // either key flag is set.
                    field.IsForeignKey = currentFkList.Exists(fk => fk == field.Name);
                    field.IsKey = (field.IsPrimaryKey || field.IsForeignKey);

                    // A DBNull value is not null, so this check passes. DBNull's ToString is
                    // empty, which differs from "YES", so such a column gets IsNullable false.
                    var flag = reader["is_nullable"];
                    if (flag != null) {
                        field.IsNullable = string.Compare(flag.ToString().ToUpper(), "YES", true) == 0;
                    }

                    // For columns without a character length the value is DBNull, whose ToString
                    // is empty, so Size keeps its default. Lengths above 65535 are reset to 0: for
                    // example 16777215 becomes 0, while 255 stays 255.
                    var size = reader["character_maximum_length"];
                    if (size != null) {
                        var s = size.ToString();
                        if (s != "") {
                            field.Size = long.Parse(s);
                        }
                        if (field.Size > 65535) {
                            field.Size = 0;
                        }
                    }
                    var type = reader["data_type"];
                    if (type != null) {
                        var t = type.ToString();
                        if (t != "") {
                            // An empty data_type leaves FieldType at its default. Any other name
                            // outside the switch maps to DataType.Unknown.
                            field.FieldType = GetDataTypeByMySqlType(t);
                        }
                    }

                    result[tableName].Add(field);

                }
            }

            return result;
        }

        /// <summary>
        /// Returns list of foreign keys per table. 
        /// </summary>
        /// <param name="dbName">database name</param>
        /// <param name="schemaName">schema name</param>
        /// <returns>list of foreign keys per table</returns>
        private Dictionary<string, List<string>> GetTableForeignKeys(string dbName, string schemaName) {
            // Selects, for one schema, every key column that references another table and is not
            // part of the PRIMARY constraint. The rows are grouped below by their owning table.
            var fkTableSql = @"SELECT column_name, table_name  FROM INFORMATION_SCHEMA.key_column_usage 
                    WHERE TABLE_SCHEMA = @dbName AND CONSTRAINT_NAME <>'PRIMARY' AND REFERENCED_TABLE_NAME IS NOT null;";

            LogDebug("SQL for the foreign keys: " + fkTableSql);

            var result = new Dictionary<string, List<string>>();
            using (MySqlCommand cmd = _connection.CreateCommand()) {
                cmd.CommandText = fkTableSql;
                cmd.CommandType = CommandType.Text;
                // A null dbName is bound as an empty string and compared to TABLE_SCHEMA as that
                // value.
                cmd.Parameters.AddWithValue("@dbName", dbName ?? "");
                using (MySqlDataReader reader = cmd.ExecuteReader()) {
                    while (reader.Read()) {
                        var tableName = reader["table_name"].ToString();
                        var colName = reader["column_name"].ToString();

                        // A table with several foreign-key columns collects them all in one list.
                        // For example, rows (orders, customer_id) and (orders, shop_id) yield
                        // orders -> [customer_id, shop_id].
                        if (result.TryGetValue(tableName, out List<string> fkList)) {
                            fkList.Add(colName);
                        }
                        else {
                            result[tableName] = new List<string> { colName };
                        }
                    }
                    return result;
                }
            }
        }

        ///<summary>Given an sql statement returns its field info list.</summary>
        ///<param name="sql">provided sql statement</param>
        ///<param name="fields">output list</param>
        protected override void CoreGetFieldsBySQL(string sql, DbFieldInfoList fields) {
            // Runs the given SQL with CommandBehavior.SchemaOnly, so the reader returns column
            // metadata without data rows. Each field's DataType comes from the column's .NET type,
            // not from MySQL type names.
            fields.Clear();
            CoreCheckConnection();

            LogInfo("Get list of fields by sql: " + sql);
            LogDebug("dataReader.GetSchemaTable()");
            using (MySqlCommand cmd = new MySqlCommand(sql, _connection)) {
                using (MySqlDataReader dataReader = cmd.ExecuteReader(CommandBehavior.SchemaOnly)) {
                    foreach (DataRow row in dataReader.GetSchemaTable().Rows) {
                        var field = new DbFieldInfo();
                        field.Name = (string)row["ColumnName"];
                        var value = row["ColumnSize"];
                        // ColumnSize may be DBNull, which gives Size 0. Otherwise the value is
                        // unboxed as int.
                        field.Size = value.GetType() != typeof(DBNull) ? (int)row["ColumnSize"] : 0;
                        value = row["DataType"];
                        field.FieldType = DataUtils.GetDataTypeBySystemType((Type)value);
                        fields.Add(field);
                    }
                    return;
                }

            }
        }

        /// <summary>
        /// Adds one DbLinkInfo per referencing column whose referenced table lies in dbName, in
        /// table-name then column-name order. A foreign key spanning two columns therefore produces
        /// two links.
        /// </summary>
        protected override void CoreGetLinks(string dbName, string schemaName, DbLinkInfoList links) {
            links.Clear();
            CoreCheckConnection();

            if (string.IsNullOrEmpty(dbName)) {
                dbName = this.Connection.Database;
            }

            LogInfo("Getting the list of links for database: " + dbName);

            string sqlFKColumns = @"SELECT table_name,  column_name, referenced_table_name,  referenced_column_name  
                    FROM INFORMATION_SCHEMA.key_column_usage 
                    WHERE referenced_table_schema = @dbName 
                    AND referenced_table_name IS NOT NULL 
                    ORDER BY table_name, column_name;";

            using (MySqlCommand cmd = _connection.CreateCommand()) {
                cmd.CommandText = sqlFKColumns;
                // The parameter is bound to dbName, which falls back to the connection's own
                // database when no name was passed in.
                cmd.Parameters.AddWithValue("@dbName", dbName ?? "");

                LogDebug("SQL: " + cmd.CommandText);

                using (MySqlDataReader reader = cmd.ExecuteReader()) {
                    while (reader.Read()) {
                        var tableName = reader["table_name"].ToString();
                        var colName = reader["column_name"].ToString();
                        var fkTableName = reader["referenced_table_name"].ToString();
                        var fkColName = reader["referenced_column_name"].ToString();
                        // Self-references are skipped. For example, employees.manager_id pointing
                        // to employees.id adds no link.
                        if (tableName != fkTableName) {
                            links.Add(new DbLinkInfo(tableName, fkTableName, colName, fkColName));
                        }
                    }

                    return;
                }
            }
        }

        #endregion

        /// <summary>
        /// Maps a MySQL data_type name to DataType. tinyint and smallint map to Word, int to Int32,
        /// and mediumint, bigint and set to Int64. decimal and numeric share Float with the
        /// floating-point types. Any name not listed, such as enum or json, returns
        /// DataType.Unknown.
        /// </summary>
        private DataType GetDataTypeByMySqlType(string mysqltype) {
            switch (mysqltype) {
                // Integer numbers, exact
                case TINYINT:
                case SMALLINT: {
                        return DataType.Word;
                    }
                    // Integer numbers, exact
                case INT: {
                        return DataType.Int32;
                    }
                case SET:
                case BIGINT:
                case MEDIUMINT: {
                        return DataType.Int64;
                    }
                // Float numbers
                case DECIMAL:
                case NUMERIC:
                case DOUBLE:
                case FLOAT:
                case REAL: {
                        return DataType.Float;
                    }
                // Chars
                case VARCHAR:
                case CHAR: {
                        return DataType.String;
                    }
                case TINYTEXT:
                case LONGTEXT:
                case TEXT:
                case MEDIUMTEXT: {
                        return DataType.Memo;
                    }
                case TINYBLOB:
                case LONGBLOB:
                case BLOB:
                case MEDIUMBLOB: {
                        return DataType.Blob;
                    }
                // Date & Time
                case DATE: {
                        return DataType.Date;
                    }
                case TIME: {
                        return DataType.Time;
                    }
                case DATETIME: {
                        return DataType.DateTime;
                    }
                // timestamp gets the same DataType as datetime.
                case TIMESTAMP: {
                        return DataType.DateTime;
                    }
                // Other
                case POLYGON:
                case GEOMETRY:
                case POINT:
                case LINESTRING:
                case MULTIPOINT:
                case GEOMETRYCOLLECTION:
                case MULTILINESTRING:
                case MULTIPOLYGON: {
                        return DataType.Geometry;
                    }
                default: {
                        return DataType.Unknown;
                    }
            }
        }

    }
}
