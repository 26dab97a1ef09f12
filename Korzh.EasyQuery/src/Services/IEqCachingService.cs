/*
 * A store of string values keyed by strings, which can be both read and written.
 */
namespace Korzh.EasyQuery.Services
{
    public interface IEqCachingService
    {
        string GetValue(string key);

        void PutValue(string key, string value);
    }
}
