/*
 * Editor list owned by one data model: inserted editors get that model, and removed or cleared
 * ones are detached by setting their Model to null.
 */
namespace Korzh.EasyQuery
{
    public class ValueEditorStore : ValueEditorList
    {
        public ValueEditorStore(DataModel model)
        {
            this.Model = model;
        }

        public DataModel Model { get; private set; }


        protected override void InsertItem(int index, ValueEditor item)
        {
            base.InsertItem(index, item);
            item.Model = Model;
        }

        protected override void RemoveItem(int index)
        {
            // Detaches the editor first, while it is still at that index.
            Items[index].Model = null;
            base.RemoveItem(index);
        }


        protected override void ClearItems()
        {
            foreach (var item in this) {
                item.Model = null;
            }

            base.ClearItems();
        }
    }
}
