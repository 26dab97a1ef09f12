/*
 * Times calls with a Stopwatch and writes the elapsed milliseconds at debug level to the "perf"
 * logging provider, in the form Type.Method|ms|. One overload wraps a Unity interception pipeline
 * step and passes GetType, ToString and GetHashCode through untimed. The other times any delegate
 * under caller-supplied type and method names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using Microsoft.Practices.Unity.InterceptionExtension;
using MelroVan.Framework.Core.Logging;

namespace MelroVan.Framework.Core.Performance
{
    [ExcludeFromCodeCoverage]
    public static class Profiler
    {
        private static readonly ILoggingProvider logger = Logger.GetProvider("perf");

        private static readonly HashSet<string> ignoreMethods = new HashSet<string>
                                                            {
                                                                "GetType",
                                                                "ToString",
                                                                "GetHashCode"
                                                            };

        public static IMethodReturn Meassure(IMethodInvocation input, GetNextInterceptionBehaviorDelegate getNext)
        {
            // The check matches the method name only, so any method named ToString, GetType or
            // GetHashCode also goes untimed.
            if (ignoreMethods.Contains(input.MethodBase.Name))
            {
                return getNext().Invoke(input, getNext);
            }

            var timer = new Stopwatch();
            timer.Start();
            // An exception from the target comes back inside the returned IMethodReturn, which
            // LoggingInterceptionBehaiour checks, so the timing is still logged.
            var result = getNext().Invoke(input, getNext);
            timer.Stop();
            // For example, a 42 ms call to Get on OrderService logs "OrderService.Get|42|".
            logger.LogDebugFormat("{0}.{1}|{2}|", input.Target.GetType().Name, input.MethodBase.Name, timer.ElapsedMilliseconds);
            return result;
        }

        public static TResult Meassure<TResult>(string typeName, string methodName, Func<TResult> input)
        {
            var timer = new Stopwatch();
            timer.Start();
            // If the delegate throws, the exception propagates and nothing is logged.
            var result = input();
            timer.Stop();
            logger.LogDebugFormat("{0}.{1}|{2}|", typeName, methodName, timer.ElapsedMilliseconds);
            return result;
        }
    }
}
