/*
 * Exposes a list of default constant values held by the implementing object.
 */
namespace Korzh.EasyQuery
{
    public interface IDefaultValuesStorage
    {
        ConstValueList DefaultValues { get; }
    }

}
