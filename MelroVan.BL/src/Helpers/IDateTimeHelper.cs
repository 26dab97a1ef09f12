/*
 * Returns an array of date and time format strings through a single method.
 */
namespace MelroVan.BL.Helpers
{
    public interface IDateTimeHelper
    {
        string[] GetPossibleFormats();
    }
}
