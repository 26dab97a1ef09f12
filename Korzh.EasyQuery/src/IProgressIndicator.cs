/*
 * Receives a progress range and then current positions within that range.
 */
namespace Korzh.EasyQuery
{
    public interface IProgressIndicator
    {
        void SetMinMax(int min, int max);
        void SetPosition(int pos);
    }


}
