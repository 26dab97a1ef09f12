/*
 * A do-nothing ILoggingProvider: every logging method discards its arguments, and GetLogger hands
 * back this same instance whatever the name. Logger's static constructor installs it as the
 * default, so Logger calls made before SetProvider still check their arguments but write nothing
 * anywhere.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace MelroVan.Framework.Core.Logging
{
    [ExcludeFromCodeCoverage]
    public class EmptyLoggingProvider : ILoggingProvider
    {
        public void LogException(Exception exception)
        {
        }

        public void LogException(string message)
        {
        }

        public void LogException(string message, Exception exception)
        {
        }

        public void LogException(string message, string title, Exception exception)
        {
        }

        public void LogError(string message)
        {
        }

        public void LogInfo(string message)
        {
        }

        public void LogDebug(string message)
        {
        }

        public void LogDebugFormat(string format, params object[] args)
        {
        }

        public void LogInfoFormat(string format, params object[] args)
        {
        }

        public void LogErrorFormat(string format, params object[] args)
        {
        }

        public void LogExceptionFormat(string format, params object[] args)
        {
        }

        public ILoggingProvider GetLogger(string loggerName)
        {
            // Ignores loggerName, so every named logger shares this one instance and its
            // discard-everything behaviour.
            return this;
        }
    }
}
