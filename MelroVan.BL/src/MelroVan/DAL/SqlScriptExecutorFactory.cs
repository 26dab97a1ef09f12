/*
 * Chooses the ISqlScriptExecutor for a database provider name from all executors registered in the
 * service container, and throws when none matches.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using MelroVan.Interfaces;

namespace MelroVan.DAL
{
    public class SqlScriptExecutorFactory : ISqlScriptExecutorFactory
    {
        private readonly IServiceProvider serviceProvider;

        public SqlScriptExecutorFactory(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        public ISqlScriptExecutor GetSqlScriptExecutor(string provider)
        {
            // Each call resolves every registration afresh, and instance lifetimes follow how each
            // executor was registered.
            var scriptExecutors = serviceProvider.GetServices<ISqlScriptExecutor>();

            foreach (var scriptExecutor in scriptExecutors)
            {
                // The comparison is ordinal and case-sensitive, so "SqlServer" does not match
                // "sqlserver". The first match in registration order wins.
                if (scriptExecutor.Provider.Equals(provider))
                {
                    return scriptExecutor;
                }
            }

            // No match, including when nothing is registered, ends in an exception rather than a
            // null result.
            throw new ApplicationException(
                $"SqlScriptExecutor '{provider}' is not registered. " +
                $"Make sure that your ScriptExecutor class implements ISqlScriptExecutor and return correct name in Provider property."
            );
        }
    }
}
