using System;

namespace MelroVan.Framework.Core.Logging
{
    /// <summary>
    /// Interface of a provider for the static logger service that you can access from your entire application
    /// Use an implementation of this interface to hook up your favorite logging framework such as log4net.
    /// </summary>
    public interface ILoggingProvider
    {
        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        void LogException(Exception exception);

        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="message">The message.</param>
        void LogException(string message);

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

        /// <summary>
        /// Logs a formatted log message at debug level
        /// </summary>
        /// <param name="format">formatted text message to log</param>
        /// <param name="args">array of arguments to be used when formatting</param>
        void LogDebugFormat(string format, params object[] args);

        /// <summary>
        /// Logs a formatted text message at information level
        /// </summary>
        /// <param name="format">format of the message to log</param>
        /// <param name="args">arguments to the message</param>
        void LogInfoFormat(string format, params object[] args);

        /// <summary>
        /// Logs a formatted text message at error level
        /// </summary>
        /// <param name="format">format of the message to log</param>
        /// <param name="args">arguments to the message</param>
        void LogErrorFormat(string format, params object[] args);

        /// <summary>
        /// Logs a formatted text message at Exception level
        /// </summary>
        /// <param name="format">format of the message to log</param>
        /// <param name="args">arguments to the message</param>
        void LogExceptionFormat(string format, params object[] args);

        /// <summary>
        /// Returns a logger provider for the given logger name.
        /// </summary>
        /// <param name="loggerName">The name for your logger, use whatever is relevant for you, for example the static void Main function name.</param>
        /// <returns>A logger provider via which the logger can be interacted with.</returns>
        ILoggingProvider GetLogger(string loggerName);
    }
}
