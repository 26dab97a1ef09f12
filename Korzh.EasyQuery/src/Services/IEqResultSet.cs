/*
 * A minimal result-set contract: add typed columns, then report the record and column counts.
 */
using System;

namespace Korzh.EasyQuery.Services
{
    public interface IEqResultSet
    {
        void AddColumn(string columnId, string title, Type columnType);

        long RecordCount { get;}
        int ColumnCount { get; }
    }

}
