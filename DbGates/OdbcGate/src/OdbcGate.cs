using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Runtime.InteropServices;
using System.Text;

using EasyData;

using Korzh.EasyQuery.Db;

namespace Korzh.EasyQuery.DbGates
{
    /// <summary>
    /// Database Gate for any database with an ODBC driver. Tables and views come from the ODBC
    /// catalog function SQLTables, foreign keys from SQLForeignKeys, fields from the driver's schema.
    /// </summary>
    public class OdbcGate : DbGate
    {
        private OdbcConnection _connection;

        public static void Register()
        {
            DbGate.Register(typeof(OdbcGate));
        }

        public static Type ConnectionType => typeof(OdbcConnection);

        public OdbcGate()
        {
            _connection = new OdbcConnection();
        }

        public override string GetName()
        {
            return "ODBC";
        }

        public override FormatType GetFormatType()
        {
            return FormatType.Universal;
        }

        protected override string GetUidName()
        {
            return "UID";
        }

        protected override string GetPwdName()
        {
            return "PWD";
        }

        protected override DbConnection GetConnection()
        {
            return _connection;
        }

        protected override void SetConnection(DbConnection connection)
        {
            if (connection is OdbcConnection odbcConnection)
            {
                _connection = odbcConnection;
                ConnectionString = _connection.ConnectionString;
            }
            else
                throw new DbGateException($"The connection must be of type {typeof(OdbcConnection)}");
        }

        protected override void CoreCheckConnection()
        {
            if (_connection == null)
                throw new DbGateException("Connection is null");
            Connected = true;
        }

        protected override void CoreGetTables(string dbName, string schemaName, DbTableInfoList tables)
        {
            tables.Clear();
            CoreCheckConnection();
            LogInfo("Getting the list of tables for database: " + dbName);
            // Through the catalog function: Mono's System.Data.Odbc has no GetSchema collections.
            foreach (var row in OdbcNative.Tables(_connection.ConnectionString))
            {
                if (row[3] == "TABLE" || row[3] == "VIEW")
                    tables.Add(new DbTableInfo(row[0] ?? "", row[1] ?? "", row[2], row[3] == "VIEW"));
            }
        }

        protected override void CoreGetFields(string dbName, string schemaName, string tableName, DbFieldInfoList fields)
        {
            fields.Clear();
            CoreCheckConnection();
            LogInfo("Getting the list of fields for table: " + tableName);
            var quote = GetIdentifierQuote();
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM " + quote + tableName.Replace(quote, quote + quote) + quote;
                using (var reader = command.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
                {
                    foreach (DataRow row in reader.GetSchemaTable().Rows)
                    {
                        var field = CreateField(row);
                        field.IsKey = row["IsKey"] is bool isKey && isKey;
                        field.IsPrimaryKey = field.IsKey;
                        fields.Add(field);
                    }
                }
            }
            foreach (var link in GetForeignKeys(tableName))
            {
                foreach (var field in fields)
                {
                    if (field.Name == link.Field1Name)
                    {
                        field.IsKey = true;
                        field.IsForeignKey = true;
                    }
                }
            }
        }

        private string GetIdentifierQuote()
        {
            var quote = OdbcNative.GetInfo(_connection.ConnectionString, OdbcNative.SQL_IDENTIFIER_QUOTE_CHAR);
            return string.IsNullOrEmpty(quote) || quote == " " ? "\"" : quote;
        }

        private static DbFieldInfo CreateField(DataRow row)
        {
            var field = new DbFieldInfo();
            field.Name = (string)row["ColumnName"];
            field.Size = row["ColumnSize"] is DBNull ? 0 : Convert.ToInt64(row["ColumnSize"]);
            field.FieldType = DataUtils.GetDataTypeBySystemType(row["DataType"] as Type);
            field.IsNullable = !(row["AllowDBNull"] is bool allowNull) || allowNull;
            return field;
        }

        protected override void CoreGetFieldsBySQL(string sql, DbFieldInfoList fields)
        {
            fields.Clear();
            CoreCheckConnection();
            LogInfo("Getting the list of fields by sql: " + sql);
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
                {
                    foreach (DataRow row in reader.GetSchemaTable().Rows)
                        fields.Add(CreateField(row));
                }
            }
        }

