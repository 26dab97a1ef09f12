/*
 * A try-pattern contract that supplies list items for a list value editor whenever the resolver
 * handles that editor.
 */
using System.Collections.Generic;

namespace Korzh.EasyQuery.Services
{
    public interface IValueListResolver
    {
        bool TryGetValues(ListValueEditor editor, out IEnumerable<ListItem> result);
    }
}
