/*
 * Plain holder pairing a numeric identifier with a display name.
 */
namespace MelroVan.BL
{
    public class IdNamePair
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
