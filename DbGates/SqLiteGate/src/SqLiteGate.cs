using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Korzh.EasyQuery.Db;
using Microsoft.Data.Sqlite;

namespace Korzh.EasyQuery.DbGates
{
    /// <summary>
    /// Database Gate for SQLite DBMS.
    /// </summary>
    public class SqLiteGate: DbGate
    {
        /// <summary>
        /// Register this DbGate in the list of the known DbGates.
        /// </summary>
        static public void Register()
        {
            DbGate.Register(typeof(SqLiteGate));
        }

        /// <summary>
        /// Shows DBMS name this DbGate is used for.
        /// </summary>
        /// <returns>Returns DBMS name string.</returns>
        public override string GetName()
        {
            return "SQLite";
        }

        /// <summary>
        /// The single connection that every metadata query runs on; only SetConnection replaces it.
        /// </summary>
        private SqliteConnection connection;

        public SqLiteGate()
        {
            // Starts with no connection string; SetConnected assigns finalConnectionString just
            // before opening.
            connection = new SqliteConnection();
        }

        /// <summary>
        /// Returns SqliteConnection object
        /// </summary>
        public DbConnection Connection
        {
            get { return connection; }
        }

        protected override DbConnection GetConnection()
        {
            return connection;
        }

        public static Type ConnectionType => typeof(SqliteConnection);

        protected override void SetConnection(DbConnection connection)
        {
            // The pattern match rejects null as well as other providers, so the field is never set
            // to null. The connection string is copied so that AssembleConnectionString returns
            // it.
            if (connection is SqliteConnection sqliteConnection)
            {
                this.connection = sqliteConnection;
                ConnectionString = sqliteConnection.ConnectionString;
            }
            else
                throw new DbGateException($"The connection must be of type {typeof(SqliteConnection)}");
        }

        protected override bool GetConnected()
        {
            // Only Open counts as connected; Closed, Connecting, Broken and the other states all
            // report false.
            return (Connection.State == ConnectionState.Open);
        }

        protected override void CoreCheckConnection()
        {
            // With the constructor and SetConnection shown here, this check cannot fire, because
            // the field is always non-null.
            if (Connection == null)
                throw new Exception("Connection is null");
            base.Connected = true;
        }

        /// <summary>
        /// dbName and schemaName are not used in the query. Each entry takes its database name from
        /// Connection.Database and an empty schema, and is flagged as a view when type is "view".
        /// The type filter leaves out indexes and triggers.
        /// </summary>
        private void CoreGetTablesByReader(string dbName, string schemaName, DbTableInfoList tables)
        {
            using (var c = connection.CreateCommand())
            {
                LogInfo("Getting the list of tables for database: " + dbName);
                c.CommandText =
                    "select name, type from sqlite_master where type = 'table' or type = 'view';";
                LogInfo("SQL: " + c.CommandText);
                using (var r = c.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var tableName = r["name"].ToString();
                        var type = r["type"].ToString();
                        tables.Add(
                            new DbTableInfo(Connection.Database, "", tableName, type == "view")
                            );
                    }
                }
            }
        }

