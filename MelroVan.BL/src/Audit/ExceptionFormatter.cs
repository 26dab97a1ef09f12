using System;
using System.Collections.Generic;
using System.Text;

namespace MelroVan.BL.Audit
{
    /// <summary>
    /// Provides useful extensions to format exception class for human consumption (e.g. in logging)
    /// </summary>
    public static class ExceptionFormatter
    {
        /// <summary>
        /// Formats exception and its inner exception to produce nice human readable output
        /// </summary>
        /// <param name="exception">exception object</param>
        /// <returns>human readable string</returns>
        public static string ToReadableString(this Exception exception)
        {
            // A null exception yields null, so success entries store no exception text.
            if (exception == null)
            {
                return null;
            }

            var builder = new StringBuilder();

            builder.AppendFormat("Message: {0} \r\n", exception.Message);
            builder.AppendFormat("Type: {0} \r\n", exception.GetType().Name);
            builder.AppendFormat("Source: {0} \r\n", exception.Source);
            builder.AppendFormat("Stack trace: {0} \r\n", exception.StackTrace);

            if (exception.InnerException != null)
            {
                builder.AppendLine("\r\nINNER EXCEPTION:");
                // Recurses through the whole inner exception chain, each level under its own
                // heading.
                builder.AppendLine(ToReadableString(exception.InnerException));
            }

            return builder.ToString();
        }
    }
}
