/*
 * Attribute markers that give a model property a list-based value editor. ProcessEntityAttr
 * applies one to an EntityAttr, picking either an SQL-backed editor or a named custom list, and
 * then narrows the attribute's operations to equality, list membership and null checks.
 */
using System;

namespace Korzh.EasyQuery
{
    /// <summary>
    ///     Legacy list value editor marker. Use <c>EqListValueEditorAttribute</c> instead.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    [Obsolete("Use EqListValueEditorAttribute instead")]
    public class ListValueEditorAttribute : EqListValueEditorAttribute
    {
        public ListValueEditorAttribute() : base() { }
    }

    /// <summary>
    /// List value editor marker. Usage: <c>[EqListValueEditor("ListA")]</c> or
    /// <c>[EqListValueEditor(SQL = "SELECT …")]</c>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class EqListValueEditorAttribute : Attribute
    {
        public string Id { get; set; }
        public string ListName { get; private set; }
        public string SQL { get; set; }

        public EqListValueEditorAttribute(string listName = null)
        {
            ListName = listName;
        }

        public void ProcessEntityAttr(EntityAttr attr)
        {
            if (attr.Model == null) {
                throw new ArgumentNullException("attr.Model");
            }

            // A non-empty SQL wins, and Id and ListName are then ignored.
            if (!string.IsNullOrEmpty(SQL)) {
                attr.DefaultEditor = new SqlListValueEditor() { SQL = this.SQL };
            } else {
                // Defaults come from the attribute ID: for ID "Orders.Status" the id is
                // "LVE_Orders.Status" and the list is "LOOKUP:Orders.Status". An empty Id counts
                // as unset, but an empty ListName is kept as it is.
                var id = string.IsNullOrEmpty(Id) ? "LVE_" + attr.ID : Id;
                var listName = ListName ?? $"LOOKUP:{attr.ID}";
                attr.DefaultEditor = new CustomListValueEditor(id, listName, "MENU");
            }

            attr.Operations.Clear();
            attr.Operations.AddByIDs(attr.Model, "Equal,InList,NotEqual,NotInList,IsNull,NotNull");
        }
    }
}
