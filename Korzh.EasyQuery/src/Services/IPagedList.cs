using System.Collections.Generic;

namespace Korzh.EasyQuery.Services
{
    /// <summary>
    /// One page of a larger sequence, with the paging numbers.
    /// </summary>
    public interface IPagedList<T> : IEnumerable<T>, IPaging
    {
    }
}
