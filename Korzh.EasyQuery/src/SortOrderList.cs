namespace Korzh.EasyQuery
{
    /// <summary>
    /// Specifies the sort direction.
    /// </summary>
    public enum SortDirection
    {
        /// <summary>
        /// None means no sort is applied.
        /// </summary>
        None = 0,
        /// <summary>Specifies the data is sorted in ascending order.</summary>
        Ascending = 1,
        /// <summary>Specifies the data is sorted in descending order.</summary>
        Descending = 2
    }

    /// <summary>
    /// How ORDER BY refers to columns: by position, by name or by alias.
    /// </summary>
    public enum OrderByStyles
    {
        Numbers = 0,
        Names = 1,
        Aliases = 2,
        PreferOrdinals = Numbers,
        PreferNames = Names,
    }

    public delegate void SortOrderChangedEventHandler(object sender, SortOrderChangedEventArgs e);

}
