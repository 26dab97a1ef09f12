/*
 * Reads SQL Server's catalog for model building through one SqlConnection: database names from
 * sys.databases, and tables, views, columns, keys and foreign-key links from the
 * INFORMATION_SCHEMA views. Each catalog method clears its output list, calls CoreCheckConnection,
 * then runs its query through Select, which buffers every row as an object array. A non-empty
 * schema name adds a WHERE clause on @schema, which Select binds; otherwise every schema is read.
 * GetTableFieldsMap reads the key columns first, so that each column row can be matched to them by
 * a "table.column" string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

using EasyData;

using Korzh.EasyQuery.Db;

namespace Korzh.EasyQuery.DbGates
{
    /// <summary>
    /// Database Gate for MS SQL Server (System.Data.SqlClient).
    /// </summary>
    public class SqlServerGate : DbGate
    {
        /// <summary>
        /// The connection every query runs on; SetConnection replaces it and also copies its
        /// connection string into the gate.
        /// </summary>
        private SqlConnection _connection;

        public static void Register()
        {
            DbGate.Register(typeof(SqlServerGate));
        }

        public static Type ConnectionType => typeof(SqlConnection);

        public SqlServerGate()
        {
            _connection = new SqlConnection();
        }

        public override string GetName()
        {
            return "MS SQL Server (native)";
        }

        public override string GetGateId()
        {
            return "SqlServer";
        }

        public override string GetSqlDialect()
        {
            return "SQL Server";
        }

        public override FormatType GetFormatType()
        {
            return FormatType.MsSqlServer;
        }

        protected override DbConnection GetConnection()
        {
            return _connection;
        }

        /// <summary>
        /// Any other DbConnection type is rejected with DbGateException.
        /// </summary>
        protected override void SetConnection(DbConnection connection)
        {
            if (connection is SqlConnection sqlConnection)
            {
                _connection = sqlConnection;
                ConnectionString = _connection.ConnectionString;
            }
            else
                throw new DbGateException($"The connection must be of type {typeof(SqlConnection)}");
        }

        /// <summary>
        /// Only a null connection throws; otherwise Connected is set to true before each catalog
        /// read.
        /// </summary>
        protected override void CoreCheckConnection()
        {
            if (_connection == null)
                throw new DbGateException("Connection is null");
            Connected = true;
        }

        protected override void CoreGetDatabases(DbInfoList databases)
        {
            databases.Clear();
            CoreCheckConnection();
            LogInfo("Getting the list of databases for connection: " + _connection.DataSource);
            foreach (var row in Select("SELECT name FROM sys.databases ORDER BY name"))
                databases.Add(new DbInfo(row[0].ToString()));
        }

        protected override void CoreGetTables(string dbName, string schemaName, DbTableInfoList tables)
        {
            tables.Clear();
            CoreCheckConnection();
            LogInfo("Getting the list of tables for database: " + dbName);
            // The WHERE clause appears only for a non-empty schema name, the same test Select uses
            // to bind @schema, so the clause and the parameter always go together.
            var sql = "SELECT TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES"
                + (string.IsNullOrEmpty(schemaName) ? "" : " WHERE TABLE_SCHEMA = @schema")
                + " ORDER BY TABLE_SCHEMA, TABLE_NAME";
            // Columns follow the SELECT order; IsView is true only when TABLE_TYPE is "VIEW".
            foreach (var row in Select(sql, schemaName))
                tables.Add(new DbTableInfo(row[0].ToString(), row[1].ToString(), row[2].ToString(), row[3].ToString() == "VIEW"));
        }

        protected override Dictionary<string, DbFieldInfoList> GetTableFieldsMap(string dbName, string schemaName)
        {
            LogInfo("Getting the list of fields for database: " + dbName);
            // Holds every column of any key constraint as "Table.Column", for example
            // "Orders.CustomerID"; no schema name is part of the string.
            var keys = new HashSet<string>();
            var keySql = "SELECT k.TABLE_NAME, k.COLUMN_NAME, c.CONSTRAINT_TYPE FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE k"
                + " JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS c ON c.CONSTRAINT_NAME = k.CONSTRAINT_NAME AND c.TABLE_SCHEMA = k.TABLE_SCHEMA"
                + (string.IsNullOrEmpty(schemaName) ? "" : " WHERE k.TABLE_SCHEMA = @schema");
            var primaryKeys = new HashSet<string>();
            // The join on constraint name and schema gives each key column its constraint type.
            foreach (var row in Select(keySql, schemaName))
            {
                keys.Add(row[0] + "." + row[1]);
                if (row[2].ToString() == "PRIMARY KEY")
                    primaryKeys.Add(row[0] + "." + row[1]);
            }

            var map = new Dictionary<string, DbFieldInfoList>();
            var sql = "SELECT TABLE_NAME, COLUMN_NAME, DATA_TYPE, IS_NULLABLE, CHARACTER_MAXIMUM_LENGTH, ORDINAL_POSITION FROM INFORMATION_SCHEMA.COLUMNS"
                + (string.IsNullOrEmpty(schemaName) ? "" : " WHERE TABLE_SCHEMA = @schema")
                + " ORDER BY TABLE_NAME, ORDINAL_POSITION";
            // Rows come sorted by table and ordinal position, so each table's list fills in column
            // order; a table's first row creates its list.
            foreach (var row in Select(sql, schemaName))
            {
                var tableName = row[0].ToString();
                DbFieldInfoList fields;
                if (!map.TryGetValue(tableName, out fields))
                    map[tableName] = fields = new DbFieldInfoList();
                var field = new DbFieldInfo();
                field.Name = row[1].ToString();
                field.FieldType = SqlUtils.SqlServerTypeToDataType(row[2].ToString());
                field.IsNullable = row[3].ToString() == "YES";
                // CHARACTER_MAXIMUM_LENGTH is null for non-character types and -1 for (max) types;
                // both become 0, while nvarchar(50) gives 50.
                field.Size = row[4] is DBNull ? 0 : Math.Max(0, Convert.ToInt64(row[4]));
                field.Position = Convert.ToInt32(row[5]);
                field.IsKey = keys.Contains(tableName + "." + field.Name);
                field.IsPrimaryKey = primaryKeys.Contains(tableName + "." + field.Name);
                // Derived, not read: any key column outside a primary key, including one that is
                // only in a unique constraint, is marked foreign.
                field.IsForeignKey = field.IsKey && !field.IsPrimaryKey;
                fields.Add(field);
            }
            return map;
        }

        protected override void CoreGetLinks(string dbName, string schemaName, DbLinkInfoList links)
        {
            links.Clear();
            CoreCheckConnection();
            LogInfo("Getting the list of links for database: " + dbName);
            // rc joins each foreign-key constraint to the constraint it references; matching
            // ORDINAL_POSITION pairs the columns of a composite key, so a two-column key yields
            // two rows.
            var sql = "SELECT fk.TABLE_NAME, fk.COLUMN_NAME, pk.TABLE_NAME, pk.COLUMN_NAME FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS rc"
                + " JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE fk ON fk.CONSTRAINT_NAME = rc.CONSTRAINT_NAME AND fk.CONSTRAINT_SCHEMA = rc.CONSTRAINT_SCHEMA"
                + " JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE pk ON pk.CONSTRAINT_NAME = rc.UNIQUE_CONSTRAINT_NAME AND pk.CONSTRAINT_SCHEMA = rc.UNIQUE_CONSTRAINT_SCHEMA"
                + " AND pk.ORDINAL_POSITION = fk.ORDINAL_POSITION"
                + (string.IsNullOrEmpty(schemaName) ? "" : " WHERE fk.TABLE_SCHEMA = @schema");
            foreach (var row in Select(sql, schemaName))
            {
                // A table that references itself adds no link; arguments go in the order FK table,
                // PK table, FK column, PK column.
                if (row[0].ToString() != row[2].ToString())
                    links.Add(new DbLinkInfo(row[0].ToString(), row[2].ToString(), row[1].ToString(), row[3].ToString()));
            }
        }

        protected override void CoreGetFieldsBySQL(string sql, DbFieldInfoList fields)
        {
            fields.Clear();
            CoreCheckConnection();
            LogInfo("Getting the list of fields by sql: " + sql);
            // SchemaOnly returns the column metadata without fetching any data rows.
            using (var command = new SqlCommand(sql, _connection))
            using (var reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
            {
                foreach (DataRow row in reader.GetSchemaTable().Rows)
                {
                    var field = new DbFieldInfo();
                    field.Name = (string)row["ColumnName"];
                    field.Size = row["ColumnSize"] is DBNull ? 0 : Convert.ToInt64(row["ColumnSize"]);
                    field.FieldType = DataUtils.GetDataTypeBySystemType(row["DataType"] as Type);
                    // A missing or non-bool AllowDBNull counts as nullable.
                    field.IsNullable = !(row["AllowDBNull"] is bool allowNull) || allowNull;
                    fields.Add(field);
                }
            }
        }

        private List<object[]> Select(string sql, string schemaName = null)
        {
            var rows = new List<object[]>();
            using (var command = new SqlCommand(sql, _connection))
            {
                if (!string.IsNullOrEmpty(schemaName))
                    command.Parameters.AddWithValue("@schema", schemaName);
                LogDebug("SQL: " + sql);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        // Fills the array with the row's values, with DBNull for SQL nulls.
                        reader.GetValues(values);
                        rows.Add(values);
                    }
                }
            }
            return rows;
        }
    }
}
