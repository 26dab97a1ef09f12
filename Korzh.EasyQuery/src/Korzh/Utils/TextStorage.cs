using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;

namespace Korzh.Utils
{
    /// <summary>
    /// Message texts by code. Filled from resources or from "key=value" files (".properties");
    /// Get gives the code itself for an unknown code.
    /// </summary>
    public class TextStorage
    {
        private readonly Dictionary<string, string> _texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null resource manager gives an empty storage.
        /// </summary>
        public TextStorage(ResourceManager resManager)
        {
            if (resManager != null)
                LoadFromResources(resManager);
        }

        public string Get(string code)
        {
            string text;
            lock (_texts)
            {
                return _texts.TryGetValue(code, out text) ? text : code;
            }
        }

        public void Put(string code, string value)
        {
            lock (_texts)
            {
                _texts[code] = value;
            }
        }

        /// <summary>
        /// Puts every string of the neutral resources; missing resources leave the storage as it
        /// is.
        /// </summary>
        public void LoadFromResources(ResourceManager resManager)
        {
            ResourceSet set;
            try
            {
                set = resManager.GetResourceSet(CultureInfo.InvariantCulture, true, true);
            }
            catch (MissingManifestResourceException)
            {
                return;
            }
            if (set == null) return;
            foreach (DictionaryEntry entry in set)
            {
                if (entry.Value is string)
                    Put(entry.Key.ToString(), (string)entry.Value);
            }
        }

        public void LoadFromFile(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                LoadFromStream(stream);
            }
        }

        /// <summary>
        /// Loads the first file found of "name.en-GB.ext", "name.en.ext" and "name.ext" (for the
        /// culture given, or the current UI culture).
        /// </summary>
        public void LoadFromFileForCulture(string baseFileName, CultureInfo cultureInfo, string fileExt = "properties")
        {
            var culture = cultureInfo ?? CultureInfo.CurrentUICulture;
            string[] candidates =
            {
                baseFileName + "." + culture.Name + "." + fileExt,
                baseFileName + "." + culture.TwoLetterISOLanguageName + "." + fileExt,
                baseFileName + "." + fileExt
            };
            foreach (var path in candidates)
            {
                if (File.Exists(path))
                {
                    LoadFromFile(path);
                    return;
                }
            }
        }

        /// <summary>
        /// Reads "key=value" lines; empty lines and lines starting with '#' are skipped.
        /// </summary>
        public void LoadFromStream(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    int pos = line.IndexOf('=');
                    if (line.Length == 0 || line.StartsWith("#") || pos <= 0) continue;
                    Put(line.Substring(0, pos).Trim(), line.Substring(pos + 1).Trim());
                }
            }
        }
    }
}
