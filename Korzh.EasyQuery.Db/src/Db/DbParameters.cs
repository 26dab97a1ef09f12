using System.Collections.ObjectModel;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// The database parameters of a model (connection string, gate class, login prompt...),
    /// kept in the model file under DBParams.
    /// </summary>
    public class DbParameters : Collection<DbParam>
    {
        /// <summary>
        /// The value of the named parameter (case-insensitive), null if absent; setting adds it.
        /// </summary>
        public string this[string name]
        {
            get
            {
                var param = Find(name);
                return param?.Value;
            }
            set
            {
                var param = Find(name);
                if (param == null)
                    Add(new DbParam() { Name = name, Value = value });
                else
                    param.Value = value;
            }
        }

        private DbParam Find(string name)
        {
            foreach (var param in this)
            {
                if (param.Name.TextEq(name))
                    return param;
            }
            return null;
        }

        public string ConnectionString
        {
            get { return this["ConnectionString"]; }
            set { this["ConnectionString"] = value; }
        }

        public bool LoginPrompt
        {
            get { return this["LoginPrompt"].TextEq("true"); }
            set { this["LoginPrompt"] = value ? "true" : "false"; }
        }

        public string GateClass
        {
            get { return this["GateClass"]; }
            set { this["GateClass"] = value; }
        }

        public bool ShowDbNameForTables
        {
            get { return this["ShowDbNameForTables"].TextEq("true"); }
            set { this["ShowDbNameForTables"] = value ? "true" : "false"; }
        }
    }
}
