/*
 * Exception for expression errors, constructed with or without a message.
 */
using System;
using Newtonsoft.Json;
using MJ = Newtonsoft.Json.JsonConvert;

namespace Korzh.EasyQuery
{
    public class EqExpressionException: Exception
    {
        public EqExpressionException(): base() { }
        
        public EqExpressionException(string message) : base(message) { }
    }
}
