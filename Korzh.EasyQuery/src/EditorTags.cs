/*
 * Holds the string tags that identify each kind of value editor: plain text, date and time
 * pickers, constant lists in single, list-box and multiple-selection forms, custom and SQL-backed
 * lists, subqueries, and custom editors.
 */
namespace Korzh.EasyQuery
{
    public static class EditorTags {
        public const string Text = "EDIT";
        public const string DateTime = "DATETIME";
        public const string Date = "DATE";
        public const string Time = "TIME";
        public const string CustomList = "CUSTOMLIST";
        public const string ConstList = "LIST";
        public const string ConstListBox = "LISTBOX";
        public const string ConstListMulty = "MULTILIST";
        public const string SqlList = "SQLLIST";

        public const string SubQuery = "SUBQUERY";

        public const string Custom = "CUSTOM";
    }
}
