/*
 * Carries paging state in two forms. PagingSettings is a mutable settings object whose
 * TotalRecords setter recomputes PageCount, and it serializes itself to a JsonDict. PagedList<T>
 * counts its queryable source, stores the page numbers, and materializes only the requested page
 * in memory; enumerating it yields just that page.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Korzh.EasyQuery.Services
{
    public class PagingSettings : IPaging
    {
        private long _totalRecords;

        public bool Enabled { get; set; }
        public long PageIndex { get; set; }
        public long PageSize { get; set; }
        public long PageCount { get; set; }

        public long TotalRecords
        {
            get => _totalRecords;
            set {
                _totalRecords = value;
                // This is ceiling division with a minimum of one page: 45 records at size 20 give
                // (44/20)+1 = 3, and 0 records give 1. PageSize must be nonzero whenever a
                // positive total is set.
                PageCount = _totalRecords > 0 ? (_totalRecords - 1)/PageSize + 1 : 1;
            }
        }

        public PagingSettings(long pageSize = 20)
        {
            Enabled = false;
            PageIndex = 1;
            PageSize = pageSize;
            PageCount = 1;
            // TotalRecords goes through its setter, which sets PageCount to 1 for zero records.
            TotalRecords = 0;
        }

        public JsonDict SaveToJsonDict() {
            return new JsonDict {
                { "enabled", Enabled},
                { "pageIndex", PageIndex },
                { "pageCount", PageCount },
                { "pageSize", PageSize },
                { "totalRecords", TotalRecords }
            };
        }
    }

    public class PagedList<T> : IPagedList<T>, IPaging
    {
        protected readonly List<T> subset = new List<T>();
        public PagedList(IQueryable<T> superset, long pageIndex, long pageSize)
        {
            if (pageIndex < 1) throw new ArgumentOutOfRangeException("pageIndex", pageIndex, "PageIndex cannot be below 1.");
            if (pageSize < 1) throw new ArgumentOutOfRangeException("pageSize", pageSize, "PageSize cannot be below 1.");

            PageIndex  = pageIndex;
            PageSize = pageSize;
            TotalRecords = superset != null ? superset.Count() : 0;

            // Unlike PagingSettings, zero records give a PageCount of 0 here; 45 records at size
            // 20 give Ceiling(2.25) = 3.
            PageCount = (long)Math.Ceiling((double)TotalRecords / (double)PageSize);
            if (superset != null && TotalRecords > 0)
                this.subset.AddRange( superset.Skip((int)((pageIndex - 1) * pageSize)).Take((int)pageSize).ToList() );
        }

        /// <summary>
        /// The enumerable is wrapped with AsQueryable, so Count, Skip and Take run over it in
        /// memory.
        /// </summary>
        public PagedList(IEnumerable<T> superset, long pageIndex, long pageSize) : this(superset.AsQueryable(), pageIndex, pageSize) {}

        public long PageIndex { get; protected set; }
        public long PageSize { get; protected set; }
        public long PageCount { get; protected set; }
        public long TotalRecords { get; protected set; }

        public IEnumerator<T> GetEnumerator() {
            return subset.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
