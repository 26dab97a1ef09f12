/*
 * Names the string identifiers of the service actions: getting the model, loading, listing,
 * creating, saving, removing and syncing queries, executing a query, fetching value lists, and
 * exporting results.
 */
namespace Korzh.EasyQuery.Services
{
    public static class EqAction {
        public const string GetModel = "GetModel";
        public const string GetQuery = "GetQuery";
        public const string GetQueryList = "GetQueryList";
        public const string NewQuery = "NewQuery";
        public const string SaveQuery = "SaveQuery";
        public const string RemoveQuery = "RemoveQuery";
        public const string SyncQuery = "SyncQuery";
        public const string ExecuteQuery = "ExecuteQuery";
        public const string GetValueList = "GetValueList";
        public const string ExportResult = "ExportResult";
    }
}
