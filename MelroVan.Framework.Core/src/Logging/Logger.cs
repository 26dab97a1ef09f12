using System;

namespace MelroVan.Framework.Core.Logging
{
    /// <summary>
    /// Static Logger Service. 
    /// Uses the Adapter pattern to wrap any 3rd party logger of your choice
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Shared by every caller; replacing it affects all later log calls across the application.
        /// </summary>
        internal static ILoggingProvider LoggingProvider;

        /// <summary>
        /// Starts with the silent provider so calls never meet a null provider unless one is set
        /// later.
        /// </summary>
        static Logger()
        {
            LoggingProvider = new EmptyLoggingProvider();
        }

        /// <summary>
        /// Sets the provider which will be used by the logger to log stuff.
        /// </summary>
        /// <param name="loggingProvider">The provider of logging stuff to the library.</param>
        public static void SetProvider(ILoggingProvider loggingProvider)
        {
            // No null check here; passing null makes every later log call throw a
            // NullReferenceException.
            LoggingProvider = loggingProvider;
        }

        /// <summary>
        /// Delegates naming to the current provider, so the result depends on which provider was
        /// set at the time of the call.
        /// </summary>
        public static ILoggingProvider GetProvider(string loggerName)
        {
            return LoggingProvider.GetLogger(loggerName);
        }

        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void LogException(string message)
        {
            // Null and empty messages are both rejected with ArgumentNullException, even though an
            // empty string is not null.
            if (string.IsNullOrEmpty(message))
                throw new ArgumentNullException(nameof(message));

            LoggingProvider.LogException(message);
        }

        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        public static void LogException(Exception exception)
        {
            // A null exception is refused up front so the provider never receives one.
            if (exception == null)
                throw new ArgumentNullException(nameof(exception));

            // An AggregateException is logged through its full ToString text, which lists every
            // inner exception, not only the outer message.
            if (exception is AggregateException)
                LoggingProvider.LogException(exception.ToString(), exception);
            else
                LoggingProvider.LogException(exception);
        }

        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="exception">The exception.</param>
        public static void LogException(string message, Exception exception)
        {
            if (string.IsNullOrEmpty(message))
                throw new ArgumentNullException(nameof(message));

            if (exception == null)
                throw new ArgumentNullException(nameof(exception));

            // For an AggregateException the caller's message is dropped and replaced by the
            // exception's full text.
            if (exception is AggregateException)
                LoggingProvider.LogException(exception.ToString(), exception);
            else
                LoggingProvider.LogException(message, exception);
        }

        /// <summary>
        /// Unlike the message, the title may be empty; only null is rejected.
        /// </summary>
        public static void LogException(string message, string title, Exception exception)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException(nameof(message));
            }

            if (title == null)
            {
                throw new ArgumentNullException(nameof(title));
            }

            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }
            
            // The title is not passed on for an AggregateException, since the two-argument
            // overload is used with the exception text.
            if (exception is AggregateException)
            {
                LoggingProvider.LogException(exception.ToString(), exception);
            }
            else
            {
                LoggingProvider.LogException(message, title, exception);
            }
        }

        /// <summary>
        /// Logs the error.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void LogError(string message)
        {
            if (string.IsNullOrEmpty(message))
                throw new ArgumentNullException(nameof(message));

            LoggingProvider.LogError(message);
        }

        /// <summary>
        /// Logs the information.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void LogInfo(string message)
        {
            if (string.IsNullOrEmpty(message))
                throw new ArgumentNullException(nameof(message));

            LoggingProvider.LogInfo(message);
        }

        /// <summary>
        /// logs Debug level messages
        /// </summary>
        /// <param name="message">The message.</param>
        public static void LogDebug(string message)
        {
// ReSharper disable once InvertIf
            if (string.IsNullOrEmpty(message))
                throw new ArgumentNullException(nameof(message));

            LoggingProvider.LogDebug(message);
        }

        /// <summary>
        /// Logs a formatted log message at debug level
        /// </summary>
        /// <param name="format">formatted text message to log</param>
        /// <param name="args">array of arguments to be used when formatting</param>
        public static void LogDebugFormat(string format, params object[] args)
        {
            // ReSharper disable once InvertIf
            if (string.IsNullOrEmpty(format))
                throw new ArgumentNullException(nameof(format));

            // Arguments are passed through unchecked; a null or short args array is left for the
            // provider to handle.
            LoggingProvider.LogDebugFormat(format, args);
        }

        /// <summary>
        /// Logs a formatted text message at information level
        /// </summary>
        /// <param name="format">format of the message to log</param>
        /// <param name="args">arguments to the message</param>
        public static void LogInfoFormat(string format, params object[] args)
        {
            if (string.IsNullOrEmpty(format))
                throw new ArgumentNullException(nameof(format));

            LoggingProvider.LogInfoFormat(format, args);
        }

        /// <summary>
        /// Logs a formatted text message at error level
        /// </summary>
        /// <param name="format">format of the message to log</param>
        /// <param name="args">arguments to the message</param>
        public static void LogErrorFormat(string format, params object[] args)
        {
            // ReSharper disable once InvertIf
            if (string.IsNullOrEmpty(format))
                throw new ArgumentNullException(nameof(format));

            LoggingProvider.LogErrorFormat(format, args);
        }

        /// <summary>
        /// Logs a formatted text message at Exception level
        /// </summary>
        /// <param name="format">format of the message to log</param>
        /// <param name="args">arguments to the message</param>
        public static void LogExceptionFormat(string format, params object[] args)
        {
            // ReSharper disable once InvertIf
            if (string.IsNullOrEmpty(format))
                throw new ArgumentNullException(nameof(format));

            LoggingProvider.LogExceptionFormat(format, args);
        }
    }
}
