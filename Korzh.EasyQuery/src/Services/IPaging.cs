/*
 * Read-only paging state: the current page, page size, page count and total record count.
 */
namespace Korzh.EasyQuery.Services
{
    public interface IPaging {
        long PageIndex { get; }
        long PageSize { get; }
        long PageCount { get; }
        long TotalRecords { get; }
    }
}
