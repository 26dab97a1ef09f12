/*
 * Collects the settings an EasyQuery manager is built from: flags, paging, the default model ID,
 * and resolver functions that create the manager, model loader, query store, connection and auth
 * provider from a service provider. Use* methods replace a single resolver, while Add* methods
 * append to the lists of value-list resolvers, pre-execute tuners and builder tuners that
 * EasyQueryManagerBase copies when constructed.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Korzh.EasyQuery.JsonConverters;


namespace Korzh.EasyQuery.Services
{

    public class EasyQueryOptions
    {
        public string Endpoint { get; set; } = "/api/easyquery";

        public ManagerResolverFunc ManagerResolver { get; private set; }

        public Func<IServiceProvider, IModelLoader> ModelLoaderResolver { get; private set; }

        public Func<IServiceProvider, IQueryStore> QueryStoreResolver { get; private set; }

        /// <summary>
        /// Get or set the default data model id
        /// </summary>
        public string DefaultModelId { get; set; }

        public List<IValueListResolver> ValueListResolvers { get; } = new List<IValueListResolver>();


        /// <summary>
        /// Wraps the function in CustomValueListResolver so it joins the same ordered list as the
        /// other resolvers.
        /// </summary>
        public void AddValueListResolver(Func<string, IEnumerable<ListItem>> resolver)
        {
            ValueListResolvers.Add(new CustomValueListResolver(resolver));
        }

        public void AddPreExecuteTuner(IEasyQueryManagerTuner tuner)
        {
            PreExecuteTuners.Add(tuner);
        }

        public Func<IServiceProvider, string, object> ConnectionResolver { get; private set; }

        public Func<IServiceProvider, IEqAuthProvider> AuthProviderResolver { get; private set; }


        public bool StoreModelInCache { get; set; }

        public bool StoreQueryInCache { get; set; }

        public bool BuildWithParameters { get; set; }

        public bool BuildQueryOnSync { get; set; }

        public bool SaveQueryOnSync { get; set; }

        public bool SaveNewQuery { get; set; }

        public string ConnectionString { get; set; }

        public Action<DataModel> ModelTuner { get; private set; }

        /// <summary>
        /// Page size 20 until UsePaging sets another; each manager copies size and Enabled into its
        /// own PagingSettings.
        /// </summary>
        public PagingSettings Paging { get; private set; } = new PagingSettings(20L);

        public bool QueryRecordCount { get; set; } = true;

        public Action<object> DbCommandTuner { get; set; }

        /// <summary>
        /// Filled through AddPreExecuteTuner and copied by each manager in order.
        /// </summary>
        internal IList<IEasyQueryManagerTuner> PreExecuteTuners = new List<IEasyQueryManagerTuner>();

        public List<Action<IQueryBuilder>> BuilderTuners { get; } = new List<Action<IQueryBuilder>>();


        /// <summary>
        /// A manager resolver registered in the container becomes the default ManagerResolver,
        /// which UseManager can replace.
        /// </summary>
        public EasyQueryOptions(IServiceProvider services)
        {
            var resolver = (IEasyQueryManagerResolver)services.GetService(typeof(IEasyQueryManagerResolver));
            if (resolver != null) {
                ManagerResolver = resolver.GetManager;
            }
            DefaultModelId = "__default";
        }



        public void UseManager(ManagerResolverFunc managerResolver)
        {
            ManagerResolver = managerResolver;
        }

        public void UseManager<TEQManager>() where TEQManager : EasyQueryManagerBase
        {
            // The manager is created by reflection, so TEQManager needs a public constructor
            // taking an IServiceProvider and an EasyQueryOptions, or Activator throws when a
            // manager is resolved.
            UseManager((services, options) => (EasyQueryManagerBase)Activator.CreateInstance(typeof(TEQManager), new object[] { services, options }));
        }

        public void UseModelLoader(Func<IServiceProvider, IModelLoader> resolver)
        {
            this.ModelLoaderResolver = resolver;
        }

        public void UseQueryStore(Func<IServiceProvider, IQueryStore> resolver)
        {
            QueryStoreResolver = resolver;
        }

        public void UseConnection(Func<IServiceProvider, string, object> connectionResolver)
        {
            ConnectionResolver = connectionResolver;
        }

        public void UseAuthProvider(Func<IServiceProvider, IEqAuthProvider> authProviderResolver)
        {
            AuthProviderResolver = authProviderResolver;
        }

        /// <summary>
        /// Changes the shared Paging object, so managers created afterwards pick up the new size.
        /// </summary>
        public void UsePaging(long pageSize)
        {
            Paging.Enabled = true;
            Paging.PageSize = pageSize;
        }

        public void UseModelTuner(Action<DataModel> tuner) {
            ModelTuner = tuner;
        }

        public void AddBuilderTuner(Action<IQueryBuilder> builderTuner) {
            BuilderTuners.Add(builderTuner);
        }

        /// <summary>
        /// Formats are copied into each builder when the tuners run, not at this call, so later
        /// changes to the formats object reach builders built afterwards.
        /// </summary>
        public void SetFormats(QueryFormats formats)
        {
            AddBuilderTuner(builder => {
                builder.Formats.CopyFrom(formats);
            });
        }

    }
}
