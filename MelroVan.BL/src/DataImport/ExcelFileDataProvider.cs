/*
 * Reads rows from one worksheet of an .xlsx stream into ordered dictionaries, treating the first
 * row that has cells as the header row. Each later row becomes a record keyed by header text.
 * Cells are matched to headers by column letters, so gaps in a row read as empty strings. Rows are
 * produced lazily while the document stays open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MelroVan.DAL;
using MelroVan.Interfaces;

namespace MelroVan.BL.DataImport
{
    public class ExcelFileDataProvider : IFileDataProvider
    {
        public IEnumerable<IOrderedDictionary<string, object>> GetRowData(Stream fileContents, string dataSheetName = null)
        {
            using(var spreadSheetDocument = SpreadsheetDocument.Open(fileContents, false)) {
                var workbookPart = spreadSheetDocument.WorkbookPart;
                var sheets = workbookPart.Workbook.Descendants<Sheet>();

                // With no sheet name, the first sheet in the workbook is used. Otherwise the name
                // must match exactly, or an exception naming the sheet is thrown.
                var targetSheet = string.IsNullOrWhiteSpace(dataSheetName) ? sheets.FirstOrDefault() : sheets.FirstOrDefault(x => x.Name == dataSheetName);
                if (targetSheet == null)
                {
                    throw new Exception($"Data sheet {dataSheetName} not found");
                }

                var worksheetPart = (WorksheetPart)workbookPart.GetPartById(targetSheet.Id);

                var worksheet = worksheetPart.Worksheet;
                var sheetData = worksheet.Elements<SheetData>().First();
                var headers = new Dictionary<string, string>();
                foreach (Row row in sheetData.Elements<Row>())
                {
                    Cell[] cells = row.Descendants<Cell>().ToArray();
                    // Header texts must be unique, because Dictionary.Add throws on a repeated
                    // key. Each header maps to its column letters: a header cell at C1 reading Qty
                    // stores Qty -> C.
                    if (headers.Count == 0)
                    {
                        foreach (var cell in cells)
                        {
                            headers.Add(ReadExcelCell(cell, workbookPart), GetColumnName(cell.CellReference));
                        }
                    }
                    else
                    {
                        var record = new OrderedDictionary<string, object>();
                        foreach (var header in headers)
                        {
                            // Cells are found by column letters, not position, so a row with cells
                            // only at A2 and C2 gives column B's header an empty string.
                            var cell = cells.FirstOrDefault(c => GetColumnName(c.CellReference) == header.Value);
                            var value = cell != null ? ReadExcelCell(cell, workbookPart) : string.Empty;
                            record.Add(header.Key, value);
                        }
                        yield return record;
                    }
                }
            }
        }

        /// <summary>
        /// Shared-string cells hold an index into the workbook's string table, so a value of 3
        /// reads the fourth item. Other cells return their own text. The result is trimmed and
        /// never null.
        /// </summary>
        private static string ReadExcelCell(Cell cell, WorkbookPart workbookPart)
        {
            CellValue cellValue = cell.CellValue;
            string text = cellValue == null ? cell.InnerText : cellValue.Text;

            if (cell.DataType != null && cell.DataType == CellValues.SharedString)
            {
                text = workbookPart.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ElementAt(Convert.ToInt32(cell.CellValue.Text)).InnerText;
            }

            return (text ?? string.Empty).Trim();
        }

        /// <summary>
        /// Keeps the first run of non-digits, so AB12 gives AB.
        /// </summary>
        private static string GetColumnName(string cellRef)
        {
            var regex = new Regex("\\D+");
            return regex.Match(cellRef).Value;
        }
    }
}
