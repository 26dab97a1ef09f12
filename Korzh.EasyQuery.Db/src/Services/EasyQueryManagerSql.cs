/*
 * Builds SQL statements from a DbQuery and runs them over one DbConnection, which is resolved on
 * first use, kept in a field and reopened whenever it is not open. GetDataReader gets a
 * SqlQueryBuilder through GetQueryBuilder. In GetQueryBuilderCore the new builder is stored, given
 * the manager's formats and tuners, then the client JSON options, and is built. With paging on,
 * offset and limit are set and the builder is rebuilt. ExecuteQueryCore may first run the count
 * statement to fill Paging.TotalRecords, then copies the reader's columns and rows into a result
 * set. Every command goes through PrepareDbCommand, which binds the parameters and applies the
 * command tuner.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using EasyData;
namespace Korzh.EasyQuery.Services
{
    /// <summary>
    /// SQL flavour of the query manager: builds SQL statements and runs them through one lazily
    /// opened DbConnection.
    /// </summary>
    public class EasyQueryManagerSql : EasyQueryManagerBase
    {
        /// <summary>
        /// Stays null when no ILoggerFactory is registered, so every log call goes through the
        /// null-conditional operator.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Also handed to the value-list resolver, so the commands it issues get the same tuning as
        /// query commands.
        /// </summary>
        protected Action<DbCommand> DbCommandTuner { get; private set; }

        /// <summary>
        /// Uses an empty service provider, so no logger is created and the connection resolver
        /// receives that empty provider.
        /// </summary>
        public EasyQueryManagerSql() : this(new EasyQueryOptions(new EmptyServiceProvider()), new EmptyServiceProvider()) { }

        public EasyQueryManagerSql(EasyQueryOptions options) : this(options, new EmptyServiceProvider()) { }

        public EasyQueryManagerSql(IServiceProvider services, EasyQueryOptions options) : this(options, services) { }

        public EasyQueryManagerSql(EasyQueryOptions options, IServiceProvider services) : base(services, options)
        {
            // Kept here because ConnectionResolver and GetQueryBuilderCore read the options later.
            Options = options;
            // The options' formats reach the builder through its tuners (EasyQueryOptions.SetFormats).
            Formats = new Db.SqlFormats();
            // With no tuner configured, invoking the wrapper does nothing.
            DbCommandTuner = command => options.DbCommandTuner?.Invoke(command);

            // The resolver receives GetConnection as a delegate, so it shares this manager's
            // lazily opened connection instead of opening one at construction.
            AddValueListResolver(new SqlValueListResolver(GetConnection, DbCommandTuner));

            _logger = Services?.GetService<ILoggerFactory>()?.CreateLogger<EasyQueryManagerSql>();
        }

        /// <summary>
        /// For internal use only
        /// </summary>
        protected override DataModel CreateModelCore(string modelId = null)
        {
            // Creating a DbModel here is what lets the Model property cast without failing.
            return new Db.DbModel()
            {
                ID = modelId
            };
        }

        /// <summary>
        /// Overriden version of the base <see cref="EasyQueryManagerBase.Model"/>, which is type of <see cref="Db.DbModel"/>
        /// </summary>
        public new Db.DbModel Model => (Db.DbModel)base.Model;

        /// <summary>
        /// Overriden version of the base <see cref="EasyQueryManagerBase.Query"/>, which is type of <see cref="Db.DbQuery"/>
        /// </summary>
        public new Db.DbQuery Query => (Db.DbQuery)base.Query;

        protected EasyQueryOptions Options { get; private set; }

        /// <summary>
        /// The builder of the last query built.
        /// </summary>
        public IQueryBuilder QueryBuilder { get; private set; }

        /// <summary>
        /// Null until a query has been built, or when the builder is not a SQL builder.
        /// </summary>
        public Db.SqlQueryBuilder SqlQueryBuilder => QueryBuilder as Db.SqlQueryBuilder;

        public Db.SqlFormats Formats { get; private set; }

        protected override Query CreateQueryCore(DataModel model)
        {
            // A DbQuery is required because Query and CreateQueryBuilderCore cast to it.
            return new Db.DbQuery(model);
        }

        protected virtual void ConfigureBuilder(IQueryBuilder builder)
        {
            // Manager formats are copied first and TuneBuilder runs after, so tuners can override
            // them; client "formats" read later in ReadClientOptions override both.
            if (Formats != null && builder is Db.SqlQueryBuilder)
                (builder as Db.SqlQueryBuilder).Formats.CopyFrom(Formats);
            TuneBuilder(builder);
        }

        /// <summary>
        /// Creates the SQL builder for the query, applies the client's and the options' settings
        /// and builds the statement (with parameters when the options say so).
        /// </summary>
        protected override IQueryBuilder GetQueryBuilderCore(Query query, JObject options)
        {
            // The new builder must be stored before ReadClientOptions, which reaches it through
            // SqlQueryBuilder.
            QueryBuilder = CreateQueryBuilderCore(query);
            ConfigureBuilder(QueryBuilder);
            ReadClientOptions(options);
            if (SqlQueryBuilder != null)
            {
                // Set just before Build so the options' parameter choice is in effect when the SQL
                // is produced.
                SqlQueryBuilder.Options.UseParams = Options.BuildWithParameters;
                SqlQueryBuilder.Build();
            }
            return QueryBuilder;
        }

        protected override IEqResultSet ExecuteQueryCore(JObject options = null)
        {
            // The count runs before the page is fetched and blocks synchronously on the async
            // call.
            if (Paging.Enabled && QueryRecordCount)
            {
                Paging.TotalRecords = GetRecordCountAsync().GetAwaiter().GetResult();
            }
            // An empty statement means nothing was built, so no database round trip is made and an
            // empty result set comes back.
            using (var reader = GetDataReader(options, Paging.Enabled))
            {
                var resultSet = GetEmptyResultSet();
                if (reader != null)
                {
                    // The column name serves as both the column id and its label.
                    for (int i = 0; i < reader.FieldCount; i++)
                        resultSet.AddColumn(reader.GetName(i), reader.GetName(i), reader.GetFieldType(i));
                    // Each row is copied straight from the reader until it is exhausted.
                    while (reader.Read())
                        resultSet.AddRow(reader);
                }
                return resultSet;
            }
        }

        /// <summary>
        /// Builds the query (a page of it when paging is on; PageIndex counts from 1) and runs it;
        /// null when nothing was built.
        /// </summary>
        public override IDataReader GetDataReader(JObject options = null, bool addPaging = false)
        {
            var builder = GetQueryBuilder(Query, options) as Db.SqlQueryBuilder;
            if (builder == null)
                return null;
            if (addPaging)
            {
                // PageIndex counts from 1, so with PageIndex 3 and PageSize 20 the offset is 40
                // and the limit is 20. The builder is rebuilt because it was already built without
                // paging.
                builder.Options.Offset = (Paging.PageIndex - 1) * Paging.PageSize;
                builder.Options.Limit = Paging.PageSize;
                builder.Build();
            }
            var statement = builder.Result;
            if (String.IsNullOrEmpty(statement.Statement))
                return null;
            var command = PrepareDbCommand(statement);
            _logger?.LogInformation($"Executing SQL: {command.CommandText}");
            // The caller owns the returned reader and must dispose it; the command itself is not
            // disposed here.
            return command.ExecuteReader();
        }

        /// <summary>
        /// One connection per manager, shared by query, count, value-list and model-loader
        /// commands.
        /// </summary>
        private DbConnection _connection;

        public DbConnection GetConnection()
        { 
            // The resolver is called only while the field is null, so a null result is retried on
            // the next call and then throws below.
            if (_connection == null)
            {
                _connection = GetConnectionCore();
            }
            if (_connection != null)
            {
                // A connection that was closed elsewhere is reopened here rather than replaced.
                if (_connection.State != ConnectionState.Open)
                {
                    _connection.Open();
                }
                return _connection;
            }
            throw new EasyQueryManagerError("No connection defined");
        }

        private bool _disposed = false;

        private Func<DbConnection> _connectionResolver;
        /// <summary>
        /// The default reads Options.ConnectionResolver with the services and current model id. The
        /// result is cast with "as", so anything that is not a DbConnection becomes null, and
        /// GetConnection then throws.
        /// </summary>
        protected virtual Func<DbConnection> ConnectionResolver
        {
            get
            {
                if (_connectionResolver == null)
                {
                    _connectionResolver = () =>
                    {
                        return Options.ConnectionResolver?.Invoke(Services, Model?.ID) as DbConnection;
                    };
                }

                return _connectionResolver;
            }
            set
            {
                _connectionResolver = value;
            }
        }

        protected virtual DbConnection GetConnectionCore()
        {
            return ConnectionResolver.Invoke();
        }

        public GdtDbResultSet GetEmptyResultSet()
        {
            return new GdtDbResultSet(Query);
        }

        protected virtual IQueryBuilder CreateQueryBuilderCore(Query query)
        {
            return new Db.SqlQueryBuilder((Db.DbQuery)query);
        }

        /// <summary>
        /// Each of the "sqlOptions" and "formats" keys is turned into a JObject reader. That reader
        /// is moved onto its first token before it is handed to ReadFromJsonAsync, which is waited
        /// on synchronously. With no SQL builder the keys are ignored.
        /// </summary>
        protected virtual void ReadClientOptions(JObject clientOptions)
        {
            if (clientOptions != null)
            {
                if (clientOptions.TryGetValue("sqlOptions", out var sqlOptionsToken) && sqlOptionsToken != null)
                {
                    var reader = JObject.FromObject(sqlOptionsToken).CreateReader();
                    reader.Read();
                    if (SqlQueryBuilder != null)
                        SqlQueryBuilder.Extras.ReadFromJsonAsync(reader).Wait();
                }

                if (clientOptions.TryGetValue("formats", out var formatsToken) && formatsToken != null)
                {
                    var reader = JObject.FromObject(formatsToken).CreateReader();
                    reader.Read();
                    if (SqlQueryBuilder != null)
                        SqlQueryBuilder.Formats.ReadFromJsonAsync(reader).Wait();
                }
            }
        }

        /// <summary>
        /// Fails early with ArgumentNullException for a null query and with a manager error for a
        /// query without a model.
        /// </summary>
        private void CheckQuery(Db.DbQuery query)
        {
            if (query == null)
                throw new ArgumentNullException("query");
            if (query.Model == null)
            {
                throw new EasyQueryManagerError($"Query [{query.ID}] does not have a model");
            }
        }

        protected virtual DbCommand PrepareDbCommand(Db.ISqlStatement statement, bool useCountCommand = false)
        {
            var command = GetConnection().CreateCommand();

            // The count command reuses the same statement's parameters with CountSQL as its text.
            command.CommandText = useCountCommand ? statement.CountSQL : statement.SQL;
            command.CommandType = CommandType.Text;

            if (statement.Params != null)
            {
                foreach (var param in statement.Params)
                {
                    var p = command.CreateParameter();
                    // Each statement parameter becomes a provider parameter, with its Id as the
                    // name and its data type mapped to a DbType.
                    p.ParameterName = param.Id;
                    p.DbType = Db.SqlUtils.DataTypeToDbType(param.DataType);
                    p.Value = param.ValueAsObject;
                    command.Parameters.Add(p);
                }
            }

            // Tuning comes last, so the tuner sees the final text and the bound parameters.
            TuneDbCommand(command);

            return command;
        }

        protected virtual void TuneDbCommand(DbCommand command)
        {
            DbCommandTuner?.Invoke(command);
        }

        /// <summary>
        /// Returns 0 when the built statement is not a SqlStatement, when it has no CountSQL, or
        /// when the count returns no row.
        /// </summary>
        public async Task<long> GetRecordCountAsync(CancellationToken ct = default)
        {

            _logger?.LogInformation($"Getting records count for query '{Query.ID}'... ");

            CheckQuery(Query);

            long result;

            if (BuildQuery() is Db.SqlStatement statement && !String.IsNullOrEmpty(statement.CountSQL))
            {
                var command = PrepareDbCommand(statement, true);

                _logger?.LogInformation($"Executing SQL: {command.CommandText}");

                using (var dataReader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false))
                {
                    if (dataReader.Read())
                    {
                        // Providers may return the count as Int64 or Int32. Both are read by their
                        // own type, and an Int32 is widened to long.
                        return dataReader.GetFieldType(0) == typeof(Int64) ? dataReader.GetInt64(0) : dataReader.GetInt32(0);
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            else
            {
                result = 0;
            }

            return result;
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // Repeated calls do nothing. The connection is disposed only when disposing is true,
            // not on the finalizer path.
            if (!_disposed)
            {
                if (disposing)
                {
                    _connection?.Dispose();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Registers the specified <see cref="Db.DbGate"/> to be used as Quey gates to another Query in this manager
        /// </summary>

        public static void RegisterDbGate<TDbGate>() where TDbGate : Db.DbGate
        {
            // Registration is static, so it affects every manager in the process.
            Db.DbGate.Register(typeof(TDbGate));
        }
    }
}