        protected override void CoreGetLinks(string dbName, string schemaName, DbLinkInfoList links)
        {
            links.Clear();
            CoreCheckConnection();
            LogInfo("Getting the list of links for database: " + dbName);
            var tables = GetTables(dbName, schemaName);
            foreach (var table in tables)
            {
                if (table.IsView)
                    continue;
                foreach (var link in GetForeignKeys(table.Name))
                {
                    if (link.Table1Name != link.Table2Name && links.FindByTableNames(link.Table1Name, link.Table2Name) == null)
                        links.Add(link);
                }
            }
        }

        /// <summary>
        /// The foreign keys of the table (the table is Table1) through SQLForeignKeys, on a
        /// connection of its own made with the gate's connection string.
        /// </summary>
        private List<DbLinkInfo> GetForeignKeys(string tableName)
        {
            var links = new List<DbLinkInfo>();
            foreach (var row in OdbcNative.ForeignKeys(_connection.ConnectionString, tableName))
            {
                // PKTABLE_NAME, PKCOLUMN_NAME, FKTABLE_NAME, FKCOLUMN_NAME
                links.Add(new DbLinkInfo(row[2], row[0], row[3], row[1]));
            }
            return links;
        }
    }

    /// <summary>
    /// The ODBC driver manager's catalog calls that System.Data.Odbc does not offer.
    /// </summary>
    internal static class OdbcNative
    {
        private const string Lib = "odbc32.dll";

        private const short SQL_HANDLE_ENV = 1;
        private const short SQL_HANDLE_DBC = 2;
        private const short SQL_HANDLE_STMT = 3;
        private const int SQL_ATTR_ODBC_VERSION = 200;
        private const short SQL_C_WCHAR = -8;
        private const short SQL_NO_DATA = 100;
        internal const ushort SQL_IDENTIFIER_QUOTE_CHAR = 29;

#if NETCOREAPP
        static OdbcNative()
        {
            NativeLibrary.SetDllImportResolver(typeof(OdbcNative).Assembly, (name, assembly, path) =>
            {
                if (name == Lib && !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    IntPtr handle;
                    if (NativeLibrary.TryLoad("libodbc.so.2", out handle) || NativeLibrary.TryLoad("libodbc.so", out handle))
                        return handle;
                }
                return IntPtr.Zero;
            });
        }
#endif

        [DllImport(Lib)]
        private static extern short SQLAllocHandle(short handleType, IntPtr inputHandle, out IntPtr outputHandle);

        [DllImport(Lib)]
        private static extern short SQLSetEnvAttr(IntPtr env, int attribute, IntPtr value, int length);

        [DllImport(Lib, CharSet = CharSet.Unicode)]
        private static extern short SQLDriverConnectW(IntPtr dbc, IntPtr window, string inConnection, short inLength,
            StringBuilder outConnection, short outMax, out short outLength, ushort completion);

        [DllImport(Lib, CharSet = CharSet.Unicode)]
        private static extern short SQLForeignKeysW(IntPtr stmt,
            string pkCatalog, short pkCatalogLength, string pkSchema, short pkSchemaLength, string pkTable, short pkTableLength,
            string fkCatalog, short fkCatalogLength, string fkSchema, short fkSchemaLength, string fkTable, short fkTableLength);

        [DllImport(Lib, CharSet = CharSet.Unicode)]
        private static extern short SQLTablesW(IntPtr stmt, string catalog, short catalogLength, string schema, short schemaLength,
            string table, short tableLength, string tableType, short tableTypeLength);

        [DllImport(Lib, CharSet = CharSet.Unicode)]
        private static extern short SQLGetInfoW(IntPtr dbc, ushort infoType, StringBuilder value, short bufferLength, out short length);

        [DllImport(Lib)]
        private static extern short SQLFetch(IntPtr stmt);

        [DllImport(Lib)]
        private static extern short SQLGetData(IntPtr stmt, ushort column, short targetType, byte[] value, IntPtr bufferLength, out IntPtr indicator);

        [DllImport(Lib)]
        private static extern short SQLDisconnect(IntPtr dbc);

        [DllImport(Lib)]
        private static extern short SQLFreeHandle(short handleType, IntPtr handle);

        private static bool Failed(short rc)
        {
            return rc != 0 && rc != 1;
        }

        private static T WithConnection<T>(string connectionString, Func<IntPtr, T> action)
        {
            IntPtr env, dbc;
            if (Failed(SQLAllocHandle(SQL_HANDLE_ENV, IntPtr.Zero, out env)))
                throw new DbGateException("ODBC: can't allocate an environment");
            try
            {
                SQLSetEnvAttr(env, SQL_ATTR_ODBC_VERSION, (IntPtr)3, 0);
                if (Failed(SQLAllocHandle(SQL_HANDLE_DBC, env, out dbc)))
                    throw new DbGateException("ODBC: can't allocate a connection");
                try
                {
                    short outLength;
                    if (Failed(SQLDriverConnectW(dbc, IntPtr.Zero, connectionString, (short)connectionString.Length, new StringBuilder(1024), 1024, out outLength, 0)))
                        throw new DbGateException("ODBC: can't connect for the catalog");
                    try
                    {
                        return action(dbc);
                    }
                    finally
                    {
                        SQLDisconnect(dbc);
                    }
                }
                finally
                {
                    SQLFreeHandle(SQL_HANDLE_DBC, dbc);
                }
            }
            finally
            {
                SQLFreeHandle(SQL_HANDLE_ENV, env);
            }
        }

        internal static string GetInfo(string connectionString, ushort infoType)
        {
            return WithConnection(connectionString, dbc =>
            {
                var value = new StringBuilder(64);
                short length;
                return Failed(SQLGetInfoW(dbc, infoType, value, (short)(value.Capacity * 2), out length)) ? null : value.ToString();
            });
        }

        /// <summary>
        /// Rows of PKTABLE_NAME, PKCOLUMN_NAME, FKTABLE_NAME, FKCOLUMN_NAME for the foreign keys of
        /// the table.
        /// </summary>
        internal static List<string[]> ForeignKeys(string connectionString, string fkTable)
        {
            return Catalog(connectionString, stmt => SQLForeignKeysW(stmt, null, 0, null, 0, null, 0, null, 0, null, 0, fkTable, (short)fkTable.Length), 3, 4, 7, 8);
        }

        /// <summary>
        /// Rows of TABLE_CAT, TABLE_SCHEM, TABLE_NAME, TABLE_TYPE of all tables.
        /// </summary>
        internal static List<string[]> Tables(string connectionString)
        {
            return Catalog(connectionString, stmt => SQLTablesW(stmt, null, 0, null, 0, null, 0, null, 0), 1, 2, 3, 4);
        }

        /// <summary>
        /// The given columns of each row a catalog function's call returns.
        /// </summary>
        private static List<string[]> Catalog(string connectionString, Func<IntPtr, short> query, params ushort[] columns)
        {
            return WithConnection(connectionString, dbc =>
            {
                var rows = new List<string[]>();
                IntPtr stmt;
                if (Failed(SQLAllocHandle(SQL_HANDLE_STMT, dbc, out stmt)))
                    throw new DbGateException("ODBC: can't allocate a statement");
                try
                {
                    if (Failed(query(stmt)))
                        return rows;
                    while (!Failed(SQLFetch(stmt)))
                        rows.Add(Array.ConvertAll(columns, column => GetString(stmt, column)));
                }
                finally
                {
                    SQLFreeHandle(SQL_HANDLE_STMT, stmt);
                }
                return rows;
            });
        }

        private static string GetString(IntPtr stmt, ushort column)
        {
            var buffer = new byte[1024];
            IntPtr indicator;
            if (Failed(SQLGetData(stmt, column, SQL_C_WCHAR, buffer, (IntPtr)buffer.Length, out indicator)) || (long)indicator < 0)
                return null;
            return Encoding.Unicode.GetString(buffer, 0, (int)Math.Min((long)indicator, buffer.Length - 2));
        }
    }
}
