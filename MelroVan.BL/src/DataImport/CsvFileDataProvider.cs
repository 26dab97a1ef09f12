/*
 * Reads CSV text with CsvHelper and yields one ordered dictionary per data row, keyed by the names
 * in the header row.
 */
using System.Collections.Generic;
using System.IO;
using CsvHelper;
using MelroVan.DAL;
using MelroVan.Interfaces;

namespace MelroVan.BL.DataImport
{
    public class CsvFileDataProvider : IFileDataProvider
    {
        /// <summary>
        /// This is an iterator, so nothing is read until enumeration starts. Disposing the reader
        /// when enumeration ends also closes fileContents. Every value is the raw field string.
        /// </summary>
        public IEnumerable<IOrderedDictionary<string, object>> GetRowData(Stream fileContents, string dataSheetName = null)
        {

            using (var reader = new StreamReader(fileContents))
            {
                var csv = new CsvReader(new CsvParser(reader));
                csv.Read();
                csv.ReadHeader();
                while (csv.Read())
                {
                    var record = new OrderedDictionary<string, object>();
                    foreach (var header in csv.Context.HeaderRecord)
                    {
                        record.Add(header, csv.GetField(header));
                    }

                    yield return record;
                }
            }
        }
    }
}
