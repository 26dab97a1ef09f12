/*
 * Horizontal alignment options, with NotSet as the zero default value.
 */
namespace MelroVan.BL.Helpers
{
    public enum HorizontalAlign
    {
        NotSet,
        Left,
        Center,
        Right,
        Justify
    }
}
