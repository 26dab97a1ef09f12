/*
 * Generic holder pairing display text with a value of any type.
 */
namespace MelroVan.BL
{
    public class TextValuePair<T>
    {
        public string Text { get; set; }
        public T Value { get; set; }
    }
}
