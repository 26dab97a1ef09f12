/*
 * Exception type for value editor errors, with optional message text.
 */
using System;

namespace Korzh.EasyQuery
{
    public class EqValueEditorException : Exception
    {
        public EqValueEditorException()
        { }

        public EqValueEditorException(string message) : base(message)
        {
        }

    }
}
