/*
 * Contract for asynchronously building an AggregatesContainer, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Korzh.EasyQuery.Services
{
    public interface IAggregatesContainerBuilder
    {
        Task<AggregatesContainer> BuildAsync(CancellationToken ct);
    }
}
