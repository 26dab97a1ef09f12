/*
 * Lets a program reach one kind of database through a gate subclass and read its schema. A static
 * registry keeps the gate classes. Setting Connected to true builds the final connection string,
 * raising the login event if asked, and then SetConnected puts that string on the connection and
 * opens it. Each public schema getter makes a fresh list and fills it through a protected Core
 * hook that subclasses override. Of these, only GetDatabases connects first. Field lists are read
 * once per database and schema through GetTableFieldsMap and then kept in a per-instance map.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// The base of the database gates: a gate opens a connection to one kind of database and lists
    /// its databases, tables, views, fields and foreign-key links.
    /// </summary>
    public abstract class DbGate
    {
        /// <summary>
        /// Shared by every gate instance and thread, so each access is taken under a lock on the
        /// list itself.
        /// </summary>
        private static readonly List<Type> _dbGateTypes = new List<Type>();

        /// <summary>
        /// Registers a gate class (once per process); the model extensions find a gate for a
        /// connection among the registered ones.
        /// </summary>
        public static void Register(Type dbGateType)
        {
            lock (_dbGateTypes)
            {
                // A type registered twice is kept only once, in the order of its first
                // registration.
                if (!_dbGateTypes.Contains(dbGateType))
                    _dbGateTypes.Add(dbGateType);
            }
        }

        public static IEnumerable<Type> DbGateTypes
        {
            get
            {
                lock (_dbGateTypes)
                {
                    // A copy is returned, so callers can enumerate it while other threads register
                    // more types.
                    return _dbGateTypes.ToArray();
                }
            }
        }

        public abstract string GetName();

        public virtual string GetGateId()
        {
            return GetType().Name;
        }

        public virtual string GetSqlDialect()
        {
            // By default the dialect is the enum name of the format type.
            return GetFormatType().ToString();
        }

        public abstract FormatType GetFormatType();

        public virtual string Version => "";

        #region Connection

        /// <summary>
        /// Asks for the user ID and password when <see cref="LoginPrompt"/> is set.
        /// </summary>
        public event LoginRequestEventHandler LoginRequest;

        public bool LoginPrompt { get; set; }

        public DbConnection Connection
        {
            get { return GetConnection(); }
            set { SetConnection(value); }
        }

        protected abstract DbConnection GetConnection();

        protected virtual void SetConnection(DbConnection connection)
        {
            // Subclasses that can take a connection from outside override this; otherwise setting
            // Connection always throws.
            throw new DbGateException("This gate does not accept an outside connection");
        }

        public string ConnectionString { get; set; } = "";

        /// <summary>
        /// The connection string with the credentials, applied when the connection opens.
        /// </summary>
        protected string finalConnectionString = "";

        protected virtual string GetUidName()
        {
            return "User ID";
        }

        protected virtual string GetPwdName()
        {
            return "Password";
        }

        /// <summary>
        /// Returns the connection string; with <see cref="LoginPrompt"/> set, raises
        /// <see cref="LoginRequest"/> with the user ID and password of the connection string and
        /// puts the answers back under the gate's key names.
        /// </summary>
        protected virtual string AssembleConnectionString()
        {
            // Without the prompt flag or without a handler, no event is raised and the string is
            // used unchanged.
            if (!LoginPrompt || LoginRequest == null)
                return ConnectionString;

            var builder = new DbConnectionStringBuilder();
            builder.ConnectionString = ConnectionString;
            object uid, pwd;
            // A missing key leaves the value null, and the event then gets an empty string for it.
            builder.TryGetValue(GetUidName(), out uid);
            builder.TryGetValue(GetPwdName(), out pwd);
            var args = new LoginRequestEventArgs(uid?.ToString() ?? "", pwd?.ToString() ?? "");
            LoginRequest(this, args);
            // The answers are always written back, and absent keys are added, so the returned
            // string is the builder's rebuilt form even if the handler changed nothing.
            builder[GetUidName()] = args.UserID;
            builder[GetPwdName()] = args.Password;
            return builder.ConnectionString;
        }

        public bool Connected
        {
            get { return GetConnected(); }
            set
            {
                // Setting the current state again does nothing, so an open gate does not prompt
                // for a login a second time.
                if (value == GetConnected())
                    return;
                // The final string is rebuilt only when connecting; disconnecting keeps the last
                // one.
                if (value)
                    finalConnectionString = AssembleConnectionString();
                SetConnected(value);
            }
        }

        protected virtual bool GetConnected()
        {
            // A null connection counts as not connected.
            return Connection != null && Connection.State == ConnectionState.Open;
        }

        protected virtual void SetConnected(bool connected)
        {
            if (connected)
            {
                // A connection given from outside keeps its own string (the provider may have
                // dropped the password from the copy).
                if (Connection.ConnectionString != finalConnectionString)
                    Connection.ConnectionString = finalConnectionString;
                Connection.Open();
            }
            else
            {
                Connection.Close();
            }
        }

        protected void CheckConnection()
        {
            CoreCheckConnection();
        }

        protected virtual void CoreCheckConnection()
        {
            // Going through Connected means the login prompt is raised only when the connection is
            // not already open.
            Connected = true;
        }

        #endregion

        #region Schema

        public DbInfoList GetDatabases()
        {
            var databases = new DbInfoList();
            CheckConnection();
            CoreGetDatabases(databases);
            return databases;
        }

        protected virtual void CoreGetDatabases(DbInfoList databases)
        {
            // By default only the connection's current database is listed.
            databases.Add(new DbInfo(Connection.Database));
        }

        public DbTableInfoList GetTables(string dbName, string schemaName)
        {
            var tables = new DbTableInfoList();
            CoreGetTables(dbName, schemaName, tables);
            return tables;
        }

        protected abstract void CoreGetTables(string dbName, string schemaName, DbTableInfoList tables);

        public DbLinkInfoList GetLinks(string dbName, string schemaName)
        {
            var links = new DbLinkInfoList();
            CoreGetLinks(dbName, schemaName, links);
            return links;
        }

        /// <summary>
        /// By default no links are reported.
        /// </summary>
        protected virtual void CoreGetLinks(string dbName, string schemaName, DbLinkInfoList links)
        {
        }

        public DbFieldInfoList GetFields(string dbName, string schemaName, string tableName)
        {
            var fields = new DbFieldInfoList();
            CoreGetFields(dbName, schemaName, tableName, fields);
            return fields;
        }

        private readonly Dictionary<string, Dictionary<string, DbFieldInfoList>> _fieldsMaps
            = new Dictionary<string, Dictionary<string, DbFieldInfoList>>();

        /// <summary>
        /// Takes the fields from the map of all tables of the database and schema, read once.
        /// </summary>
        protected virtual void CoreGetFields(string dbName, string schemaName, string tableName, DbFieldInfoList fields)
        {
            // Cleared first, so a reused list does not pile up fields from earlier calls.
            fields.Clear();
            // The key joins both names with a newline. For example, database "Sales" with schema
            // "dbo" gives "Sales\ndbo". The first table asked for there reads the whole map, and
            // later tables with the same key reuse it without reading again.
            var key = dbName + "\n" + schemaName;
            Dictionary<string, DbFieldInfoList> map;
            if (!_fieldsMaps.TryGetValue(key, out map))
            {
                map = GetTableFieldsMap(dbName, schemaName);
                // The map is stored even when it is null, so a null map is not read again and
                // every table then gets no fields.
                _fieldsMaps[key] = map;
            }
            DbFieldInfoList tableFields;
            // A table that is not in the map leaves the list empty.
            if (map != null && map.TryGetValue(tableName, out tableFields))
            {
                foreach (var field in tableFields)
                    fields.Add(field);
            }
        }

        protected virtual Dictionary<string, DbFieldInfoList> GetTableFieldsMap(string dbName, string schemaName)
        {
            // With this default, every table gets an empty field list unless a subclass overrides
            // it.
            return new Dictionary<string, DbFieldInfoList>();
        }

        public DbFieldInfoList GetFieldsBySQL(string sql)
        {
            var fields = new DbFieldInfoList();
            CoreGetFieldsBySQL(sql, fields);
            return fields;
        }

        protected abstract void CoreGetFieldsBySQL(string sql, DbFieldInfoList fields);

        public virtual DbDataAdapter GetDataAdapter(string sqlText)
        {
            // The provider factory comes from the gate's connection, and the select command runs
            // on that same connection; this method does not open it.
            var factory = DbProviderFactories.GetFactory(Connection);
            var adapter = factory.CreateDataAdapter();
            var command = Connection.CreateCommand();
            command.CommandText = sqlText;
            adapter.SelectCommand = command;
            return adapter;
        }

        #endregion

        protected void LogInfo(string message)
        {
            Trace.WriteLine(message, GetName());
        }

        protected void LogDebug(string message, params object[] args)
        {
            // The arguments are joined with ", " and appended straight after the message with no
            // separator. For example, "Fields: " with "a" and "b" gives "Fields: a, b". A null
            // argument array leaves only the message.
            Debug.WriteLine(message + string.Join(", ", args ?? new object[0]), GetName());
        }
    }
}
