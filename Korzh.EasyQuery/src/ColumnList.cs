/*
 * Declares the kinds of change that a column list reports, along with the delegate signatures for
 * its changed and changing events.
 */
namespace Korzh.EasyQuery
{
    public enum ChangeType
    {
        Total = 0,
        Addition = 1,
        Removal = 2,
        Update = 3
    }

    public delegate void ColumnsChangedEventHandler(object sender, ColumnsChangeEventArgs e);

    public delegate void ColumnsChangingEventHandler(object sender, ColumnsChangingEventArgs e);
}
