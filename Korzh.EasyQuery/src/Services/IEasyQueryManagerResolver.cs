/*
 * Declares how a manager is obtained from the service provider and options, either through a
 * resolver function or a resolver object, together with a tuner that takes a manager and returns a
 * bool.
 */
using System;

namespace Korzh.EasyQuery.Services
{
    public delegate EasyQueryManagerBase ManagerResolverFunc(System.IServiceProvider services, EasyQueryOptions options);

    public interface IEasyQueryManagerResolver
    {

        EasyQueryManagerBase GetManager(System.IServiceProvider services, EasyQueryOptions options);
    }

    public interface IEasyQueryManagerTuner
    {

        bool Tune(EasyQueryManagerBase manager);
    }

}
