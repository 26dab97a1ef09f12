/*
 * Holds the data for a sort-order change: the kind of change, the affected column, an integer
 * detail and a SyncColSortOrder flag. An instance also exposes its own SortOrderChanged event,
 * which code in the same assembly raises through InnerSortOrderChanged and the overridable
 * OnSortOrderChanged. Two exception types follow that only pass their constructor arguments on to
 * Exception.
 */
using System;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Represents the argument of <see cref="SortOrderChangedEventHandler"/>
    /// </summary>
    public class SortOrderChangedEventArgs : EventArgs
    {
        private ChangeType what;
        private Column column;
        private int info;

        /// <summary>
        /// Starts as true for every new instance, including Default.
        /// </summary>
        private bool syncColSortOrder = true;

        /// <summary>
        /// Type of sort event
        /// </summary>
        public ChangeType What
        {
            get { return what; }
            set { what = value; }
        }

        /// <summary>
        /// Column the event is related to
        /// </summary>
        public Column Column
        {
            get { return column; }
            set { column = value; }
        }

        /// <summary>
        /// Additional information about sorting
        /// </summary>
        public int Info
        {
            get { return info; }
            set { info = value; }
        }

        /// <summary>
        /// The shorter constructors chain here, passing 0 for info and, in the parameterless case,
        /// a null column.
        /// </summary>
        public SortOrderChangedEventArgs(ChangeType what, Column column, int info)
          : base()
        {
            this.what = what;
            this.column = column;
            this.info = info;
        }

        public SortOrderChangedEventArgs(ChangeType what, Column column)
          : this(what, column, 0) { }

        /// <summary>
        /// Gives ChangeType.Total with no column and Info 0.
        /// </summary>
        public SortOrderChangedEventArgs()
          : this(ChangeType.Total, null, 0) { }

        /// <summary>
        /// One instance is shared by every caller of Default, and its properties are settable, so a
        /// change made through Default is seen by all of them.
        /// </summary>
        private static SortOrderChangedEventArgs defaultEvent = new SortOrderChangedEventArgs();

        public static SortOrderChangedEventArgs Default
        {
            get { return defaultEvent; }
        }

        public event SortOrderChangedEventHandler SortOrderChanged;

        internal void InnerSortOrderChanged(SortOrderChangedEventArgs e)
        {
            OnSortOrderChanged(e);
        }

        protected virtual void OnSortOrderChanged(SortOrderChangedEventArgs e)
        {
            // With no handler subscribed the event is null and nothing is raised.
            if (SortOrderChanged != null)
            {
                SortOrderChanged(this, e);
            }
        }
        
        public bool SyncColSortOrder
        {
            get { return syncColSortOrder; }
            set 
            {
                // Only stores the value; no event is raised when it changes.
                if (syncColSortOrder != value)
                {
                    syncColSortOrder = value;
                }
            }
        }

    }


    public class NotEnoughModelInfo : Exception
    {
        public NotEnoughModelInfo()
          : base() { }

        public NotEnoughModelInfo(string message)
          : base(message) { }

        public NotEnoughModelInfo(string message, Exception innerException)
          : base(message, innerException) { }
    }

    public class QueryBuilderError : Exception
    {
        public QueryBuilderError()
          : base() { }

        public QueryBuilderError(string message)
          : base(message) { }

        public QueryBuilderError(string message, Exception innerException)
          : base(message, innerException) { }
    }
}
