/*
 * Holds one style entry: its name, its value and its HtmlTextWriterStyle key, copied as a whole on
 * assignment because it is a struct.
 */
namespace MelroVan.BL.Helpers
{
    internal struct RenderStyle
    {
        public string name;
        public string value;
        public HtmlTextWriterStyle key;
    }
}
