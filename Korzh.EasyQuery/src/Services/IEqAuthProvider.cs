/*
 * Asynchronously decides whether a named action is authorized for a manager.
 */
using System.Threading.Tasks;

namespace Korzh.EasyQuery.Services
{
    public interface IEqAuthProvider
    {
        Task<bool> IsAuthorizedAsync(EasyQueryManagerBase eqManager, string action);
    }    
}
