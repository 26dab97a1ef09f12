using EasyData;
using System.Data;


namespace Korzh.EasyQuery.Services
{
    /// <summary>
    /// An extension to <see cref="IEasyDataResultSet"/> interface but with a method that fills data from <see cref="IDataReader"/> which allows more efficient processing. Normally <see cref="IDbService.Query"/> method must return an object implementing this interface. 
    /// </summary>
    public interface IDbResultSet : IEqResultSet, IEasyDataResultSet
    {

        /// <summary>
        /// Creates a new <see cref="EasyDataRow"/> and fills it with data from an <see cref="IDataReader"/> object provided.
        /// </summary>
        /// <param name="dataReader">An <see cref="IDataReader"/> containing information about the current record.</param>
        /// <returns>An <see cref="EasyDataRow"/> object representing a single row in the result set.</returns>
        EasyDataRow CreateRow(IDataReader dataReader);

    }
}
