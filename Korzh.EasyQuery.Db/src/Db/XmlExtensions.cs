/*
 * Finds child elements by local name while ignoring the namespace. ElementLocal returns the first
 * match or null, and ElementsLocal lazily yields all matches.
 */
using System.Collections.Generic;
using System.Linq;

using System.Xml.Linq;

namespace Korzh.EasyQuery.Db
{

    /// <summary>
    /// Some extensions to standard XML classes.
    /// </summary>
    public static class XmlExtensions
    {

        public static XElement ElementLocal(this XElement element, string name)
        {
            return element.Elements().FirstOrDefault(e => e.Name.LocalName == name);
        }

        public static IEnumerable<XElement> ElementsLocal(this XElement element, string name)
        {
            return element.Elements().Where(e => e.Name.LocalName == name);
        }
    }
}
