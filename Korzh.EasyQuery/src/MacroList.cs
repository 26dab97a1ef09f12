/*
 * Holds an ordered, index-accessible list of macro values with no added behavior.
 */
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery
{
    public class MacroList : Collection<IMacroValue>
    {
        public MacroList() : base()
        { 
        }
    }
}
