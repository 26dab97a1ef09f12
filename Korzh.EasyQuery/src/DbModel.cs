/*
 * EditorsMap finds a value editor by operator and data type among its ValueEditorEntry items, and
 * EntityAttrList ties each attribute added to it to the owning entity.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace Korzh.EasyQuery
{
    public class EditorsMap : Collection<ValueEditorEntry>
    {
        public void AddEditor(ValueEditor editor)
        {
            // The new entry starts with an empty operator list, so FindEditor skips it until
            // operators are added through Operators.
            var entry = new ValueEditorEntry();
            entry.Editor = editor;
            this.Add(entry);
        }

        /// <summary>
        /// Scans entries in insertion order and returns the first editor whose operator list holds
        /// op, or null when none matches.
        /// </summary>
        public ValueEditor FindEditor(Operator op, DataType type)
        {
            foreach (ValueEditorEntry e in this)
            {
                if (e.Operators.IndexOf(op) >= 0)
                {
                    // An entry whose Type is Unknown matches any data type and can shadow later
                    // type-specific entries.
                    if (type == e.Type || e.Type == DataType.Unknown)
                    {
                        return e.Editor;
                    }
                }
            }

            return null;
        }
    }

    public class ValueEditorEntry
    {
        private OperatorList operators;
        private DataType type;
        private ValueEditor editor;

        public OperatorList Operators  {
            get {return this.operators;}
        }

        public DataType Type {
            get {return this.type;}
        }

        public ValueEditor Editor {
            get { return this.editor; }
            set { this.editor = value; }
        }

        public ValueEditorEntry()
        {
            this.operators = new OperatorList();
            // Type has no setter, so every entry keeps Unknown and matches any data type.
            this.type = DataType.Unknown;
            this.editor = null;
        }
    }

    public class EntityAttrList : System.Collections.ObjectModel.Collection<EntityAttr>
    {
        /// <summary>
        /// The entity whose list this is; attributes added to it get it as their Entity.
        /// </summary>
        internal Entity Owner;

        /// <summary>
        /// Add and Insert both pass through here, so every attribute added to an owned list gets
        /// its Entity set after insertion. With no Owner, the item's Entity is left unchanged.
        /// </summary>
        protected override void InsertItem(int index, EntityAttr item)
        {
            base.InsertItem(index, item);
            if (Owner != null)
                item.Entity = Owner;
        }

        /// <summary>
        /// The default Collection constructor wraps a List, so the cast holds; sorting uses
        /// EntityAttr's default comparer.
        /// </summary>
        public void SortByCaption()
        {
            ((List<EntityAttr>) this.Items).Sort();
        }
    }
}
