/*
 * Client execution options; Page stays -1 when the JSON omits it.
 */
namespace Korzh.EasyQuery.Services
{
    public class ExecuteQueryOptions
    {
        public int Page { get; set; } = -1;
    }
}
