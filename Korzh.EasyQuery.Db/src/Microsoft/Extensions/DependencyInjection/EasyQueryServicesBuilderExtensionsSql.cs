/*
 * Wires the SQL-based query manager into dependency injection. UseSqlManager registers a resolver
 * that creates an EasyQueryManagerSql from the options and service provider, and RegisterDbGate
 * forwards a gate type to the manager's static registration.
 */
using System;
using Korzh.EasyQuery.Db;
using Korzh.EasyQuery.Services;

namespace Microsoft.Extensions.DependencyInjection
{
    public class EasyQueryManagerSqlResolver : IEasyQueryManagerResolver
    {
        public EasyQueryManagerBase GetManager(IServiceProvider services, EasyQueryOptions options)
        {
            return new EasyQueryManagerSql(options, services);
        }
    }

    public static class EasyQueryServicesBuilderExtensionsSql
    {
        public static EasyQueryServicesBuilder UseSqlManager(this EasyQueryServicesBuilder builder)
        {
            builder.Services.AddTransient<IEasyQueryManagerResolver, EasyQueryManagerSqlResolver>();
            return builder;
        }

        public static EasyQueryServicesBuilder RegisterDbGate<TDbGate>(this EasyQueryServicesBuilder builder) where TDbGate : DbGate
        {
            // The registration is stored statically on EasyQueryManagerSql, not in this builder's
            // service collection.
            EasyQueryManagerSql.RegisterDbGate<TDbGate>();
            return builder;
        }
    }
}
