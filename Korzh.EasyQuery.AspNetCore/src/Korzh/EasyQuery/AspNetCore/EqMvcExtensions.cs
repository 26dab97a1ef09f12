/*
 * Extensions that turn a queryable into one page of results and parse list-view settings from
 * JSON. The string overload parses the JSON into a JObject and delegates to the JObject overload.
 */
using System.Data.Common;
using System.Linq;
using Korzh.EasyQuery.Services;
using Newtonsoft.Json.Linq;

namespace Korzh.EasyQuery.AspNetCore
{
    public static class EqMvcExtensions
    {
        /// <summary>
        /// Converts a queryable into a <see cref="IPagedList{T}"/> instance that represents a single page of data.
        /// </summary>
        public static IPagedList<T> ToPagedList<T>(this IQueryable<T> superset, long pageIndex, long pageSize)
        {
            // pageIndex and pageSize go straight to PagedList, which does the slicing.
            return new PagedList<T>(superset, pageIndex, pageSize);
        }

        public static ListViewOptions ToListViewOptions(this string json)
        {
            return JObject.Parse(json).ToListViewOptions();
        }

        public static ListViewOptions ToListViewOptions(this JObject jObject)
        {
            var result = new ListViewOptions();

            // A missing key falls back to page 1 and an empty sort. The page token is read as long
            // and then narrowed to int, so "page": 3 gives PageIndex 3.
            result.PageIndex = jObject.TryGetValue("page", out var jPageIndex) ? (int)(long)jPageIndex : 1;
            result.SortBy = jObject.TryGetValue("sortby", out var jSortBy) ? (string)jSortBy : "";
            
            return result;
        } 
    }
}
