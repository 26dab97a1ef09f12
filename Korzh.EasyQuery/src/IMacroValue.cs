/*
 * Describes a macro value with an ID, an indexed set of string values, and a current value with
 * its data type.
 */
namespace Korzh.EasyQuery
{
    public interface IMacroValue
    {
        string ID { get; }
        int Count { get; }

        string GetValue(int index);

        string Value { get; set; }
        DataType DataType { get; set; }
    }
}
