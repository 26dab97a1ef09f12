using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Unity.Interception.InterceptionBehaviors;
using Unity.Interception.PolicyInjection.Pipeline;

namespace MelroVan.BL.Audit
{
    /// <summary>
    /// Base for audit interceptors: always executes and adds no extra interfaces.
    /// </summary>
    public abstract class BaseInterceptionBehavior : IInterceptionBehavior
    {
        public abstract IMethodReturn Invoke(IMethodInvocation input, GetNextInterceptionBehaviorDelegate getNext);


        public IEnumerable<Type> GetRequiredInterfaces()
        {
            return Enumerable.Empty<Type>();
        }

        public bool WillExecute => true;

        /// <summary>
        /// Extracts strongly-typed argument from method invocation by name
        /// </summary>
        /// <typeparam name="T">type of argument</typeparam>
        /// <param name="input">method invocation object</param>
        /// <param name="name">name of parameter</param>
        /// <param name="defaultValue">default value to use if parameter is missing or null</param>
        /// <returns>extracted argument</returns>
        protected T GetInvocationArgument<T>(IMethodInvocation input, string name, T defaultValue = null)
            where T : class
        {
            var args = input.Arguments;
            // Returns the default when the parameter is absent, null, or not of type T.
            if (args.ContainsParameter(name))
            {
                var argument = args[name] as T;
                return argument ?? defaultValue;
            }

            return defaultValue;
        }

        /// <summary>
        /// Value-type counterpart: falls back to the default when the parameter is absent or of
        /// another type.
        /// </summary>
        protected T GetInvocationValue<T>(IMethodInvocation input, string name, T defaultValue = default(T))
        {
            var args = input.Arguments;
            if (args.ContainsParameter(name))
            {
                if (args[name] is T)
                {
                    return (T)args[name];
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Executes method invocation and measures the time it takes using StopWatch
        /// </summary>
        /// <param name="input">method invocation object</param>
        /// <param name="getNext">next method to call</param>
        /// <param name="startTime">start time of invocation</param>
        /// <param name="elapsed">elapsed time of invocation</param>
        /// <returns>return value from the method call</returns>
        protected IMethodReturn BenchmarkCall(IMethodInvocation input, GetNextInterceptionBehaviorDelegate getNext,
            out DateTime startTime, out TimeSpan elapsed)
        {
            // Start time is wall-clock UTC for the log, while the Stopwatch gives the precise
            // duration.
            startTime = DateTime.UtcNow;
            var timer = new Stopwatch();
            timer.Start();
            // Exceptions from the call come back inside the returned IMethodReturn; elapsed still
            // covers the whole call.
            var ret = getNext.Invoke()(input, getNext);
            timer.Stop();
            elapsed = timer.Elapsed;
            return ret;
        }
    }
}