        private void CoreGetFieldsByReader(string dbName, string schemaName, string tableName, DbFieldInfoList fields)
        {
            // Foreign-key columns are gathered first because the field loop below uses them to set
            // IsKey.
            var foreignKeyList = new List<string>();
            LogInfo("Getting the list of fields for table: " + tableName);
            using (var c = connection.CreateCommand())
            {
                // The table name sits inside a quoted literal, so QuoteLiteral doubles its quotes:
                // a table named O'Brien becomes 'O''Brien'.
                c.CommandText = string.Format("PRAGMA foreign_key_list('{0}')", QuoteLiteral(tableName));
                LogDebug("SQL for the foreign keys: " + c.CommandText);
                using (var r = c.ExecuteReader())
                {
                    while (r.Read())
                    {
                        foreignKeyList.Add(r["from"].ToString());
                    }
                }
            }

            using (var c = connection.CreateCommand())
            {
                c.CommandText = string.Format("PRAGMA table_info('{0}')", QuoteLiteral(tableName));
                LogDebug("SQL: " + c.CommandText);
                using (var r = c.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var field = new DbFieldInfo();
                        field.Name = r["name"].ToString();
                        string typeName = (string)r["type"].ToString();
                        field.FieldType = GetDataTypeBySqlType(typeName);
                        string notnull = r["notnull"].ToString();
                        string pk = r["pk"].ToString();
                        field.IsNullable = (notnull == "0");
                        // The pk column holds the column's 1-based position in the primary key, so
                        // only the first key column matches "1". Any column named in a foreign key
                        // also counts as a key.
                        field.IsKey = pk == "1" ||  foreignKeyList.Exists(fk => {
                            return fk == field.Name;
                        });
                        // table_info reports no length, so Size stays 0 even for types like
                        // VARCHAR(50).
                        field.Size = 0;
                        fields.Add(field);
                    }
                }
            }
        }

        private static string QuoteLiteral(string value)
        {
            // A null value is returned unchanged. Otherwise each single quote is doubled, as a SQL
            // string literal requires.
            return value == null ? value : value.Replace("'", "''");
        }

        protected override void CoreGetTables(string dbName, string schemaName, DbTableInfoList tables)
        {
            // The lists are cleared first, so a repeated call replaces the earlier results instead
            // of adding to them.
            tables.Clear();
            CoreCheckConnection();
            
            CoreGetTablesByReader(dbName, schemaName, tables);
            
        }
        protected override void CoreGetFields(string dbName, string schemaName, string tableName, DbFieldInfoList fields)
        {
            fields.Clear();
            CoreCheckConnection();

            CoreGetFieldsByReader(dbName, schemaName, tableName, fields);
        }

        protected override void SetConnected(bool connected)
        {
            if (connected)
            {
                // The connection string is assigned on every open, so a change to the gate's
                // settings takes effect on the next connect.
                Connection.ConnectionString = finalConnectionString;
                Connection.Open();
            }
            else
                Connection.Close();
        }

        protected override string AssembleConnectionString()
        {
            // No parts are combined: the result is exactly the ConnectionString set by the caller
            // or by SetConnection.
            return base.ConnectionString;
        }

        protected override void CoreGetFieldsBySQL(string sql, DbFieldInfoList fields)
        {
            fields.Clear();
            CoreCheckConnection();
            LogInfo("Getting the list of fields by SQL: " + sql);
            // The statement is actually executed, so its side effects happen; the column list
            // comes from the reader's schema table.
            using (SqliteCommand c = new SqliteCommand(sql, connection))
            {
                using (SqliteDataReader r = c.ExecuteReader())
                {
                    foreach (DataRow row in r.GetSchemaTable().Rows)
                    {
                        DbFieldInfo field = new DbFieldInfo();
                        field.Name = (string)row["ColumnName"];
                        object colSize = row["ColumnSize"];
                        // When ColumnSize is DBNull the size is 0. Otherwise it is unboxed as int
                        // and widened to long, so a value of any other boxed type throws
                        // InvalidCastException.
                        field.Size = (long)((colSize.GetType() != typeof(DBNull)) ? (int)row["ColumnSize"] : 0);
                        colSize = row["DataTypeName"];
                        field.FieldType = GetDataTypeBySqlType(colSize.ToString());
                        fields.Add(field);
                    }
                }
            }

        }

        protected override void CoreGetLinks(string dbName, string schemaName, DbLinkInfoList links)
        {
            links.Clear();
            CoreCheckConnection();

            LogInfo("Getting the list of links for database: " + dbName);
            var tableNameList = new List<string>();
            using (var c = connection.CreateCommand())
            {
                c.CommandText =
                    "select name from sqlite_master where type = 'table' or type = 'view';";
                LogDebug("Getting the list of tables: " + c.CommandText);
                using (var r = c.ExecuteReader())
                {
                    while (r.Read())
                    {
                        tableNameList.Add(r["name"].ToString());
                    }
                    r.Close();
                }
            }

            foreach (var tableName in tableNameList)
            {
                using (var c = connection.CreateCommand())
                {
                    c.CommandText = string.Format("PRAGMA foreign_key_list('{0}')", QuoteLiteral(tableName));
                    LogDebug("Getting the list of foreign keys: " + c.CommandText);
                    using (var r = c.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string table1 = tableName;
                            // In foreign_key_list, "from" is the local column, "table" the
                            // referenced table and "to" the referenced column.
                            string field1 = r["from"].ToString();
                            string table2 = r["table"].ToString();
                            string field2 = r["to"].ToString();
                            // Self-references are skipped, and only the first foreign key found
                            // for a table pair is kept. For example, a table with two foreign keys
                            // to the same table yields one link.
                            if (table1 != table2 && links.FindByTableNames(table1, table2) == null)
                            {
                                links.Add(new DbLinkInfo(table1, table2, field1, field2)
                                    );
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps lowercase declared-type keys to DataType. It is shared by all instances and filled
        /// once in the static constructor.
        /// </summary>
        static Dictionary<string, DataType> typeMap;

        static SqLiteGate()
        {
            typeMap = new Dictionary<string, DataType>();

            // Keys are lowercase because GetDataTypeBySqlType lowercases its input before
            // matching.
            typeMap.Add("bigint", DataType.Int64);
            typeMap.Add("numeric", DataType.Float);
            typeMap.Add("bit", DataType.Bool);
            typeMap.Add("smallint", DataType.Word);
            typeMap.Add("decimal", DataType.Currency);
            typeMap.Add("smallmoney", DataType.Currency);
            typeMap.Add("int", DataType.Int32);
            typeMap.Add("integer", DataType.Int32);
            typeMap.Add("tinyint", DataType.Word);
            typeMap.Add("money", DataType.Currency);
            typeMap.Add("float", DataType.Float);
            typeMap.Add("real", DataType.Float);
            typeMap.Add("double", DataType.Float);

            typeMap.Add("date", DataType.Date);
            typeMap.Add("datetime", DataType.DateTime);
            typeMap.Add("datetimeoffset", DataType.DateTime);
            typeMap.Add("datetime2", DataType.DateTime);
            typeMap.Add("smalldatetime", DataType.DateTime);
            typeMap.Add("timestamp", DataType.DateTime);
            typeMap.Add("time", DataType.Time);
            typeMap.Add("char", DataType.String);
            typeMap.Add("varchar", DataType.String);
            typeMap.Add("text", DataType.Memo);
            typeMap.Add("nchar", DataType.String);
            typeMap.Add("nvarchar", DataType.String);
            typeMap.Add("ntext", DataType.Memo);
            typeMap.Add("binary", DataType.Blob);
            typeMap.Add("varbinary", DataType.Blob);
        }

        /// <summary>
        /// Matches by substring, so declared types with sizes or extra words still map. For
        /// example, "NVARCHAR(100)" lowered contains "char", "varchar" and "nvarchar", and all of
        /// these map to String. The longest matching key wins ("datetime2" before "date"). A null sqlType
        /// throws before the try block.
        /// </summary>
        protected DataType GetDataTypeBySqlType(string sqlType)
        {
            string value = sqlType.ToLower();
            // Without the length ordering, "date" could match "datetime2" first. For example,
            // "UNSIGNED BIG INT" contains "int" but not "bigint", so it maps to Int32, while
            // "DOUBLE PRECISION" matches "double" and maps to Float.
            foreach (string key in typeMap.Keys.OrderByDescending(k => k.Length))
            {
                if (value.Contains(key))
                {
                    // The lowered text is replaced by the matched key so that the exact lookup
                    // below succeeds.
                    value = key;
                    break;
                }
            }
            try
            {
                // If no key matched, value is the full lowered text, which cannot equal a key it
                // does not contain. The lookup then throws and falls through to Unknown; "BOOLEAN"
                // is one such case.
                return typeMap[value];
            }
            catch
            {
                return DataType.Unknown;
            }
        }

        /// <summary>
        /// Returns how Query arguments are formatted in this DBMS.
        /// </summary>
        /// <returns></returns>
        public override FormatType GetFormatType()
        {
            // Query arguments for SQLite are formatted with the MySql format type.
            return FormatType.MySql;
        }
    }

}
