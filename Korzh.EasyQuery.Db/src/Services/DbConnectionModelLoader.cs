/*
 * Fills a DbModel from a live database connection. The connection comes from a resolver function,
 * or from a fixed connection wrapped in one. LoadModelAsync sets the model id, loads synchronously
 * and returns a completed task with true.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Korzh.EasyQuery.Db;

namespace Korzh.EasyQuery.Services
{
    public class DbConnectionModelLoader : IModelLoader
    {
        private readonly Func<DbConnection> _connectionResolver;

        private readonly DbConnectionModelLoaderOptions _options;

        public DbConnectionModelLoader(DbConnection connection, DbConnectionModelLoaderOptions options)
        {
            // The same connection instance is returned on every load.
            _connectionResolver = () => connection;
            _options = options;
        }

        public DbConnectionModelLoader(Func<DbConnection> connectionResolver, DbConnectionModelLoaderOptions options)
        {
            _connectionResolver = connectionResolver;
            _options = options;
        }

        public Task<bool> LoadModelAsync(DataModel model, string modelId)
        {
            model.ID = modelId;
            if (model is DbModel dbModel)
            {
                // Runs synchronously.
                dbModel.LoadFromConnection(_connectionResolver(), _options);
            }
            else
            {
                // Any model that is not a DbModel is rejected, even though its ID has already been
                // set.
                throw new ModelLoaderException("Data model type must be DbModel");
            }
            return Task.FromResult(true);
        }
    }
}
