/*
 * Loads a data model by its ID and reports through the returned bool whether loading succeeded.
 */
using System.Threading.Tasks;

namespace Korzh.EasyQuery.Services
{
    public interface IModelLoader
    {
        Task<bool> LoadModelAsync(DataModel model, string modelId);
    }
}
