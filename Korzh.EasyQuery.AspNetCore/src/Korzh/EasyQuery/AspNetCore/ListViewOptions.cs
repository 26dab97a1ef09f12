/*
 * Holds the paging and sorting choices of a list view, defaulting to page 1 and no sort.
 */
using Newtonsoft.Json.Linq;

namespace Korzh.EasyQuery.AspNetCore
{
    public class ListViewOptions
    {
        public int PageIndex { get; set; }

        public string SortBy { get; set; }

        public ListViewOptions()
        {
            PageIndex = 1;
            SortBy = "";
        }
    }
}
