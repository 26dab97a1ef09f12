/*
 * Marks possible values as Static or Dynamic; with no explicit numbers these are 0 and 1.
 */
namespace MelroVan.BL.Reports
{
    public enum PossibleValuesKind
    {
        Static,
        Dynamic
    }
}
