/*
 * A Unity interception behavior that times each intercepted call through Profiler. When the method
 * return carries an exception, it throws that exception instead of returning it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Practices.Unity.InterceptionExtension;

namespace MelroVan.Framework.Core.Performance
{
    [ExcludeFromCodeCoverage]
    public class LoggingInterceptionBehaiour : IInterceptionBehavior
    {
        public IMethodReturn Invoke(IMethodInvocation input, GetNextInterceptionBehaviorDelegate getNext)
        {
            var result = Profiler.Meassure(input, getNext);

            if (result.Exception != null)
            {
                // Rethrowing with throw restarts the exception's stack trace at this line.
                throw result.Exception;
            }

            return result;
        }

        public IEnumerable<Type> GetRequiredInterfaces()
        {
            return Type.EmptyTypes;
        }

        /// <summary>
        /// Always true, so Unity includes this behavior for each intercepted call.
        /// </summary>
        public bool WillExecute => true;
    }
}
