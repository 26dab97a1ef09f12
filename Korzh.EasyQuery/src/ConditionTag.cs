/*
 * Defines the condition tag codes and the delegate signature for condition change events.
 */
namespace Korzh.EasyQuery
{
    public enum ConditionTag
    {
        Unknown = 0,
        Simple = 1,
        Group = 51
    }


    public delegate void ConditionsChangedEventHandler(object sender, ConditionsChangeEventArgs e);
}
