/*
 * Stores queries as files under a data folder. Each model gets a folder named "dm-" plus the model
 * ID, with a "queries" subfolder that holds one file per query, named by the query ID. Loading and
 * removal try the .json file first and then the .xml file. Listing reads only the description part
 * of each .json file, while adding and saving write the content part as JSON. Every ID is joined
 * to its folder through GetPathInFolder, which throws QueryStorageException when the resulting
 * path would lie outside that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace Korzh.EasyQuery.Services
{
    public class QueryStorageException : Exception
    {
        public QueryStorageException(string message) : base(message) {

        }
    }

    public class FileQueryStoreSettings
    {
        public string DataPath { get; set; }
    }

    public class FileQueryStore : IQueryStore
    {
        private readonly string _dataPath;

        public FileQueryStore(string dataPath)
        {
            _dataPath = dataPath;
        }

        /// <summary>
        /// A missing DataPath becomes an empty string, which resolves against the current
        /// directory.
        /// </summary>
        public FileQueryStore(IOptions<FileQueryStoreSettings> options) : this(options.Value?.DataPath ?? "") {}

        public async Task<IEnumerable<QueryListItem>> GetAllQueriesAsync(string modelId) {
            var queryFolderPath = GetQueryFolderPath(modelId);
            if (Directory.Exists(queryFolderPath)) {
                var queryFiles = Directory.GetFiles(queryFolderPath, "*.json");
                var result = new List<QueryListItem>(queryFiles.Length);
                foreach (var filePath in queryFiles) {
                    var query = new Query(null);
                    // The ID comes from the file name, so "queries/sales.json" gives "sales"; only
                    // the description part is then loaded.
                    query.ID = Path.GetFileNameWithoutExtension(filePath);
                    await query.LoadFromJsonFileAsync(filePath, QueryReadWriteOptions.Description);

                    result.Add(new QueryListItem(query.ID, query.Name, query.Description));
                }
                return result.OrderBy(r => r.name).AsEnumerable();
            }
            
            return Enumerable.Empty<QueryListItem>();
        }

        public async Task<bool> LoadQueryAsync(Query query, string queryId) {
            // Calling GetQueryFilePathById creates the queries folder as a side effect, even when
            // no file is found afterwards.
            var filePath = GetQueryFilePathById(query.Model.ID, queryId);
            if (File.Exists(filePath)) {
                await query.LoadFromJsonFileAsync(filePath, QueryReadWriteOptions.All);
                query.ID = queryId;
                return true;
            }

            //try xml
            filePath = GetQueryFilePathById(query.Model.ID, queryId, "xml");
            if (File.Exists(filePath))
            {
                query.LoadFromXmlFile(filePath, QueryReadWriteOptions.All);
                query.ID = queryId;
                return true;
            }

            return false;
        }

        public async Task<bool> AddQueryAsync(Query query) {
            var queryFolderPath = GetQueryFolderPath(query.Model.ID);
            if(!Directory.Exists(queryFolderPath)) Directory.CreateDirectory(queryFolderPath);

            var queryFile = GetPathInFolder(queryFolderPath, query.ID + ".json");
            // Adding never overwrites: an existing .json file with the same ID throws
            // QueryStorageException.
            if (File.Exists(queryFile)) {
                throw new QueryStorageException("Query with such ID already exists: "+query.ID);
            }
            // Content covers conditions, columns and description, so options and formats are not
            // written.
            await query.SaveToJsonFileAsync(queryFile, QueryReadWriteOptions.Content);
            return true;
        }


        public async Task<bool> SaveQueryAsync(Query query, bool createIfNotExists = true) {
            var queryFile = GetQueryFilePathById(query.Model.ID, query.ID);
            if (File.Exists(queryFile)) {
                await query.SaveToJsonFileAsync(queryFile, QueryReadWriteOptions.Content);
                return true;
            }
            else {
                // When createIfNotExists is false, a missing file gives false without any write;
                // otherwise the add path creates the file. An existing .xml file for the same ID
                // is not checked here.
                return createIfNotExists && await AddQueryAsync(query);
            }
        }

        public Task<bool> RemoveQueryAsync(string modelId, string queryId) {
            var queryFile = GetQueryFilePathById(modelId, queryId);
            if (File.Exists(queryFile)) {
                // The .json file is removed first, so if both formats exist only that file is
                // deleted on this call.
                File.Delete(queryFile);
                return Task.FromResult(true);
            }
            queryFile = GetQueryFilePathById(modelId, queryId, "xml");
            if (File.Exists(queryFile))
            {
                File.Delete(queryFile);
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }

        private string GetModelFolderPath(string modelId) {
            // The model ID is checked as part of a single folder name; for example, "x/../../y"
            // gives "dm-x/../../y", which resolves outside the data folder and throws.
            var folderName = "dm-" + modelId;
            return GetPathInFolder(_dataPath, folderName);
        }

        private string GetQueryFolderPath(string modelId) {
            // The queries subfolder is appended without a new check, because the model folder path
            // was already checked.
            return Path.Combine(GetModelFolderPath(modelId), "queries");
        }

        private string GetQueryFilePathById(string modelId, string queryId, string format = "json") {
            var folder = GetQueryFolderPath(modelId);
            var filePath = GetPathInFolder(folder, queryId+"."+format);
            // The folder is created on every lookup, so loading, saving and removing all leave a
            // queries folder in place, even for a model with no stored queries.
            Directory.CreateDirectory(folder);
            return filePath;
        }

        private static string GetPathInFolder(string folder, string name) {
            var filePath = Path.Combine(folder, name);
            // With folder "data", the trailing separator stops "data2/q.json" from matching the
            // prefix; an empty folder is treated as the current directory.
            var folderFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(filePath).StartsWith(folderFull, StringComparison.Ordinal)) {
                throw new QueryStorageException("Invalid ID: " + name);
            }
            return filePath;
        }
    }
}
