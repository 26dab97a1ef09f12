/*
 * Coordinates one request's data model and query. It resolves a model by ID through the cache or a
 * model loader, and it creates or loads queries through the cache or a query store. It reads the
 * client's JSON (query, options, data) into its own state and leaves building and execution to
 * subclasses through GetQueryBuilderCore, ExecuteQueryCore and GetDataReader. Model, Query,
 * ClientOptions, ClientData and Paging are instance state shared by these steps, so a request body
 * is normally read first and later calls act on what it filled in. Exporters live in a static
 * table shared by all managers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Microsoft.Extensions.DependencyInjection;

// NEWTONSOFT JSON
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Korzh.EasyQuery.JsonConverters;


namespace Korzh.EasyQuery.Services
{
    public abstract class EasyQueryManagerBase
    {

        /// <summary>
        /// Process-wide map from format name to exporter, filled by RegisterExporter and shared by
        /// every manager instance; registering the same format again replaces the earlier exporter.
        /// </summary>
        private static Dictionary<string, IDataExporter> _dataExporters = new Dictionary<string, IDataExporter>();

        /// <summary>
        /// Subclasses build an IQueryBuilder for the given query; GetQueryBuilder has already
        /// replaced null options with ClientOptions.
        /// </summary>
        protected abstract IQueryBuilder GetQueryBuilderCore(Query query, JObject options);

        /// <summary>
        /// Subclasses run the current Query; ExecuteQuery calls this after the pre-execute tuners,
        /// with options defaulted to ClientOptions.
        /// </summary>
        protected abstract IEqResultSet ExecuteQueryCore(JObject options = null);

        public readonly IServiceProvider Services;

        public bool StoreModelInCache { get; set; } = true;

        public bool QueryRecordCount { get; set; } = true;

        /// <summary>
        /// Run in list order by ExecuteQuery before each execution.
        /// </summary>
        protected List<IEasyQueryManagerTuner> PreExecuteTuners = new List<IEasyQueryManagerTuner>();

        /// <summary>
        /// Tried in order by GetListCore; the first resolver that returns values wins.
        /// </summary>
        private List<IValueListResolver> _valueListResolvers = new List<IValueListResolver>();

        private List<Action<IQueryBuilder>> _builderTuners = new List<Action<IQueryBuilder>>();

        /// <summary>
        /// Flags are copied from the options, so changing them on one manager leaves the options
        /// object alone. It fails early when either cache flag is on but no IEqCachingService is
        /// registered, because GetValueFromCache calls the service without a null check.
        /// </summary>
        public EasyQueryManagerBase(IServiceProvider services, EasyQueryOptions options)
        {
          
            Services = services;

            StoreModelInCache = options.StoreModelInCache;
            StoreQueryInCache = options.StoreQueryInCache;
            SaveQueryOnSync = options.SaveQueryOnSync;
            QueryRecordCount = options.QueryRecordCount;


            CachingService = services.GetService(typeof(IEqCachingService)) as IEqCachingService;
            if (StoreModelInCache || StoreQueryInCache)
            {
                if (CachingService == null) 
                    throw new ArgumentNullException("Сaching service not registered. Use method UseSessionCache() of EasyQueryServicesBuilder or other appropriate method to do so.");
            }

            // Each manager pages on its own copy of the options' settings.
            Paging = new PagingSettings(options.Paging.PageSize) { Enabled = options.Paging.Enabled };

            // Each resolver is invoked once here with this manager's service provider; with no
            // resolver configured the loader or store stays null and TryLoadModel or TryLoadQuery
            // reports false.
            ModelLoader = options.ModelLoaderResolver?.Invoke(services);
            QueryStore = options.QueryStoreResolver?.Invoke(services);
            DefaultModelId = options.DefaultModelId;

            SaveNewQueryToStore = options.SaveNewQuery;
            ModelTuner = options.ModelTuner;

            // The lists are copied, so AddValueListResolver on this manager does not touch the
            // options, though the tuner and resolver objects themselves are the same references.
            _builderTuners.AddRange(options.BuilderTuners);

            _valueListResolvers.AddRange(options.ValueListResolvers);

            PreExecuteTuners.AddRange(options.PreExecuteTuners);
        }



        public IEqCachingService CachingService { get; set; }


        public bool SaveQueryOnSync { get; set; }

        public bool StoreQueryInCache { get; set; }

        public IModelLoader ModelLoader { get; set; }

        public IQueryStore QueryStore { get; set; }

        protected Action<DataModel> ModelTuner { get; private set; }



        /// <summary>
        /// Returns null for an unregistered format; GetContentTypeByExportFormat then falls back to
        /// text/plain while ExportQueryResultAsync throws.
        /// </summary>
        private static IDataExporter GetExporterByFormatType(string format)
        {
            IDataExporter result;

            _dataExporters.TryGetValue(format, out result);

            return result;
        }

        public static void RegisterExporter(string format, IDataExporter exporter)
        {
            _dataExporters[format] = exporter;
        }

        
        public string UserId{get; set;}

        /// <summary>
        /// Options object from the last request body, used as the default options for building and
        /// executing when none are passed.
        /// </summary>
        public JObject ClientOptions { get; private set; }

        /// <summary>
        /// Free-form "data" object from the request body, kept as read for subclasses.
        /// </summary>
        public JObject ClientData { get; private set; }

        public void AddValueListResolver(IValueListResolver valueListResolver)
        {
            _valueListResolvers.Add(valueListResolver);
        }

        protected virtual DataModel CreateModelCore(string modelId)
        {
            return new DataModel();
        }

        /// <summary>
        /// With a model ID, that model is loaded or reused into Model first; without one, the query
        /// is bound to whatever Model already holds. The new query replaces Query, and its resolver
        /// loads other models through GetModel, so they follow the same cache and loader path.
        /// </summary>
        public Query CreateQuery(string modelId = null)
        {
            if (modelId != null) GetModel(modelId);
            Query = CreateQueryCore(Model);
            Query.ModelResolver = mid => GetModel(mid);
            return Query;
        }

        /// <summary>
        /// An existing Query is kept whatever its model; a new one is created only when Query is
        /// null.
        /// </summary>
        public Query CreateQueryIfNotExists(string modelId)
        {
            if (Query == null)
                CreateQuery(modelId);
            return Query;
        }

        public void CheckModel()
        {
            if (Model == null)
                throw new NoNullAllowedException("Model is not defined");
        }
        public void CheckQuery()
        {
            if (Query == null)
                throw new NoNullAllowedException("Query is not defined");
        }

        /// <summary>
        /// Tuners act on the same builder in registration order, so each sees the changes of the
        /// ones before it; null entries are skipped.
        /// </summary>
        protected virtual void TuneBuilder(IQueryBuilder builder)
        {
            foreach (var builderTuner in _builderTuners) {
                builderTuner?.Invoke(builder);
            }
        }

        protected virtual Query CreateQueryCore(DataModel model)
        {
            return new Query(model);
        }

        /// <summary>
        /// Used only behind StoreModelInCache or StoreQueryInCache, which the constructor ties to a
        /// registered caching service.
        /// </summary>
        protected virtual string GetValueFromCache(string key)
        {
            return CachingService.GetValue(key);
        }

        /// <summary>
        /// Does nothing when no caching service is set.
        /// </summary>
        protected virtual void SaveValueInCache(string key, string value)
        {
            CachingService?.PutValue(key, value);
        }

        /// <summary>
        /// The key is "Model-" plus the ID, so model "sales" is read from "Model-sales". An empty
        /// ID or a missing or empty entry returns false, and the caller falls back to the loader;
        /// the JSON load runs synchronously.
        /// </summary>
        protected virtual bool LoadModelFromCache(DataModel model, string modelId)
        {
            bool result = false;
            if (!string.IsNullOrEmpty(modelId)){
                var modelJson = GetValueFromCache("Model-" + modelId);
                if (!string.IsNullOrEmpty(modelJson)) {
                    model.LoadFromJsonStringAsync(modelJson, ModelReadWriteOptions.All).GetAwaiter().GetResult();
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Writes under "Model-" plus model.ID, which GetModelCore has set to the requested ID, so
        /// the key matches the one LoadModelFromCache reads.
        /// </summary>
        protected virtual void SaveModelInCache(DataModel model)
        {
            var modelJson = model.SaveToJsonStringAsync(ModelReadWriteOptions.All).GetAwaiter().GetResult();
            SaveValueInCache("Model-" + model.ID, modelJson);
        }

        /// <summary>
        /// Same scheme as models, with the "Query-" prefix; false tells the caller to try the query
        /// store.
        /// </summary>
        protected virtual bool LoadQueryFromCache(Query query, string queryId)
        {
            bool result = false;
            if(!string.IsNullOrEmpty(queryId)){
                var queryJson = GetValueFromCache("Query-" + queryId);
                if(!string.IsNullOrEmpty(queryJson)) {
                    query.LoadFromJsonStringAsync(queryJson, QueryReadWriteOptions.All).Wait();
                    return true;
                }
            }
            return result;
        }

        /// <summary>
        /// Serializes with all options so a later cache load restores the whole query.
        /// </summary>
        protected virtual void SaveQueryInCache(Query query)
        {
            var queryJson = query.SaveToJsonStringAsync(QueryReadWriteOptions.All).GetAwaiter().GetResult();
            SaveValueInCache("Query-" + query.ID, queryJson);
        }

        /// <summary>
        /// Placeholder ID that GetModel treats like an empty ID and replaces with DefaultModelId.
        /// </summary>
        private const string defaultModelIdText = "__default";
        public string DefaultModelId { get; set; }

        public DataModel Model { get; protected set; }

        public Query Query { get; protected set; }

        /// <summary>
        /// A null, empty or "__default" ID becomes DefaultModelId, and an empty DefaultModelId
        /// throws; since EasyQueryOptions starts DefaultModelId at "__default", that default ends
        /// up as the ID itself. A model already in Model with the same ID is returned without
        /// reloading; otherwise GetModelCore's result, which is null when nothing loads, replaces
        /// Model.
        /// </summary>
        public DataModel GetModel(string modelId)
        {
            if (string.IsNullOrEmpty(modelId) || modelId == defaultModelIdText) {
                modelId = DefaultModelId;
            }
            if (string.IsNullOrEmpty(modelId))
                throw new EasyQueryManagerError("Model ID is not specifield");
            if (Model != null && Model.ID == modelId)
                return Model;
            Model = GetModelCore(modelId);
            return Model;
        }

        /// <summary>
        /// The cache is tried first. On a miss, the loader fills the model, ModelTuner runs, and
        /// the tuned model is cached, so cache hits already carry the tuning and skip the tuner.
        /// Returns null when neither source provides the model.
        /// </summary>
        protected virtual DataModel GetModelCore(string modelId)
        {
            var model = CreateModelCore(modelId);
            if (!string.IsNullOrEmpty(modelId)) model.ID = modelId;
            if (StoreModelInCache && LoadModelFromCache(model, modelId))
            {
                return model;
            }
            else
            {
                if(TryLoadModel(model, modelId))
                {
                    ModelTuner?.Invoke(model);
                    if (StoreModelInCache)
                    {
                        SaveModelInCache(model);
                    }
                    return model;
                }
                return null;
            }
        }

        /// <summary>
        /// Blocks on the async loader; false when no loader is configured.
        /// </summary>
        protected virtual bool TryLoadModel(DataModel model, string modelId)
        {
            return ModelLoader != null && ModelLoader.LoadModelAsync(model, modelId).Result;
        }

        /// <summary>
        /// Null options fall back to the options read from the last request.
        /// </summary>
        public IQueryBuilder GetQueryBuilder(Query query, JObject options = null)
        {
            return GetQueryBuilderCore(query, options ?? ClientOptions);
        }

        /// <summary>
        /// The current Query is reused when its ID matches; otherwise the loaded result, null when
        /// neither cache nor store has the query, replaces Query.
        /// </summary>
        public virtual Query GetQuery(string modelId, string queryId)
        {
            if (string.IsNullOrEmpty(queryId))
                throw new EasyQueryManagerError("Query ID is not specifield");
            if (Query != null && Query.ID == queryId)
                return Query;
            Query = GetQueryCore(modelId, queryId);
            return Query;
        }

        /// <summary>
        /// CreateQuery already replaces Query, and may replace Model, as a side effect; a missing
        /// model throws. The ID is set before loading so the cache key and the store lookup use it,
        /// and a query loaded from the store is cached so the next request hits the cache.
        /// </summary>
        protected virtual Query GetQueryCore(string modelId, string queryId)
        {
            var query = CreateQuery(modelId);
            query.Model = GetModel(modelId);
            if (query.Model == null)
                throw new EasyQueryManagerError("Model [" + modelId + "] not found");
            query.ID = queryId;
            if (StoreQueryInCache && LoadQueryFromCache(query, queryId))
            {
                return query;
            }
            else
            {
                if (TryLoadQuery(query, queryId))
                {
                    if (StoreQueryInCache)
                    {
                        SaveQueryInCache(query);
                    }
                    return query;
                }
                return null;
            }
        }

        /// <summary>
        /// False when no store is configured; blocks on the async store call.
        /// </summary>
        protected virtual bool TryLoadQuery(Query query, string queryId)
        {
            return QueryStore != null && QueryStore.LoadQueryAsync(query, queryId).Result;
        }

        /// <summary>
        /// Fills the existing or new Query from the "query" property, takes an object "options" as
        /// ClientOptions and copies its "page" value into Paging.PageIndex.
        /// </summary>
        [Obsolete("Use ReadRequestContentFromStreamAsync intead")]
        public Query LoadQueryWithOptionsFromJson(string modelId, JObject jobject)
        {
            if(jobject == null){
                throw new ArgumentNullException(nameof(jobject));
            }
            var query = CreateQueryIfNotExists(modelId);
            var queryToken = jobject["query"];
            if(queryToken != null){
                var jsonReader = queryToken.CreateReader();
                // A token reader starts before the first token; this Read moves it onto the
                // query's first token before the query parses it.
                jsonReader.Read();
                query.ReadFromJsonAsync(jsonReader, QueryReadWriteOptions.All).Wait();
            }
            var optionsToken = jobject["options"];
            // Options that are not an object, such as an array, are ignored and ClientOptions
            // keeps its previous value.
            if(optionsToken != null && optionsToken.Type == JTokenType.Object)
            {
                this.ClientOptions = optionsToken as JObject;
                
                var pageToken = optionsToken["page"];
                if (pageToken != null) {
                    Paging.PageIndex = (int)pageToken;
                }
            }
           
            Query = query;
            return query;
        }

        public void SyncQuery()
        {
            SyncQueryCore();
        }

        /// <summary>
        /// With query caching on, the current Query is written back to the cache so the next
        /// GetQuery sees the client's changes; with it off, nothing is stored.
        /// </summary>
        protected virtual void SyncQueryCore(){
            if(StoreQueryInCache)
            {
                SaveQueryInCache(Query);
            }
        }

        public IEnumerable<QueryListItem> GetQueryList(string modelId)
        {
            // Blocks on the async call.
            return GetQueryListCoreAsync(modelId).Result;
        }

        /// <summary>
        /// Returns an empty list when no query store is configured.
        /// </summary>
        protected virtual async Task<IEnumerable<QueryListItem>> GetQueryListCoreAsync(string modelId)
        {
            if (QueryStore != null) {
                return await QueryStore.GetAllQueriesAsync(modelId);
            }

            return new List<QueryListItem>().AsEnumerable();
        }



        /// <summary>
        /// The base version ignores the name and returns a new GUID string.
        /// </summary>
        public virtual string GenerateQueryId(string name)
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Subclass initialization runs first, then a query without ID gets one, and only then is
        /// it saved, so the store receives the generated ID. With SaveNewQueryToStore on and no
        /// Query, CheckQuery throws.
        /// </summary>
        public async Task InitQueryAsync()
        {
            await InitQueryCoreAsync();
            if (Query != null && string.IsNullOrEmpty(Query.ID)) {
                Query.ID = GenerateQueryId(Query.Name);
            }
            if(SaveNewQueryToStore) {
                await SaveQueryToStoreAsync();
            }
        }

        protected virtual Task InitQueryCoreAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Throws through CheckQuery when there is no query; resolves to false when no store is
        /// configured.
        /// </summary>
        public virtual Task<bool> SaveQueryToStoreAsync()
        {
            CheckQuery();
            if (QueryStore == null) {
                return Task.FromResult(false);
            }
            return QueryStore.SaveQueryAsync(this.Query, true);
        }

        /// <summary>
        /// False when no store is configured or the store returns no task; blocks on the result.
        /// </summary>
        public virtual bool RemoveQuery(string modelId, string queryId)
        {
            return QueryStore?.RemoveQueryAsync(modelId, queryId)?.Result ?? false;
        }

        /// <summary>
        /// Returns QueryBuilderResult.Empty when the subclass gives no builder for the current
        /// Query.
        /// </summary>
        public virtual QueryBuilderResult BuildQuery(JObject options = null, bool addPaging = false)
        {
           
            var builder = GetQueryBuilder(Query, options);
            if (builder != null){
#pragma warning disable CS0618
                return builder.GetResult();
#pragma warning restore CS0618
            }
            else{
                return QueryBuilderResult.Empty;
            }
        }

      
        /// <summary>
        /// Tuners run in list order, and null ones are skipped; a false return stops the remaining
        /// tuners, but the query still executes afterwards.
        /// </summary>
        public IEqResultSet ExecuteQuery(JObject options = null)
        {
            var _options = options ?? ClientOptions;

            foreach (var tuner in PreExecuteTuners)
            {
                if(tuner != null) {
                    if (!tuner.Tune(this)) {
                        break;
                    }
                }
            }
          
            return ExecuteQueryCore(_options);
        }


        #region Export Logic

        /// <summary>
        /// Unknown formats get "text/plain" rather than an error.
        /// </summary>
        public string GetContentTypeByExportFormat(string format)
        {
            var exporter = GetExporterByFormatType(format);
            if (exporter == null) return "text/plain";
            return exporter.GetContentType();
        }

        /// <summary>
        /// The reader is requested with no options; when the subclass returns no reader, nothing is
        /// written to the stream.
        /// </summary>
        public async Task ExportQueryResultAsync(string format, Stream stream)
        {
            var exporter = GetExporterByFormatType(format);
            if (exporter == null) {
                throw new EasyQueryManagerError("Can't find exporter for format type: " + format);
            }
            var reader = GetDataReader(null);
            if(reader != null) {
                await exporter.ExportAsync(reader, stream);
            }
        }

        #endregion

        protected ListRequestOptions JsonToListRequestOptions(string optionsJson)
        {
            return JsonConvert.DeserializeObject<ListRequestOptions>(optionsJson);
        }

        /// <summary>
        /// Wraps the two IDs in request options and returns the first resolver's list.
        /// </summary>
        public IEnumerable<ListItem> GetValueList(string modelId, string editorId)
        {
            return GetListCore(new ListRequestOptions(modelId, editorId));
        }

        /// <summary>
        /// Returns an empty sequence when the editor ID is empty, the editor is missing or not a
        /// ListValueEditor, or no resolver supplies values. Looking up the editor goes through
        /// GetModel, which may replace Model.
        /// </summary>
        protected virtual IEnumerable<ListItem> GetListCore(ListRequestOptions options)
        {

            var editorId = options.EditorId;
            if (!string.IsNullOrEmpty(editorId)) {
                var editor = GetModel(options.ModelId).Editors.FindByID(editorId) as ListValueEditor;
                if (editor != null) {
                    foreach (var resolver in _valueListResolvers) {
                        if (resolver.TryGetValues(editor, out var l)) {
                            return l;
                        }
                    }
                }
            }
            return Enumerable.Empty<ListItem>();
        }

        /// <summary>
        /// Subclasses provide the reader that ExportQueryResultAsync streams to an exporter.
        /// </summary>
        public abstract IDataReader GetDataReader(JObject options = null, bool addPaging = false);


        public PagingSettings Paging { get; private set; }

        public bool SaveNewQueryToStore { get; set; }


        /// <summary>
        /// Without "page" the value stays at the -1 default from ExecuteQueryOptions and the
        /// current page index is kept; 0 or more replaces it.
        /// </summary>
        public void LoadOptions(string optionsJson)
        {
            var options = JsonConvert.DeserializeObject<ExecuteQueryOptions>(optionsJson);
            if (options.Page >= 0) {
                Paging.PageIndex = options.Page;
            };
            
        }

        /// <summary>
        /// Disposing the readers also closes the stream passed in.
        /// </summary>
        public async Task ReadRequestContentFromStreamAsync(string modelId, Stream stream)
        {
            using (var reader = new StreamReader(stream))
            using (JsonTextReader jsonReader = new JsonTextReader(reader)) {
                await ReadRequestContentFromJsonAsync(modelId, jsonReader);
            }
        }

        /// <summary>
        /// The body must start with an object, else BadJsonFormatException reports the reader path.
        /// Each property name goes to ReadOneRequestPropertyAsync, which consumes that property's
        /// value, and the loop stops at the object's end.
        /// </summary>
        public async Task ReadRequestContentFromJsonAsync(string modelId, JsonReader reader)
        {
            if (await reader.ReadAsync() && reader.TokenType == JsonToken.StartObject) {
                while (await reader.ReadAsync()) {
                    if (reader.TokenType == JsonToken.PropertyName) {
                        var prop = reader.Value.ToString();
                        await ReadOneRequestPropertyAsync(modelId, reader, prop);
                    }else if (reader.TokenType == JsonToken.EndObject){
                        break;
                    }
                }
            }else {
                throw new BadJsonFormatException(reader.Path);
            }
           
           
        }

        /// <summary>
        /// Each case first moves from the property name onto its value. "query" fills the current
        /// Query, creating one for modelId only if none exists, so a query loaded earlier by
        /// GetQuery is updated in place. "options" becomes ClientOptions and its "page" sets the
        /// page index. A "data" value that is not an object becomes null.
        /// </summary>
        protected virtual async Task ReadOneRequestPropertyAsync(string modelId, JsonReader reader, string propName)
        {
            switch (propName) {
                case "query": {
                    CreateQueryIfNotExists(modelId);
                    await reader.ReadAsync();
                    await Query.ReadFromJsonAsync(reader, QueryReadWriteOptions.All);
                    break;
                }
                case "options": {
                    await reader.ReadAsync();
                    var options = await JToken.ReadFromAsync(reader) as JObject;
                    ClientOptions = options;
                    var pageToken = ClientOptions["page"];
                    if (pageToken != null) {
                        Paging.PageIndex = (int)pageToken;
                    }
                    break;
                }
                case "data":
                    await reader.ReadAsync();
                    ClientData = await JToken.ReadFromAsync(reader) as JObject;
                    break;
            }

            
        }

    }

}
