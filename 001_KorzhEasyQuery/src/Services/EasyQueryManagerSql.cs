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
using EasyData.Aggregation;
using EasyData.Export;
namespace Korzh.EasyQuery.Services
{
    /// <summary>
    /// SQL flavour of the query manager: builds SQL statements, runs them through one lazily opened
    /// DbConnection and exports the rows, adding aggregate totals when the query has them.
    /// </summary>
    public class EasyQueryManagerSql : EasyQueryManager
    {
        private readonly ILogger _logger;

        protected Action<DbCommand> DbCommandTuner { get; private set; }

        public EasyQueryManagerSql() : this(new EasyQueryOptions(), new EmptyServiceProvider()) { }

        public EasyQueryManagerSql(EasyQueryOptions options) : this(options, new EmptyServiceProvider()) { }

        public EasyQueryManagerSql(EasyQueryOptions options, IServiceProvider services) : base(options, services)
        {
            Formats = options.GetSqlFormats(Services) ?? new Db.SqlFormats();
            // The options tuner is wrapped so it also receives this manager; with no tuner
            // configured, invoking the wrapper does nothing.
            DbCommandTuner = command => options.DbCommandTuner?.Invoke(this, command);

            // The value-list resolver gets the GetConnection method rather than a connection, so
            // it shares the same cached connection and opens it only on first use.
            AddValueListResolver(new SqlValueListResolver(GetConnection, DbCommandTuner));

            _logger = Services?.GetService<ILoggerFactory>()?.CreateLogger<EasyQueryManagerSql>();
        }

        /// <summary>
        /// For internal use only
        /// </summary>
        protected override DataModel CreateModelCore(string modelId = null)
        {
            return new Db.DbModel()
            {
                Id = modelId
            };
        }

        /// <summary>
        /// Overriden version of the base <see cref="EasyQueryManager.Model"/>, which is type of <see cref="Db.DbModel"/>
        /// </summary>
        public new Db.DbModel Model => (Db.DbModel)base.Model;

        /// <summary>
        /// Overriden version of the base <see cref="EasyQueryManager.Query"/>, which is type of <see cref="Db.DbQuery"/>
        /// </summary>
        public new Db.DbQuery Query => (Db.DbQuery)base.Query;

        public Db.SqlQueryBuilder SqlQueryBuilder => QueryBuilder as Db.SqlQueryBuilder;

        public Db.SqlFormats Formats { get; private set; }

        protected override Query CreateQueryCore()
        {
            return new Db.DbQuery(Model);
        }

        protected override void ConfigureBuilder(IQueryBuilder builder)
        {
            // SqlQueryBuilder is read from the QueryBuilder property, not from the builder
            // argument, so the cast on the next line yields null whenever builder is not a
            // Db.SqlQueryBuilder.
            if (Formats != null && SqlQueryBuilder != null)
                (builder as Db.SqlQueryBuilder).Formats.CopyFrom(Formats);
            base.ConfigureBuilder(builder);
        }

        protected override async Task<IEqResultSet> FetchDataCoreAsync(CancellationToken ct)
        {
            // An empty statement means nothing was built, so no database round trip is made and an
            // empty result set with zero totals comes back.
            if (!String.IsNullOrEmpty(QueryBuilder.Result.Statement))
            {
                return await GetResultSetAsync((QueryBuilder.Result as Db.ISqlStatement), null, ct);
            }
            else
            {
                return GetEmptyResultSet();
            }
        }

        private DbConnection _connection;

        /// <summary>
        /// The connection is created once per manager and reused; if it has been closed, every call
        /// reopens it. It throws when the resolver gives null, for example when no connection was
        /// configured or the resolved object is not a DbConnection.
        /// </summary>
        public DbConnection GetConnection()
        { 
            if (_connection == null)
            {
                _connection = GetConnectionCore();
            }
            if (_connection != null)
            {
                if (_connection.State != ConnectionState.Open)
                {
                    _connection.Open();
                }
                return _connection;
            }
            throw new EasyQueryManagerException("No connection defined");
        }

        private bool _disposed = false;

