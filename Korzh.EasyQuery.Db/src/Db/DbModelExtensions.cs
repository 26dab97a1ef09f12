using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Reflection;

namespace Korzh.EasyQuery.Db
{
    public static class DbModelExtensions
    {
        /// <summary>
        /// Fills the model with metadata, inferred from the columns and rows of the <see cref="DataTable"/> class.
        /// </summary>
        /// <param name="model">EasyQuery model.</param>
        /// <param name="dataTable">The data table.</param>
        /// <param name="createEntity">If set to true then as a results the new root entity will be generated.</param>
        public static void FillByDataTable(this DbModel model, DataTable dataTable, bool createEntity)
        {
            DbTableModelExtractor extractor = new DbTableModelExtractor(model);
            extractor.Extract(dataTable, createEntity);
        }

        /// <summary>
        /// Fills the model with metadata, retrieved from a live connection to database.
        /// </summary>
        /// <param name="model">EasyQuery DbModel instance</param>
        /// <param name="connection">DbConnection instance. Must be open.</param>
        /// <param name="options">Options describing how to connect model metadata from database.</param>
        public static void LoadFromConnection(this DbModel model, DbConnection connection, DbConnectionModelLoaderOptions options = null)
        {
            // The connection must be non-null. A gate type is chosen by matching its declared
            // ConnectionType to the connection's exact type name.
            if (connection == null)
                throw new ArgumentNullException("connection", "Can't load model model because of null connection");

            DbGate dbGate = FindDbGateByConnection(connection);
            if (dbGate != null)
            {
                model.FillByDbGate(dbGate, options);
            }
            else
                throw new DataModel.Error("Can't find DbGate class for this type of connection: " + connection.GetType().ToString());
        }

        /// <summary>
        /// Fills the model with metadata, retrieved from a live connection to database.
        /// </summary>
        /// <param name="model">EasyQuery DbModel instance</param>
        /// <param name="dbGate">A class instance inherited from DbGate class that knows how to connect to live DataBase.</param>
        /// <param name="options">Options describing how to connect model metadata from database.</param>
        public static void FillByDbGate(this DbModel model, DbGate dbGate, DbConnectionModelLoaderOptions options = null)
        {
            DbGateModelExtractor extractor = new DbGateModelExtractor(model, dbGate, options);
            extractor.Extract();
        }

        private static DbGate FindDbGateByConnection(DbConnection connection)
        {
            var connectionTypeName = connection.GetType().FullName;

            // Every registered gate type must expose a public static ConnectionType property, or
            // loading stops with NotImplementedException.
            foreach (Type dbGateType in DbGate.DbGateTypes)
            {
                var propInfo = dbGateType.GetTypeInfo().GetProperty("ConnectionType", BindingFlags.Public | BindingFlags.Static);
                if (propInfo == null)
                    throw new NotImplementedException("No ConnectionType property defined for " + dbGateType.FullName + " type");
                var classConnTypeName = (propInfo.GetValue(null) as Type).FullName;
                if (classConnTypeName == connectionTypeName)
                {
                    try
                    {
                        var dbGate = (DbGate)Activator.CreateInstance(dbGateType);
                        dbGate.Connection = connection;
                        return dbGate;
                    }
                    catch (DbGateException dgex)
                    {
                        throw dgex;
                    }
                    catch { } //skip it
                }
            }
            // Null when no gate type matches, which makes LoadFromConnection throw.
            return null;
        }
    }
}
