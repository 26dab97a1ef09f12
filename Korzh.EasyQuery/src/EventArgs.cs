using System;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Tells what changed in a column list: the kind of change, the column (null for the whole
    /// list), its index (Info) and the part of the column (0 flags, 1 expression, 2 caption).
    /// </summary>
    public class ColumnsChangeEventArgs : EventArgs
    {
        public ColumnsChangeEventArgs(ChangeType what, Column column, int info, int part)
        {
            What = what;
            Column = column;
            Info = info;
            Part = part;
        }

        public ChangeType What { get; private set; }

        public Column Column { get; private set; }

        public int Info { get; private set; }

        public int Part { get; private set; }
    }

    /// <summary>
    /// Sent before a change; a handler that sets Accepted to false stops it.
    /// </summary>
    public class ColumnsChangingEventArgs : ColumnsChangeEventArgs
    {
        public ColumnsChangingEventArgs(ChangeType what, Column column, int info, int part) : base(what, column, info, part)
        {
        }

        public bool Accepted { get; set; } = true;
    }

    public class ModelInfoChangeEventArgs : EventArgs
    {
    }

    public class MacroRequestEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Options of the text that Query.GetConditionsText gives.
    /// </summary>
    public class QueryTextFormats
    {
    }
}
