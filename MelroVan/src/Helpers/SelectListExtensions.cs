/*
 * Turns any sequence into select list items, using one selector for the value and one for the
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace MelroVan.Helpers
{
    public static class SelectListExtensions
    {
        public static IEnumerable<SelectListItem> ToSelectList<T>(this IEnumerable<T> items, Func<T, object> value, Func<T, string> text)
        {
            // A null value becomes a null item value, and ToList runs both selectors once, right
            // away.
            return items.Select(item => new SelectListItem(text(item), value(item)?.ToString())).ToList();
        }

        public static MultiSelectList ToMultiSelectList<T>(this IEnumerable<T> items, Func<T, object> value, Func<T, string> text)
        {
            return new MultiSelectList(items.ToSelectList(value, text), "Value", "Text");
        }
    }
}
