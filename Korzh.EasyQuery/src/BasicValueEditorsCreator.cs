/*
 * Builds a new value editor from its text tag, setting a subtype or control type for tags that
 * share an editor class, and returns null for a null or unknown tag.
 */
namespace Korzh.EasyQuery
{
    internal class BasicValueEditorsCreator : IValueEditorCreator
    {
        public ValueEditor Create(string tag)
        {
            if (tag != null)
            {
                // Matching is exact and case-sensitive, so a tag such as "edit" gets no case and
                // ends at the final null return.
                switch (tag)
                {
                    case "EDIT":
                        return new TextValueEditor();
                    case "DATETIME":
                        return new DateTimeValueEditor();
                    case "DATE":
                        // DATE and TIME both use DateTimeValueEditor and differ only in the
                        // SubType they set.
                        return new DateTimeValueEditor() { SubType = DataType.Date };
                    case "TIME":
                        return new DateTimeValueEditor() { SubType = DataType.Time };
                    case "CUSTOMLIST":
                        return new CustomListValueEditor();
                    case "LIST":
                        return new ConstListValueEditor();
                    case "LISTBOX":
                        // LIST, LISTBOX and MULTILIST all make a ConstListValueEditor; plain LIST
                        // leaves ControlType at the editor's default.
                        return new ConstListValueEditor() { ControlType = "LISTBOX" };
                    case "MULTILIST":
                        return new ConstListValueEditor() { ControlType = "MULTILIST" };
                    case "SQLLIST":
                        return new SqlListValueEditor() { ControlType = "LISTBOX" };
                    case "SUBQUERY":
                        return new SubQueryValueEditor();
                    case "CUSTOM":
                        return new CustomValueEditor();
                }
            }

            // Callers must expect null here for any tag not listed above.
            return null;
        }
    }

}
