/*
 * A caching service that stores string values in the ASP.NET Core session of the request current
 * at construction. Session middleware must be configured, because reading HttpContext.Session
 * otherwise throws.
 */
using Microsoft.AspNetCore.Http;

namespace Korzh.EasyQuery.Services
{
    public class EqSessionCachingService : IEqCachingService
    {
        private readonly HttpContext _httpContext;

        public EqSessionCachingService(IHttpContextAccessor httpContextAccessor)
        {
            _httpContext = httpContextAccessor.HttpContext;
        }

        public string GetValue(string key)
        {
            return _httpContext.Session.GetString(key);
        }

        public void PutValue(string key, string value)
        {
            _httpContext.Session.SetString(key, value);
        }
    }
}
