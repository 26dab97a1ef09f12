/*
 * Razor helpers that emit empty placeholder elements and resolve display names through a paged
 * list. PageNavigator and FilterBar each return an element with a fixed id and no inner content.
 * The navigator also carries the current page index and page count as data attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Korzh.EasyQuery.Services;

namespace Korzh.EasyQuery.AspNetCore
{
    public static class EqHtmlHelpers
    {
        public static IHtmlContent PageNavigator(this IHtmlHelper html, IPaging paging)
        {
            // The TagBuilder itself is returned as the content, so it renders as an empty nav
            // element, for example with data-pageIndex 2 and data-pageCount 10.
            return new TagBuilder("nav")
            {
                Attributes =
                {
                    ["id"] = "PageNavigator",
                    ["data-pageIndex"] = paging.PageIndex.ToString(),
                    ["data-pageCount"] = paging.PageCount.ToString()
                }
            };
        }

        public static IHtmlContent FilterBar(this IHtmlHelper html, object htmlAttributes = null)
        {
            var tag = new TagBuilder("div");
            tag.Attributes["id"] = "FilterBar";

            if (htmlAttributes != null)
            {
                // Each public property of the object becomes an attribute. MergeAttributes keeps
                // existing values by default, so an id passed here does not replace FilterBar.
                tag.MergeAttributes(new RouteValueDictionary(htmlAttributes));
            }

            return tag;
        }

        /// <summary>
        /// The display name of a member of the list's item type.
        /// </summary>
        public static IHtmlContent DisplayNameFor<TModel, TValue>(this IHtmlHelper<IPagedList<TModel>> html, Expression<Func<TModel, TValue>> expression)
        {
            // The expression is resolved against the item type TModel rather than the list, so a
            // view typed as a paged list can still label its columns.
            return new HtmlString(html.DisplayNameForInnerType(expression));
        }
    }
}
