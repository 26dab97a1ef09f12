/*
 * An exception for result-set errors that carries only a message; GdtResultSet.AddColumn throws it
 * once data filling has started.
 */
using System;
using System.Dynamic;

namespace Korzh.EasyQuery.Services
{
    public class EqResultSetError : Exception
    {
        public EqResultSetError(string message) : base(message) {

        }
    }
}
