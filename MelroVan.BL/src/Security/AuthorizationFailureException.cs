/*
 * Exception that carries an optional HelpText alongside its message. User.EnsureAuthorizedFor
 * fills it from the refused authorization result, so the catching code can show extra guidance.
 */
using System;

namespace MelroVan.BL.Security
{
    public class AuthorizationFailureException : Exception
    {
        public string HelpText { get; set; }

        public AuthorizationFailureException(string message) : base(message)
        {
        }

        public AuthorizationFailureException(string message, string helpText) : base(message)
        {
            HelpText = helpText;
        }
    }
}
