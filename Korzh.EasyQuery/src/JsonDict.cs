using System.Collections.Generic;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A JSON object as a dictionary; nested objects are JsonDict too, lists are enumerables.
    /// </summary>
    public class JsonDict : Dictionary<string, object>
    {
    }
}
