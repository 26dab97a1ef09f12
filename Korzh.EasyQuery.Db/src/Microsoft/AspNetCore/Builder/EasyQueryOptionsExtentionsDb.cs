using System;
using System.Data.Common;
using Korzh.EasyQuery.Db;
using Korzh.EasyQuery.Services;

namespace Microsoft.AspNetCore.Builder
{
    public static class EasyQueryOptionsExtentionsDb
    {
        /// <summary>
        /// Configures the connection to the database.
        /// </summary>
        /// <typeparam name="T">Type of DB connection</typeparam>
        /// <param name="options">Options of EasyQuery for ASP.NET Core</param>
        /// <param name="connectionString">Connection string to the database.</param>
        public static void UseDbConnection<T>(this EasyQueryOptions options, string connectionString = null)
            where T : DbConnection
        {
            // The connection factory runs on every resolve, so each call yields a new connection;
            // the string passed here wins over options.ConnectionString, which is read at resolve
            // time, not now.
            options.UseConnection((services, modelId) =>
            {
                // T needs a public parameterless constructor, or this throws at resolve time.
                var connection = Activator.CreateInstance<T>();
                connection.ConnectionString = connectionString ?? options.ConnectionString;
                return connection;
            });
        }

        public static void UseDbConnection(this EasyQueryOptions options, Func<IServiceProvider, string, DbConnection> resolver)
        {
            options.UseConnection(resolver);
        }

        /// <summary>
        /// The loader is built lazily per service provider, and the configurator runs on a fresh
        /// options object each time.
        /// </summary>
        public static void UseDbConnectionModelLoader(this EasyQueryOptions easyQueryOptions, Action<DbConnectionLoaderOptions> configurator = null)
        {
            easyQueryOptions.UseModelLoader(services => 
            {
                var options = new DbConnectionLoaderOptions();
                configurator?.Invoke(options);
                // The model id is passed as null, and with no connection resolver set the loader
                // receives a null connection.
                var connection = easyQueryOptions.ConnectionResolver?.Invoke(services, null) as DbConnection;
                return new DbConnectionModelLoader(connection, options);
            });
        }

        public static void UseDbCommandTuner<T>(this EasyQueryOptions options, Action<T> tuner)
          where T : DbCommand
        {
            // If the command is not a T, the tuner gets null rather than being skipped.
            options.DbCommandTuner = command => tuner?.Invoke(command as T);
        }

        /// <summary>
        /// Sets the SQL formats predefined for the specified database type.
        /// </summary>
        /// <param name="options">Options of EasyQuery for ASP.NET Core</param>
        /// <param name="formatType">The type of the database format.</param>
        public static void UseSqlFormats(this EasyQueryOptions options, FormatType formatType)
        {
            var formats = new DbQueryFormats();
            formats.SetDefaultFormats(formatType);
            options.SetFormats(formats);
        }

        /// <summary>
        /// Sets the SQL formats configured by the specified action.
        /// </summary>
        /// <param name="options">Options of EasyQuery for ASP.NET Core</param>
        /// <param name="formatsTuner">The action that configures the formats.</param>
        public static void UseSqlFormats(this EasyQueryOptions options, Action<DbQueryFormats> formatsTuner)
        {
            // Rejected up front because a default format set would otherwise be applied silently.
            if (formatsTuner == null)
                throw new ArgumentNullException(nameof(formatsTuner));

            var formats = new DbQueryFormats();
            formatsTuner(formats);
            options.SetFormats(formats);
        }
  }
}
