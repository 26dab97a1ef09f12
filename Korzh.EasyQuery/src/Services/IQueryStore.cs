/*
 * Asynchronous persistence for queries: load by ID, add, save with optional creation, remove by
 * model and query ID, and list all of a model's queries.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Korzh.EasyQuery.Services
{
    public interface IQueryStore
    {
        Task<bool> LoadQueryAsync(Query query, string queryId);

        Task<bool> AddQueryAsync(Query query);
        Task<bool> SaveQueryAsync(Query query, bool createIfNotExists = true);
        Task<bool> RemoveQueryAsync(string modelId, string queryId);

        Task<IEnumerable<QueryListItem>> GetAllQueriesAsync(string modelId);
    }
}
