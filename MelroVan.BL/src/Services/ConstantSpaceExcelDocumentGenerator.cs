/*
 * Builds a multi-sheet xlsx workbook from sub-reports in two passes over the same stream. The
 * first pass creates one empty worksheet per sub-report that has no error message, with a frozen
 * header row, an empty column list, empty sheet data and an auto-filter. It also creates a
 * stylesheet and collects custom number formats into a shared map from format to style index. The
 * second pass reopens the package once per sub-report and streams a replacement worksheet holding
 * a header row, data rows styled through that map, hidden column definitions and an auto-filter
 * range. The stylesheet must be built before any rows are written, and the result is the total
 * number of data rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Extensions.Configuration;
using MelroVan.BL.Reports;
using MelroVan.DAL.Models;
using MelroVan.Interfaces;
using Border = DocumentFormat.OpenXml.Spreadsheet.Border;
using Font = DocumentFormat.OpenXml.Spreadsheet.Font;

namespace MelroVan.BL.Services
{
	/// <summary>
	/// Holds no instance fields; all per-document state travels through method parameters.
	/// </summary>
	public sealed class ConstantSpaceExcelDocumentGenerator
	{
		/// <summary>
		/// First number format id for collected formats. CreateNumberFormats and CreateCellFormats
		/// both count up from it in the same key order, so the zero-based nth format gets id 165 +
		/// n in both.
		/// </summary>
		private const int CustomFormatStartId = 165;
		/// <summary>
		/// Captures the quoted href value of an anchor tag in group 1; either quote style is
		/// accepted and case is ignored.
		/// </summary>
		private static readonly Regex HrefMatcher = new Regex("<a\\s*[^>]*\\s*href\\s*=\\s*['\"]([^'\"]*)['\"]", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

		/// <summary>
		/// outputStream must be readable, writable and seekable, because the package is written,
		/// rewound and reopened. Sub-reports with an error message get no sheet. Returns the sum of
		/// data rows written across all sheets, not counting header rows.
		/// </summary>
		public int CreateExcelDocument(
			IEnumerable<SubReportData> subReports,
			Stream outputStream,
			IEnumerable<UserColumn> userColumns,
			IConfigurationRoot configuration)
		{
			// The ordering is lazy, so each of the three loops below sorts the source again; sheet
			// creation, format collection and row writing all see sub-reports in ascending
			// DisplayOrder.
			subReports = subReports.OrderBy(x => x.DisplayOrder);
			// Filled by GenerateStyleSheet and read by WriteRows; values are cell format indices.
			var cellFormatMap = new Dictionary<string, int>();

			using (SpreadsheetDocument document = SpreadsheetDocument.Create(outputStream, SpreadsheetDocumentType.Workbook))
			{
				WorkbookPart workbookPart = document.AddWorkbookPart();
				workbookPart.Workbook = new Workbook();

				Sheets sheets = document.WorkbookPart.Workbook.AppendChild(new Sheets());
				uint sheetId = 1;

				foreach (SubReportData subReport in subReports)
				{
					if (String.IsNullOrEmpty(subReport.ErrorMessage))
					{
						WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
						var sheetViews = new SheetViews();
						var sheetView = new SheetView();
						sheetView.WorkbookViewId = UInt32Value.ToUInt32(0);
						// VerticalSplit maps to ySplit, so this freezes one row, the header, and
						// scrolling starts at A2.
						var paneObj = new Pane
						{
							VerticalSplit = 1,
							TopLeftCell = "A2",
							ActivePane = PaneValues.BottomLeft,
							State = PaneStateValues.Frozen
						};
						sheetView.Append(paneObj);
						var columns = new Columns();
						var sheetData = new SheetData();
					
						var autoFilter = new AutoFilter();
						sheetViews.Append(sheetView);
						// Children are placed as columns, sheet data, then auto-filter.
						// WriteSubReportData meets them in this order, so the row count is already
						// known when the auto-filter is rewritten.
						worksheetPart.Worksheet = new Worksheet(
							columns,
							sheetData,
							autoFilter) { SheetViews = sheetViews };

						// Sheet names are limited to 31 characters. A longer title keeps its first
						// 28 characters and gains "...", so a 40-character title becomes 28 + 3 =
						// 31 characters; a title of exactly 31 is kept as is.
						string workSheetName = subReport.Title.Length> 31 ? subReport.Title.Substring(0, 28) + "..." : subReport.Title;
						var sheet = new Sheet
						{
							Id = document.WorkbookPart.GetIdOfPart(worksheetPart),
							SheetId = sheetId++,
							Name = workSheetName
						};

						sheets.Append(sheet);
					}
				}

				// Styles are built from all valid sub-reports before any data is written, because
				// WriteRows looks up style indices in cellFormatMap.
				var styleSheetPart = workbookPart.AddNewPart<WorkbookStylesPart>();
				styleSheetPart.Stylesheet = this.GenerateStyleSheet(subReports, cellFormatMap, userColumns, configuration);
				styleSheetPart.Stylesheet.Save();

				workbookPart.Workbook.Save();
				document.Close();
			}

			// Rewinds so the package can be reopened for the streaming rewrite; no further seek
			// happens between sub-reports.
			outputStream.Seek(0, SeekOrigin.Begin);

			int rowCount = 0;
			foreach (SubReportData subReport in subReports)
			{
				if (String.IsNullOrEmpty(subReport.ErrorMessage))
				{
					rowCount += this.WriteSubReportData(subReport, cellFormatMap, outputStream, userColumns,
						configuration);
				}
			}

			return rowCount;
		}

		/// <summary>
		/// Collects every distinct Excel format of exported, user-visible columns across valid
		/// sub-reports into cellFormatMap, then appends number formats, fonts, fills, borders and
		/// cell formats in that order.
		/// </summary>
		private Stylesheet GenerateStyleSheet(
			IEnumerable<SubReportData> subReports,
			Dictionary<string, int> cellFormatMap,
			IEnumerable<UserColumn> userColumns,
			IConfigurationRoot configuration)
		{
			// Starts at 2 because cell format 0 is plain text and 1 is the bold header. For
			// example, formats "0.00" then "dd/MM/yyyy" map to 2 and 3, whose cell formats
			// reference number formats 165 and 166.
			const int customFormatStartIdIndex = 2;
			int customFormatStartId = customFormatStartIdIndex;
			foreach (SubReportData subReport in subReports)
			{
				if (String.IsNullOrEmpty(subReport.ErrorMessage))
				{
					IEnumerable<UserColumn> subReportUserColumns = userColumns?.Where(x =>
						x.SubReportId == subReport.Id);

					var columnMappings = SubReportOutputColumnMapper.GetSubReportOutputColumnMapping(
						subReport.DataColumns, subReport.OutputColumns, subReportUserColumns, configuration);
					foreach (SubReportOutputColumn sourceColumn in columnMappings.Values)
					{
						if (!SubReportOutputColumnMapper.IsHiddenForExcelExport(sourceColumn) && sourceColumn.UserVisible)
						{
							// Uses the same precedence and the same filter as WriteRows, so every
							// non-empty format WriteRows looks up is present in the map.
							string format = sourceColumn.OutputFormatExcel ?? sourceColumn.OutputFormat;
							if (format != null && !cellFormatMap.ContainsKey(format))
							{
								// Columns sharing a format, even across sub-reports, share one
								// entry; null formats get none and fall back to style 0.
								cellFormatMap.Add(format, customFormatStartId++);
							}
						}
					}
				}
			}

			var stylesheet = new Stylesheet();
			this.CreateNumberFormats(stylesheet, cellFormatMap);
			CreateFonts(stylesheet);
			CreateFills(stylesheet);
			CreateBorders(stylesheet);
			CreateCellFormats(stylesheet, cellFormatMap);

			return stylesheet;
		}

		/// <summary>
		/// Reopens the package and streams the first worksheet part in the package's enumeration
		/// into a new part. Elements not handled below are echoed; sheet data, columns and
		/// auto-filter are regenerated. The Sheet entry holding the old relationship id is pointed
		/// at the new part before the old part is deleted. Returns the number of data rows written.
		/// </summary>
		private int WriteSubReportData(
			SubReportData subReportData,
			Dictionary<string, int> cellFormatMap,
			Stream outputStream,
			IEnumerable<UserColumn> userColumns,
			IConfigurationRoot configuration)
		{
			using (SpreadsheetDocument document = SpreadsheetDocument.Open(outputStream, true))
			{
				WorkbookPart workbookPart = document.WorkbookPart;

				WorksheetPart workSheetPart = workbookPart.WorksheetParts.First();
				string originalWorkSheetId = document.WorkbookPart.GetIdOfPart(workSheetPart);
				// A new part is written instead of editing in place, because the reader is still
				// reading the original.
				WorksheetPart replacementPart = workbookPart.AddNewPart<WorksheetPart>();
				string replacementPartId = workbookPart.GetIdOfPart(replacementPart);
				var workSheetOpenXmlReader = OpenXmlReader.Create(workSheetPart);
				var openXmlWriter = OpenXmlWriter.Create(replacementPart);

				// Excluded columns get no cell in the header or data rows.
				Func<SubReportOutputColumn, bool> excludePredicate = c => SubReportOutputColumnMapper.IsHiddenForExcelExport(c) || !c.UserVisible;
				IEnumerable<UserColumn> subReportUserColumns = userColumns?.Where(x => x.SubReportId == subReportData.Id);
				IOrderedDictionary<string, SubReportOutputColumn> columnMappings = SubReportOutputColumnMapper.GetSubReportOutputColumnMapping(subReportData.DataColumns, subReportData.OutputColumns, subReportUserColumns, configuration);
				int filterColumnsNumber = columnMappings.Values.Count(excludePredicate);
				int rowCount = 0;

				while (workSheetOpenXmlReader.Read())
				{
					// Handle new header and data rows.
					if (workSheetOpenXmlReader.ElementType == typeof(SheetData))
					{
						// Only the start tag is acted on. The writer has already closed its own
						// SheetData, so the original end tag is skipped, as in the AutoFilter and
						// Columns branches.
						if (!workSheetOpenXmlReader.IsEndElement)
						{
							openXmlWriter.WriteStartElement(new SheetData());
							this.WriteHeader(subReportData, openXmlWriter, subReportUserColumns, configuration);
							rowCount = this.WriteRows(subReportData.Data, subReportData.DataColumns, columnMappings, cellFormatMap, openXmlWriter);
							openXmlWriter.WriteEndElement();
						}
					}
					//Handle autofilter
					else if (workSheetOpenXmlReader.ElementType == typeof(AutoFilter))
					{
						if (!workSheetOpenXmlReader.IsEndElement)
						{
							// Takes the zero-based index of the last exported column and the last
							// row, counting the header. With 5 data columns, 1 excluded and 10
							// rows this is GetCellRef(3, 11), giving "A1:D11".
							string filterCell = this.GetCellRef(subReportData.DataColumns.Keys.Count - filterColumnsNumber - 1, rowCount + 1);
							var af = new AutoFilter { Reference = "A1:" + filterCell };
							openXmlWriter.WriteElement(af);
						}
					}
					// Hide columns if required
					else if (workSheetOpenXmlReader.ElementType == typeof(Columns))
					{
						if (!workSheetOpenXmlReader.IsEndElement)
						{
							var columns = new Columns();
							int sheetColumn = 0;
							for (int i = 0; i < columnMappings.Count; ++i)
							{
								// Excluded columns write no cell, so they take no sheet column.
								if (excludePredicate(columnMappings[i]))
								{
									continue;
								}
								// Min and Max are one-based and count only exported columns.
								sheetColumn++;
								if (columnMappings[i].IsHidden)
								{
									columns.AppendChild(new Column
									{
										Min = Convert.ToUInt32(sheetColumn),
										Max = Convert.ToUInt32(sheetColumn),
										Width = 0,
										Hidden = true,
										CustomWidth = true
									});
								}
							}

							// An empty cols element is not valid in the worksheet schema, so it is
							// written only when at least one column is hidden.
							if (columns.HasChildren)
							{
								openXmlWriter.WriteElement(columns);
							}
						}
					}
					// Else just echo the element.
					else
					{
						// Covers the worksheet, sheet views, sheet view and pane;
						// WriteStartElement(reader) copies the element with its attributes.
						if (workSheetOpenXmlReader.IsStartElement)
						{
							openXmlWriter.WriteStartElement(workSheetOpenXmlReader);
						}
						if (workSheetOpenXmlReader.IsEndElement)
						{
							openXmlWriter.WriteEndElement();
						}
					}
				}

				workSheetOpenXmlReader.Close();
				openXmlWriter.Close();

				// Swap in the new worksheet part.
				document.WorkbookPart.Workbook.
					Descendants<Sheet>().First(s => s.Id.Value.Equals(originalWorkSheetId)).Id.Value =
						replacementPartId;
				// The original part may only be removed after the Sheet points at the replacement.
				workbookPart.DeletePart(workSheetPart);
				workbookPart.Workbook.Save();
				document.Close();

				// Return the row count.
				return rowCount;
			}
		}

		/// <summary>
		/// Writes one row of string cells with style 1 (bold font, fill 2), one per exported column
		/// in mapping order, each using DisplayName or, when that is null, Name. The mapping is
		/// recomputed from the same inputs as in WriteSubReportData.
		/// </summary>
		private void WriteHeader(
			SubReportData subReportData,
			OpenXmlWriter writer,
			IEnumerable<UserColumn> subReportUserColumns,
			IConfigurationRoot configuration)
		{
			var subReportColumnNames = SubReportOutputColumnMapper
				.GetSubReportOutputColumnMapping(subReportData.DataColumns, subReportData.OutputColumns, subReportUserColumns, configuration)
				.Values
				.Where(column => !SubReportOutputColumnMapper.IsHiddenForExcelExport(column) && column.UserVisible)
				.Select(column => column.DisplayName ?? column.Name)
				.ToArray();
			var excelRow = new Row();

			IEnumerable<Cell> cells = subReportColumnNames.Select(columnName => new Cell {DataType = CellValues.String, CellValue = new CellValue(columnName), StyleIndex = 1});
			excelRow.Append(cells);
			writer.WriteElement(excelRow);
		}

		/// <summary>
		/// Writes one Excel row per data row and returns how many were written. Value j of a data
		/// row belongs to the jth key of dataColumns, whose mapping supplies visibility, format and
		/// HTML handling. Cells carry no references, so they fill consecutive columns and skipped
		/// values shift later ones left.
		/// </summary>
		private int WriteRows(
			IEnumerable<object[]> rows,
			IDictionary<string, object> dataColumns,
			IDictionary<string, SubReportOutputColumn> columnMappings,
			Dictionary<string, int> cellFormatMap,
			OpenXmlWriter writer)
		{
			int rowIterator = 0;
			var hypelinkTable = new Dictionary<string, string>();
			foreach (object[] row in rows)
			{
				
				var excelRow = new Row();
				for (int j = 0; j < row.Length; j++)
				{
					object columnValue = row[j];
					SubReportOutputColumn columnMapping = columnMappings[dataColumns.ElementAt(j).Key];

				    if (!SubReportOutputColumnMapper.IsHiddenForExcelExport(columnMapping) && columnMapping.UserVisible)
					{
						string format = columnMapping.OutputFormatExcel ?? columnMapping.OutputFormat;
                        var cell = new Cell
					    {
					        DataType = GetCellType(columnValue),
					        CellValue = GetCellValue(columnValue),
					        StyleIndex = GetCellStyleIndex(format, cellFormatMap)
					    };
                        // Only string values with an anchor href, in columns marked as unescaped
                        // HTML, are rewritten; other text is written unchanged.
                        if(columnMapping.IsUnescapedHtml && IsHyperlink(columnValue))
                        {
							cell.CellValue = CreateHyperlink(columnValue as string, j, rowIterator, hypelinkTable);
						}
						excelRow.AppendChild(cell);
					}
				}

				writer.WriteElement(excelRow);
				
				rowIterator++;
			}

			return rowIterator;
		}

		/// <summary>
		/// Records the href under the cell reference in hypelinkTable and returns the text with all
		/// tags removed; for example, "&lt;a href='x'&gt;Open&lt;/a&gt;" becomes "Open". It is
		/// called only after IsHyperlink has matched.
		/// </summary>
		private CellValue CreateHyperlink(string value, int column, int row, Dictionary<string, string> hypelinkTable)
		{
			var match = HrefMatcher.Match(value);
			if(match.Groups.Count == 2)
			{
				hypelinkTable.Add(GetCellRef(column, row + 1), match.Groups[1].Value);
				value = Regex.Replace(value, "<.*?>", string.Empty);
			}
			return new CellValue(value);
		}
		
		private bool IsHyperlink(object col)
		{
			return col is string && HrefMatcher.IsMatch(col as string);
		}

		/// <summary>
		/// Dates are numbers because GetCellValue stores them as OLE Automation serials. Only int,
		/// long, float, double and decimal count as numeric, so other numeric types and null are
		/// written as strings.
		/// </summary>
		private static CellValues GetCellType(object value)
		{
			CellValues cellValues;
			if (value is DateTime)
			{
				cellValues = CellValues.Number;
			}
			else if (value is int || value is long || value is float || value is double || value is decimal)
			{
				cellValues = CellValues.Number;
			}
			else if (value is bool)
			{
				cellValues = CellValues.Boolean;
			}
			else
			{
				cellValues = CellValues.String;
			}

			return cellValues;
		}

		/// <summary>
		/// Null becomes an empty string. A date becomes its serial, so midnight 1 January 2000
		/// gives "36526", which shows as a date only under a date format. Booleans become "1" or
		/// "0". Numbers use the invariant culture, so 1.5 is "1.5" under any thread culture.
		/// </summary>
		private static CellValue GetCellValue(object value)
		{
			if (value == null)
			{
				return new CellValue(string.Empty);
			}
			if (value is DateTime)
			{
				return new CellValue(((DateTime)value).ToOADate().ToString(CultureInfo.InvariantCulture));
			}
			if (value is bool)
			{
				return new CellValue((bool)value ? "1" : "0");
			}
			if (value is int || value is long || value is float || value is double || value is decimal)
			{
				return new CellValue(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
			}

			return new CellValue(value.ToString());
		}

		/// <summary>
		/// A non-empty format must already be a key in cellFormatMap, or the indexer throws; null
		/// or empty formats use plain style 0.
		/// </summary>
		private static UInt32Value GetCellStyleIndex(string format, IReadOnlyDictionary<string, int> cellFormatMap)
		{
			if (!string.IsNullOrEmpty(format))
			{
				return UInt32Value.FromUInt32((uint)cellFormatMap[format]);
			}

			return UInt32Value.FromUInt32(0);
		}

		/// <summary>
		/// Gives each map key, in enumeration order, a number format id counting up from
		/// CustomFormatStartId, with the format string as its code.
		/// </summary>
		private void CreateNumberFormats(Stylesheet stylesheet, Dictionary<string, int> cellFormatMap)
		{
			uint customFormatNumber = CustomFormatStartId;
			var numberingFormats = new NumberingFormats();
			foreach (string format in cellFormatMap.Keys)
			{
				var numberingFormat = new NumberingFormat
				{
					NumberFormatId = UInt32Value.FromUInt32(customFormatNumber++),
					FormatCode = StringValue.FromString(format)
				};

				numberingFormats.Append(numberingFormat);
			}

			numberingFormats.Count = UInt32Value.FromUInt32((uint)(numberingFormats.ChildElements.Count));
			stylesheet.Append(numberingFormats);
		}

		/// <summary>
		/// Font 0 is regular Calibri 11 for default cells; font 1 is the bold variant that the
		/// header cell format references.
		/// </summary>
		private static void CreateFonts(Stylesheet stylesheet)
		{
			var fonts = new Fonts();
			var font1 = new Font
			{
				FontName = new FontName {Val = StringValue.FromString("Calibri")},
				FontSize = new FontSize {Val = 11}
			};

			var font2 = new Font
			{
				FontName = new FontName {Val = StringValue.FromString("Calibri")},
				FontSize = new FontSize {Val = 11},
				Bold = new Bold()
			};

			fonts.Append(font1);
			fonts.Append(font2);
			fonts.Count = UInt32Value.FromUInt32((uint)(fonts.ChildElements.Count));
			stylesheet.Append(fonts);
		}

		/// <summary>
		/// Fills 0 and 1 are the none and gray125 patterns Excel expects in those positions; fill 2
		/// is the solid header fill.
		/// </summary>
		private static void CreateFills(Stylesheet stylesheet)
		{
			var fills = new Fills();

			// FillId = 0
			var fill1 = new Fill
			{
				PatternFill = new PatternFill
				{
					PatternType = PatternValues.None
				}
			};

			// FillId = 1
			var fill2 = new Fill
			{
				PatternFill = new PatternFill
				{
					PatternType = PatternValues.Gray125
				}
			};

			// FillId = 2
			var fill3 = new Fill
			{
				PatternFill = new PatternFill
				{
					PatternType = PatternValues.Solid,
					ForegroundColor = new ForegroundColor {Rgb = new HexBinaryValue("ffb9d860")},
					BackgroundColor = new BackgroundColor {Indexed = 64}
				}
			};

			fills.Append(fill1);
			fills.Append(fill2);
			fills.Append(fill3);
			fills.Count = UInt32Value.FromUInt32((uint)(fills.ChildElements.Count));
			stylesheet.Append(fills);
		}

		/// <summary>
		/// A single empty border at index 0, which every cell format uses, since none of them sets
		/// BorderId.
		/// </summary>
		private static void CreateBorders(Stylesheet stylesheet)
		{
			var borders = new Borders();
			var border = new Border
			{
				LeftBorder = new LeftBorder(),
				RightBorder = new RightBorder(),
				TopBorder = new TopBorder(),
				BottomBorder = new BottomBorder(),
				DiagonalBorder = new DiagonalBorder()
			};

			borders.Append(border);
			borders.Count = UInt32Value.FromUInt32((uint)(borders.ChildElements.Count));
			stylesheet.Append(borders);
		}

		/// <summary>
		/// Append order defines style indices: 0 is plain, 1 is the header, then one format per map
		/// key in enumeration order. Their number format ids count up from CustomFormatStartId,
		/// matching the values GenerateStyleSheet stored.
		/// </summary>
		private static void CreateCellFormats(
			Stylesheet stylesheet,
			Dictionary<string, int> cellFormatMap)
		{
			var cellFormats = new CellFormats();

			var plainText = new CellFormat();
			cellFormats.Append(plainText);

			// Bold header - CellStyleIndex = 1
			var boldText = new CellFormat {FontId = 1, FillId = 2};
			cellFormats.Append(boldText);

			uint customFormatNumber = CustomFormatStartId;
			foreach (string format in cellFormatMap.Keys)
			{
				var customFormatCell = new CellFormat
				{
					FontId = 0,
					NumberFormatId = customFormatNumber++,
					ApplyNumberFormat = true
				};
				cellFormats.Append(customFormatCell);
			}

			cellFormats.Count = UInt32Value.FromUInt32((uint)(cellFormats.ChildElements.Count));
			stylesheet.Append(cellFormats);
		}

		/// <summary>
		/// Turns a zero-based column and a row number, used as given, into an A1-style reference;
		/// negative inputs give "A1".
		/// </summary>
		private string GetCellRef(int column, int row)
		{
			if (row < 0 || column < 0)
			{
				return "A1";
			}

			const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
			string numAsString = row.ToString(CultureInfo.InvariantCulture);
			if (column < 26)
			{
				return alphabet[column] + numAsString;
			}
			if (column < 26 * 26)
			{
				// Uses two letters for columns 26 to 675. Column 27 gives alphabet[0] and
				// alphabet[1], so "AB"; column 675 gives "YZ".
				return alphabet[column / 26 - 1] + "" + alphabet[column % 26] + numAsString;
			}
			// Every column from 676 upward maps to "ZZZ".
			return "ZZZ" + numAsString;
		}
	}
}
