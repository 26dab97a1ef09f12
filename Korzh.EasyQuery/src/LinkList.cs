/*
 * Declares the delegate signature for events raised when model information changes.
 */
namespace Korzh.EasyQuery
{
    public delegate void ModelInfoChangeEventHandler(object sender, ModelInfoChangeEventArgs e);
}