        private Func<DbConnection> _connectionResolver;
        protected virtual Func<DbConnection> ConnectionResolver
        {
            get
            {
                if (_connectionResolver == null)
                {
                    _connectionResolver = () =>
                    {
                        // The "as" cast turns a non-DbConnection result from the options resolver
                        // into null, which makes GetConnection throw.
                        return Options.ConnectionResolver?.Invoke(this) as DbConnection;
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

        public IEqResultSet GetEmptyResultSet()
        {
            // Meta is reset so paging info from an earlier fetch is not reported next to an empty
            // result.
            Meta.TotalRecords = 0;
            Meta.Offset = 0;
            return new EasyResultSet(Query, new ResultSetOptions());
        }

        protected virtual EasyDbResultSet CreateDbResultSet(IDataReader dataReader, ResultSetOptions settings)
        {
            return new EasyDbResultSet(Query, dataReader, settings);
        }

        public virtual async Task<IEqResultSet> GetResultSetAsync(Db.ISqlStatement statement, ResultSetOptions settings = null, CancellationToken ct = default)
        {
            _logger?.LogInformation($"Getting result set for query '{Query.Id}'...");

            if (!String.IsNullOrEmpty(statement.Statement))
            {
                if (statement is Db.SqlStatement sqlStatement)
                {
                    // The row-number alias is written to ResultSetOptions, which is also the
                    // default when settings is null, so the result set can tell that column apart.
                    ResultSetOptions.RowNumberColumnName = sqlStatement.RowNumberAlias;
                }

                Meta.TotalRecords = 0;
                Meta.Offset =  Chunk.Offset;

                if (Chunk.NeedTotal)
                {
                    // The count runs on the same connection before the main reader is opened, so
                    // the two commands never have readers open at the same time.
                    Meta.TotalRecords = await GetRecordCountAsync(ct).ConfigureAwait(false);
                }
    
                var command = PrepareDbCommand(statement);

                _logger?.LogInformation($"Executing SQL: {command.CommandText}");

                // SequentialAccess makes columns readable only in order and each only once. The
                // reader is not disposed here; the returned result set owns it.
                var dataReader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct).ConfigureAwait(false);

                settings = settings ?? ResultSetOptions;

                return CreateDbResultSet(dataReader, settings);
            }

            return GetEmptyResultSet();
        }

        protected override IDataExportSettings GetDataExportSettings(string format)
        {
            var settings = base.GetDataExportSettings(format);

            var includedColumns = Query.Columns.Where(col => col.IsEnabled).ToList();

            return settings;
        }

        protected override IQueryBuilder CreateQueryBuilderCore()
        {
            return new Db.SqlQueryBuilder(Query);
        }

        protected override void ReadClientOptions(JObject clientOptions)
        {
            base.ReadClientOptions(clientOptions);
            if (clientOptions != null)
            {
                if (clientOptions.TryGetValue("sqlOptions", out var sqlOptionsToken) && sqlOptionsToken != null)
                {
                    // The token is rebuilt as a JObject and the reader is moved onto its first
                    // token (StartObject), the position the ReadFromJsonAsync readers start from.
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

        private void CheckQuery(Db.DbQuery query)
        {
            if (query == null)
                throw new ArgumentNullException("query");
            if (query.Model == null)
            {
                throw new EasyQueryManagerException($"Query [{query.Id}] does not have a model");
            }
        }

        protected virtual DbCommand PrepareDbCommand(Db.ISqlStatement statement, bool useCountCommand = false)
        {
            var command = GetConnection().CreateCommand();

            command.CommandText = useCountCommand ? statement.CountSQL : statement.SQL;
            command.CommandType = CommandType.Text;

            if (statement.Params != null)
            {
                foreach (var param in statement.Params)
                {
                    var p = command.CreateParameter();
                    p.ParameterName = param.Id;
                    p.DbType = Db.SqlUtils.DataTypeToDbType(param.DataType);
                    p.Value = param.ValueAsObject;
                    command.Parameters.Add(p);
                }
            }

            TuneDbCommand(command);

            return command;
        }

        protected virtual void TuneDbCommand(DbCommand command)
        {
            DbCommandTuner?.Invoke(command);
        }

        public async Task<long> GetRecordCountAsync(CancellationToken ct = default)
        {

            _logger?.LogInformation($"Getting records count for query '{Query.Id}'... ");

            CheckQuery(Query);

            long result;

            // BuildQuery is run again here, so the count matches the current query state.
            // Statements that are not Db.SqlStatement, or that have no CountSQL, count as zero.
            if (BuildQuery() is Db.SqlStatement statement && !String.IsNullOrEmpty(statement.CountSQL))
            {
                var command = PrepareDbCommand(statement, true);

                _logger?.LogInformation($"Executing SQL: {command.CommandText}");

                using (var dataReader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false))
                {
                    if (dataReader.Read())
                    {
                        // Drivers return COUNT as either Int32 or Int64; an Int32 is widened. Any
                        // other column type makes GetInt32 throw.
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

        public override async Task ExportResultSetAsync(IEqResultSet data, string format, Stream stream, CancellationToken ct = default)
        {
            _logger?.LogInformation($"Exporting result set for query '{Query.Id}'...");

            var exporter = EasyQueryManager.GetExporterByFormatType(format);
            if (exporter == null)
                throw new EasyQueryManagerException($"Can't find exporter for format type: {format}");


            var exportSettings = GetDataExportSettings(format);
            exportSettings.Title = Query.Name;
            exportSettings.Description = Query.Description;

            if (Query.Aggregation != null && Query.Aggregation.HasAggregationData)
            {
                exportSettings.Aggregation = Query.Aggregation;
            }

            foreach (var tuner in GetDataExportTuners())
            {
                // Tuners run in order, and one returning false stops the ones after it.
                if (!tuner.Tune(this, format, exportSettings))
                    break;
            }


            // Checked again after the tuners, since they may have set or cleared the aggregation.
            if (exportSettings.Aggregation != null && exportSettings.Aggregation.HasAggregationData)
            {
                _logger?.LogInformation($"Processing export aggregation...");

                var aggrContainer = GetExportAggrContainer(data.Cols, exportSettings);

                // Totals are added while exporting: the container looks at each row before it is
                // written.
                exportSettings.BeforeRowInsert = aggrContainer.ProcessRowAsync;
            }


            _logger?.LogInformation($"Exporting to '{exporter.GetContentType()}'...");
            await exporter.ExportAsync(data, stream, exportSettings, ct).ConfigureAwait(false);
        }

        protected virtual IAggregatesContainerBuilder GetAggregatesContainerBuilder(IReadOnlyList<EasyDataCol> dataCols, AggregationSettings aggrSettings)
        {
            return new AggregatesContainerBuilder(this, dataCols, aggrSettings);
        }

        protected virtual ExportAggrContainer GetExportAggrContainer(IReadOnlyList<EasyDataCol> dataCols, IDataExportSettings settings)
        {
            return new ExportAggrContainer(Query, dataCols, settings);
        }

        protected override void Dispose(Boolean disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Only the cached connection is released; commands and readers handed out
                    // earlier are not tracked here.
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
            Db.DbGate.Register(typeof(TDbGate));
        }
    }
}
