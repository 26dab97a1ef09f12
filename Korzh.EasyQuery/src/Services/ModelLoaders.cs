/*
 * Loads a data model from a folder of files named after the model ID, trying modelId.json first
 * and then modelId.xml, and assigns the ID to the model after a successful load. The folder comes
 * either from a constructor argument or from options. A missing path becomes an empty string,
 * which resolves against the current directory. Each file path is checked to stay inside the
 * folder before it is used.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace Korzh.EasyQuery.Services
{
    public class ModelLoaderException : Exception
    {
        public ModelLoaderException(string message) : base(message) {

        }
    }

    public class FileModelLoaderSettings
    {
        public string DataPath { get; set; }
    }
    public class FileModelLoader : IModelLoader
    {
        private readonly string _dataPath = "";

        public FileModelLoader(string dataPath)
        {
            _dataPath = dataPath;
        }

        public FileModelLoader(IOptions<FileModelLoaderSettings> options) : this(options.Value?.DataPath ?? "") {}

        public async Task<bool> LoadModelAsync(DataModel model, string modelId) {
            string filePath = GetPathInFolder(_dataPath, modelId + ".json");
            if (File.Exists(filePath)) {
                await model.LoadFromJsonFileAsync(filePath, ModelReadWriteOptions.All);
                model.ID = modelId;
                return true;
            }

            filePath = GetPathInFolder(_dataPath, modelId + ".xml");
            if (File.Exists(filePath)) {
                model.LoadFromXmlFile(filePath, ModelReadWriteOptions.All);
                model.ID = modelId;
                return true;
            }
            return false;
        }

        /// <summary>
        /// For example, with folder "data", the model ID "../x" gives "data/../x.json", which
        /// resolves outside the folder and throws ModelLoaderException. The appended separator
        /// stops a path under "data2" from matching the "data" prefix.
        /// </summary>
        private static string GetPathInFolder(string folder, string name) {
            var filePath = Path.Combine(folder, name);
            var folderFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(filePath).StartsWith(folderFull, StringComparison.Ordinal)) {
                throw new ModelLoaderException("Invalid model ID: " + name);
            }
            return filePath;
        }
    }
}
