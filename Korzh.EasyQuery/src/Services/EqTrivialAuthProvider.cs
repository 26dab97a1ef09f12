/*
 * Grants every action to every manager by always resolving to true.
 */
using System.Threading.Tasks;

namespace Korzh.EasyQuery.Services
{
    public class EqTrivialAuthProvider : IEqAuthProvider
    {
        public Task<bool> IsAuthorizedAsync(EasyQueryManagerBase eqManager, string action)
        {
            return Task.FromResult(true);
        }
    }
}
