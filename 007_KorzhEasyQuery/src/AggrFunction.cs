namespace Korzh.EasyQuery
{
    /// <summary>
    /// Raised when the aggregate function list changes.
    /// </summary>
    public delegate void AggrFuncListChangedEventHandler(object sender, System.EventArgs e);
}
