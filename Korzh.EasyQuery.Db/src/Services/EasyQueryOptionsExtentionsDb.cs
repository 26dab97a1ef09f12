/*
 * Configures EasyQueryOptions for database use by storing connection factories, a model loader, a
 * command tuner and SQL format settings. SQL formats are assembled lazily in GetSqlFormats from
 * entries in the options' internal dictionary. A stored SqlFormats object wins outright. Otherwise
 * a new object gets the database-type defaults, chosen from the connection type, and then the
 * user's formats tuner, and the result is cached. So UseDbConnection and UseSqlFormats(Action) can
 * be called in either order, while UseSqlFormats(FormatType) stores a finished object that
 * bypasses both tuners.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

using Korzh.EasyQuery.Db;

namespace Korzh.EasyQuery.Services
{
    public static class EasyQueryOptionsExtentionsDb
    {
        /// <summary>
        /// Keyed by full type name, so the provider assemblies need not be referenced. For a type
        /// not listed here no format type is recorded and plain SqlFormats defaults apply.
        /// </summary>
        internal static Dictionary<String, Db.FormatType> _connectionFormatType = new Dictionary<String, Db.FormatType>()
        {
            ["System.Data.SqlClient.SqlConnection"] = Db.FormatType.MsSqlServer,
            ["Microsoft.Data.SqlClient.SqlConnection"] = Db.FormatType.MsSqlServer,
            ["MySql.Data.MySqlClient.MySqlConnection"] = Db.FormatType.MySql,
            ["MySqlConnector.MySqlConnection"] = Db.FormatType.MySql,
            ["Npgsql.NpgsqlConnection"] = Db.FormatType.PostgreSql,
            ["Oracle.ManagedDataAccess.Client.OracleConnection"] = Db.FormatType.Oracle,
            ["Microsoft.Data.Sqlite.SqliteConnection"] = Db.FormatType.Sqlite
        };

        /// <summary>
        /// Each resolver call creates a new T. An explicit connectionString wins; otherwise
        /// options.ConnectionString is read at call time. The connection is not opened here, since
        /// GetConnection opens it.
        /// </summary>
        public static void UseDbConnection<T>(this EasyQueryOptions options, string connectionString = null) where T : DbConnection
        {
            options.UseConnection((manager) =>
            {
                var connection = Activator.CreateInstance<T>();
                connection.ConnectionString = connectionString ?? options.ConnectionString;
                return connection;
            });

            // A database format is recorded only when T is one of the mapped connection types.
            if (_connectionFormatType.TryGetValue(typeof(T).FullName, out var sqlFormat))
            {
                options.SetSqlFormatsType(sqlFormat);
            }
        }

        /// <summary>
        /// Specify connection provider's function, e.g. using Dependency Injection service to create a specific connection.
        /// It should return an open connecton
        /// </summary>
        /// <typeparam name="T">Connection type</typeparam>
        /// <param name="options"></param>
        /// <param name="resolver">Function returns the connection object of typeof T. It must be opened.</param>
        public static void UseDbConnection<T>(this EasyQueryOptions options, Func<EasyQueryManager, T> resolver) where T : DbConnection
        {
            // The resolver's connection is used as returned; GetConnection still opens it if it is
            // not open.
            if (_connectionFormatType.TryGetValue(typeof(T).FullName, out var sqlFormat))
            {
                options.SetSqlFormatsType(sqlFormat);
            }

            options.UseConnection((manager) => resolver(manager));
        }

        /// <summary>
        /// Sets the way to read model from database by some DbConnection is coming from ConnectionResolver.
        /// Should be used with `UseDbConnection` or `UseConnection` methods.
        /// </summary>
        /// <param name="easyQueryOptions"></param>
        /// <param name="configurator">Function for configuring model content. For more
        /// details see <seealso cref="Db.DbConnectionModelLoaderOptions"/></param>

        public static void UseDbConnectionModelLoader(this EasyQueryOptions easyQueryOptions,  Action<Db.DbConnectionModelLoaderOptions> configurator = null)
        {
            // The loader gets its connection through GetConnection, so it shares the manager's
            // connection. The configurator runs on fresh loader options each time a loader is
            // created. Managers that are not SQL managers throw.
            easyQueryOptions.UseModelLoader(
                (manager) => {
                    if (manager is EasyQueryManagerSql managerSql)
                    {
                        var options = new Db.DbConnectionModelLoaderOptions();
                        configurator?.Invoke(options);

                        var modelLoader = new DbConnectionModelLoader(() => managerSql.GetConnection(), options);

                        return modelLoader;
                    }
                    else
                    {
                        throw new EasyQueryManagerException($"Manager must be of type {typeof(EasyQueryManagerSql)}");
                    }
                    
                });
        }

        public static void UseDbCommandTuner<T>(this EasyQueryOptions options, Action<EasyQueryManager, T> tuner) where T: DbCommand
        {
            // The command is cast with "as", so a command of another type reaches the tuner as
            // null. A later call replaces the previous tuner.
            options.DbCommandTuner = (manager, command) => tuner?.Invoke(manager, command as T);
        }

        public static void UseSqlFormats(this EasyQueryOptions options, Db.FormatType formatType, Action<SqlFormats> formatsTuner = null)
        {
            // Built at once and stored as the final formats, so GetSqlFormats returns it unchanged
            // and ignores the database-type and stored tuners.
            var formats = new Db.SqlFormats();
            formats.SetDefaultFormats(formatType);
            if (formatsTuner != null)
            {
                formatsTuner(formats);
            }
            options.SetSqlFormats(formats);
        }

        public static void UseSqlFormats(this EasyQueryOptions options, Action<SqlFormats> formatsTuner)
        {
            if (formatsTuner == null)
                throw new ArgumentNullException(nameof(formatsTuner));
 
            //Since we don't know the db type yet we just store the tuner function.
            //It will be called later after the connection type will be known.
            options._internalData["SqlFormatsTuner"] = formatsTuner;
        }

        internal static void SetSqlFormats(this EasyQueryOptions options, Db.SqlFormats formats)
        {
            options._internalData["SqlFormats"] = formats;
        }

        internal static void SetSqlFormatsType(this EasyQueryOptions options, Db.FormatType formatType)
        {
            // The service provider is ignored; only the captured format type is applied.
            Action<Db.SqlFormats, IServiceProvider> tuner = (formats, _) => {
                formats.SetDefaultFormats(formatType);
            };
            options.SetSqlFormatsType(tuner);
        }

        internal static void SetSqlFormatsType(this EasyQueryOptions options, Action<Db.SqlFormats, IServiceProvider> tuner)
        {
            options._internalData["SqlFormatsDbTypeTuner"] = tuner;
        }

        internal static SqlFormats GetSqlFormats(this EasyQueryOptions options, IServiceProvider services)
        {
            // For example, after UseDbConnection of the Npgsql connection type and
            // UseSqlFormats(tuner), the first call creates formats, applies PostgreSql defaults
            // and then the tuner.
            if (!options._internalData.TryGetValue("SqlFormats", out var _formats))
            {
                var f = new SqlFormats();
                if (options._internalData.TryGetValue("SqlFormatsDbTypeTuner", out var _f))
                {
                    (_f as Action<SqlFormats, IServiceProvider>)?.Invoke(f, services);
                }
                if (options._internalData.TryGetValue("SqlFormatsTuner", out _f))
                {
                    (_f as Action<SqlFormats>)?.Invoke(f);
                }

                // Cached, so tuners registered after the first call are not applied.
                options.SetSqlFormats(f);
                return f;
            }
            else
            {
                return (Db.SqlFormats)_formats;
            }     
        }
    }
}
