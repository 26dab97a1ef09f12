/*
 * Creates a value editor from an editor tag string, such as those defined in EditorTags.
 */
namespace Korzh.EasyQuery
{
    public interface IValueEditorCreator
    {
        ValueEditor Create(string tag);
    }

}
