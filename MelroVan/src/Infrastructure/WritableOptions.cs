/*
 * Reads one settings section through the options monitor and changes it by rewriting that section
 * in a JSON file. It then reloads the configuration so that later reads see the new values.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelroVan.Infrastructure
{
    /// <summary>
    /// Options of one section of appsettings.json that can be changed and written back to the file.
    /// </summary>
    public class WritableOptions<T> : IWritableOptions<T> where T : class, new()
    {
        private readonly IOptionsMonitor<T> options;
        private readonly IConfigurationRoot configuration;
        private readonly string section;
        private readonly string file;

        public WritableOptions(IOptionsMonitor<T> options, IConfigurationRoot configuration, string section, string file)
        {
            this.options = options;
            this.configuration = configuration;
            this.section = section;
            this.file = file;
        }

        public T Value => this.options.CurrentValue;

        public T Get(string name) => this.options.Get(name);

        public void Update(Action<T> applyChanges)
        {
            // A missing file starts as an empty object; the other sections of an existing file are
            // kept as read.
            var json = File.Exists(this.file) ? JObject.Parse(File.ReadAllText(this.file)) : new JObject();
            // An absent section starts from new T(), so its unset properties take T's defaults.
            var sectionObject = json[this.section]?.ToObject<T>() ?? new T();
            applyChanges(sectionObject);
            // The section is replaced whole, so any keys in the file that T does not serialize are
            // dropped.
            json[this.section] = JObject.FromObject(sectionObject);
            File.WriteAllText(this.file, json.ToString(Formatting.Indented));
            this.configuration.Reload();
        }
    }
}
