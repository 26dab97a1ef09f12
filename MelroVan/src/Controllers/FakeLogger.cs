/*
 * A logger that discards everything: it reports every level as disabled, ignores Log calls, and
 * returns null from BeginScope, so callers must tolerate a null scope.
 */
using Microsoft.Extensions.Logging;
using System;

namespace MelroVan.Controllers
{
    internal class FakeLogger<T> : ILogger<T>
    {
        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return false;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
        }
    }
}
