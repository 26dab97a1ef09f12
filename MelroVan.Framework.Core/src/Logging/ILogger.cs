using System;

namespace MelroVan.Framework.Core.Logging
{
    /// <summary>
    /// Interface of a static logger service that you can access from your entire application
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="message">The message.</param>
        void LogException(string message);

        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        void LogException(Exception exception);

        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="exception">The exception.</param>
        void LogException(string message, Exception exception);

        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="title">The title.</param>
        /// <param name="exception">The exception.</param>
        void LogException(string message, string title, Exception exception);

        /// <summary>
        /// Logs an error.
        /// </summary>
        /// <param name="message">The message.</param>
        void LogError(string message);

        /// <summary>
        /// Logs an information.
        /// </summary>
        /// <param name="message">The message.</param>
        void LogInfo(string message);

        /// <summary>
        /// logs Debug level messages
        /// </summary>
        /// <param name="message">The message.</param>
        void LogDebug(string message);
    }
}
