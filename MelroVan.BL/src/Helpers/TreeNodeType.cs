/*
 * Names three kinds of report tree node, each with an explicit number that stays the same if the
 * members are reordered.
 */
namespace MelroVan.BL.Helpers
{
    public enum TreeNodeType
    {
        Folder = 0,
        Report = 1,
        SavedReport = 2,
    }
}
