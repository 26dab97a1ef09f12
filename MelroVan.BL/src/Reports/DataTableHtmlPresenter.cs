/*
 * Turns sub-report query results into HTML fragments for a report page. Each sub-report becomes
 * either a table or, when it carries an error, an alert panel. A table has a header, data rows
 * capped by configured row and cell limits, an optional hidden insert row and a hidden popup edit
 * form. RenderReportData is the public entry; it walks the sub-reports in sequence, merges
 * per-user column preferences and stored table and chart state, and sorts the outputs by
 * DisplayOrder. Each sub-report is written through one HtmlTextWriter, where attributes queued
 * with AddAttribute attach to the next RenderBeginTag, so every attribute call must come just
 * before the tag it belongs to. Editable cells carry names in "table:column" form and keys in
 * "table:column:key" form, and drop-down option lists are loaded per distinct source using the
 * current user's name and role parameters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;
using MelroVan.BL.Helpers;
using MelroVan.BL.Security;
using MelroVan.BL.Services;
using MelroVan.DAL.Models;
using MelroVan.Interfaces;

namespace MelroVan.BL.Reports
{
    public class DataTableHtmlPresenter : IDataTableHtmlPresenter
    {
        private readonly IReportService reportService;
        private readonly IMapper mapper;
        private readonly IReportParamService paramService;
        /// <summary>
        /// Supplies the current HttpContext, from which the username and role parameters for
        /// drop-down lookups are read.
        /// </summary>
        private readonly IHttpContextAccessor accessor;
        /// <summary>
        /// Read for the row and cell limits and for the date and time formats used when rendering
        /// values.
        /// </summary>
        private readonly IConfigurationRoot configuration;
        private readonly IUserSubReportService userSubReportService;
        private readonly IUserReportService userReportService;

        public DataTableHtmlPresenter(IReportService reportService,
            IUserSubReportService userSubReportService,
            IUserReportService userReportService,
            IMapper mapper,
            IReportParamService paramService,
            IHttpContextAccessor accessor,
            IConfigurationRoot configuration)
        {
            this.reportService = reportService;
            this.userSubReportService = userSubReportService;
            this.userReportService = userReportService;
            this.mapper = mapper;
            this.paramService = paramService;
            this.accessor = accessor;
            this.configuration = configuration;
        }

        /// <summary>
        /// Builds one SubReportOutput per input item, copying its display flags first and then
        /// rendering either its table or, when ErrorMessage is set, an error panel. Edit rights are
        /// the caller's flag combined with the sub-report's IsEditable, and delete rights likewise
        /// with AllowDataDelete. InlineEdit false selects popup editing. userColumnPeference may be
        /// null, in which case no user column filter reaches the column mapper.
        /// </summary>
        public async Task<IEnumerable<SubReportOutput>> RenderReportData(IEnumerable<SubReportData> reportData,
            IEnumerable<UserColumn> userColumnPeference, bool allowDataInsert, bool allowDataEdit,
            bool allowDelete, IUser user)
        {
            // The report id is taken from the first item only, and user sub-report state is loaded
            // for that id alone; an empty sequence makes First throw before anything is rendered.
            long reportId = reportData.First().ReportId;
            var userSubReports = (await userSubReportService.GetUserSubReportsAsync(reportId, user.Name)).ToList();
            // Sub-reports render one after another (they share the request's database context);
            // the bag has no order, which is why the return sorts by DisplayOrder.
            var result = new ConcurrentBag<SubReportOutput>();
            // The input is materialised once, so Count and the loop do not enumerate a lazy
            // sequence twice.
            var reportDataList = reportData as IList<SubReportData> ?? reportData.ToList();
            var multiTabs = reportDataList.Count() > 1;
            foreach (var subReportData in reportDataList)
            {
                var subReportOutput = new SubReportOutput
                {
                    AllowSwitchView = subReportData.AllowSwitchView,
                    DefaultView = subReportData.DefaultView,
                    SubReportId = subReportData.Id,
                    IsEditable = subReportData.IsEditable,
                    InlineEdit = subReportData.InlineEdit,
                    ChartScript = subReportData.ChartScript,
                    TabName = subReportData.Title,
                    DisplayOrder = subReportData.DisplayOrder
                };
                // The output is added to the bag before its HTML is set; the rest of the loop
                // fills it in through the same reference.
                result.Add(subReportOutput);
                if (string.IsNullOrEmpty(subReportData.ErrorMessage))
                {
                    // Null when no preferences were passed; otherwise only the preferences
                    // recorded for this sub-report.
                    IEnumerable<UserColumn> userColumns = userColumnPeference?.Where(x => x.SubReportId == subReportData.Id);
                    // Column order and visibility come from the mapper merging data columns,
                    // output definitions and user choices, and this one dictionary then drives the
                    // header, the cells and both templates.
                    IOrderedDictionary<string, SubReportOutputColumn> columns = SubReportOutputColumnMapper
                        .GetSubReportOutputColumnMapping(subReportData.DataColumns, subReportData.OutputColumns, userColumns, configuration);
                    (string html, long rowCount) = await RenderSubReportAsHtmlTable(subReportData, columns,
                        allowDataInsert, allowDataEdit && subReportData.IsEditable, !subReportData.InlineEdit,
                        allowDelete && subReportData.AllowDataDelete, multiTabs);
                    subReportOutput.Html = html;
                    // True when no column is hidden by the user, and also true for an empty column
                    // set.
                    subReportOutput.AllColumnsVisible = columns.All(x => x.Value.UserVisible);
                    subReportOutput.RowCount = rowCount;
                    // Saved table and chart state come from the first user sub-report with this
                    // id; both stay null when the user has none.
                    subReportOutput.UserTableData = userSubReports.FirstOrDefault(x => x.SubReportId == subReportData.Id)?.TableData;
                    subReportOutput.UserChartData = userSubReports.FirstOrDefault(x => x.SubReportId == subReportData.Id)?.ChartData;
                }
                else
                {
                    // Error outputs keep RowCount at its default and report all columns as
                    // visible.
                    subReportOutput.Html = RenderSubReportError(subReportData);
                    subReportOutput.IsError = true;
                    subReportOutput.AllColumnsVisible = true;
                }
            }
            // Items that share a DisplayOrder come out in no defined order, since OrderBy keeps
            // the bag's own enumeration order for ties.
            return result.OrderBy(x => x.DisplayOrder);
        }

        /// <summary>
        /// Writes a single alert div holding the HTML-encoded error message, so any markup in the
        /// message is shown as text.
        /// </summary>
        private string RenderSubReportError(SubReportData subReportData)
        {
            var sb = new StringBuilder();
            using (var stringWriter = new StringWriter(sb))
            {
                using (var htmlWriter = new HtmlTextWriter(stringWriter))
                {
                    htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "panel alert alert-danger");
                    htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);
                    htmlWriter.Write(WebUtility.HtmlEncode(subReportData.ErrorMessage));
                    htmlWriter.RenderEndTag();
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes the table, then after its closing tag an optional row-count warning div and the
        /// hidden popup edit form, and returns the markup together with the number of rows
        /// rendered.
        /// </summary>
        private async Task<(string, long)> RenderSubReportAsHtmlTable(SubReportData subReportData, IOrderedDictionary<string, SubReportOutputColumn> columns, bool allowInsert, bool allowEdit, bool usePopupEdit, bool allowDelete, bool multiTabs)
        {
            var sb = new StringBuilder();
            long rowCount = 0;
            using (var stringWriter = new StringWriter(sb))
            {
                using (var htmlWriter = new HtmlTextWriter(stringWriter))
                {
                    // These attributes attach to the table tag opened next, and subReportId ties
                    // the table to its sub-report.
                    htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "report noSwipe");
                    htmlWriter.AddAttribute("subReportId", subReportData.Id.ToString());
                    htmlWriter.RenderBeginTag(HtmlTextWriterTag.Table);
                    WriteTableHeader(htmlWriter, columns, allowEdit, usePopupEdit, allowDelete);
                    (string s, long l) = await WriteRows(htmlWriter, subReportData.Data, columns, subReportData.Id, allowInsert, allowEdit,
                        usePopupEdit, allowDelete, subReportData.ImportPkFieldName, subReportData.ImportTableName);
                    rowCount = l;
                    htmlWriter.RenderEndTag();
                    // WriteRows returns an empty string unless a limit cut the rows off.
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "row-count-warning");
                        htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);
                        htmlWriter.Write(s);
                        htmlWriter.RenderEndTag();
                    }

                    // The bool result is always true and is not used.
                    await WriteEditTemplate(htmlWriter, columns, subReportData.Id, allowEdit, usePopupEdit, subReportData.ImportTableName);
                }
            }

            return (sb.ToString(), rowCount);
        }

        /// <summary>
        /// Renders a hidden div with id edit-row-template-{subReportId} holding a label and an
        /// editor for each editable column, but only when popup editing is allowed. The drop-down
        /// option lists are loaded before that check either way. Each distinct EditPossibleValues
        /// source is fetched once, even when several columns share it.
        /// </summary>
        private async Task<bool> WriteEditTemplate(HtmlTextWriter htmlWriter, IOrderedDictionary<string, SubReportOutputColumn> columns, long subReportId, bool allowEdit, bool usePopupEdit, string importTableName)
        {
            var distinctPossibleValues = columns.Where(c => !string.IsNullOrEmpty(c.Value.EditPossibleValues))
                               .Select(y => y.Value.EditPossibleValues).Distinct();
            // The username and role parameters are mapped to generation parameters and passed to
            // each possible-values lookup.
            var currentUserParams = await paramService.GetUsernameAndRoleParameters(accessor.HttpContext);
            var additionaParametersForGeneration = mapper.Map<List<ReportParameterForGeneration>>(currentUserParams);
            var possibleValuesData = distinctPossibleValues
                         .ToDictionary(x => x,
                             y => reportService.GetPossibleValues(y, "Editable column(-s) presenter", additionaParametersForGeneration, true).Values);

            if (allowEdit & usePopupEdit)
            {
                htmlWriter.AddAttribute("id", string.Format("edit-row-template-{0}", subReportId));
                htmlWriter.AddStyleAttribute("display", "none");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);
                htmlWriter.AddAttribute("class", "params-table");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Table);
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tbody);

                for (int columnCounter = 0; columnCounter < columns.Count; columnCounter++)
                {
                    // Row edit and delete pseudo-columns are skipped, since RenderPopupCellEditor
                    // throws for those editor types.
                    if (columns[columnCounter].IsEditable && !IsSpecialControlType(columns[columnCounter].EditorType))
                    {
                        htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
                        htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
                        htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "control-label");
                        htmlWriter.RenderBeginTag(HtmlTextWriterTag.Label);
                        // The label is DisplayName, or Name when DisplayName is blank, plus a
                        // colon, HTML-encoded: Name "Qty" with no DisplayName gives "Qty:".
                        WriteOutputValue(htmlWriter, false, string.IsNullOrWhiteSpace(columns[columnCounter].DisplayName) ? columns[columnCounter].Name + ":" : columns[columnCounter].DisplayName + ":");
                        htmlWriter.RenderEndTag();
                        htmlWriter.RenderEndTag();

                        htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
                        RenderPopupCellEditor(htmlWriter, columns[columnCounter], possibleValuesData, importTableName);
                        htmlWriter.RenderEndTag();
                        htmlWriter.RenderEndTag();
                    }
                }
                // Closes tbody, then the table, then the hidden div.
                htmlWriter.RenderEndTag();
                htmlWriter.RenderEndTag();
                htmlWriter.RenderEndTag();
            }

            return true;
        }

        /// <summary>
        /// Writes one th per column in dictionary order. It then adds an Edit header when popup
        /// editing is on and a Delete header when deletion is allowed, matching the extra cells
        /// WriteRows can append at the end of each row.
        /// </summary>
        private void WriteTableHeader(
            HtmlTextWriter htmlWriter,
            IDictionary<string, SubReportOutputColumn> columns, bool allowEdit, bool usePopupEdit, bool allowDelete)
        {
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Thead);
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
            var lastVisibleColumnName = GetLastVisibleColumnName(columns);
            foreach (string columnName in columns.Keys)
            {
                // Marks the last column that is neither hidden nor turned off by the user; when no
                // column qualifies the name is null and no column gets the class.
                if (columnName == lastVisibleColumnName)
                {
                    htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "last");
                }

                if (!string.IsNullOrEmpty(columns[columnName].Width))
                {
                    decimal width;
                    // A plain number is taken as pixels and anything else is passed through: "120"
                    // becomes "width:120px", while "15%" fails to parse and stays "width:15%".
                    string widthString = decimal.TryParse(columns[columnName].Width, out width) ? width + "px" : columns[columnName].Width;

                    htmlWriter.AddAttribute(HtmlTextWriterAttribute.Style, "width:" + widthString);
                }
                // Header text is DisplayName or, when that is empty, Name, reshaped by
                // BeautifyHeader; each th carries the column key and its data type as attributes.
                WriteHeaderTag(htmlWriter, BeautifyHeader(!string.IsNullOrEmpty(columns[columnName].DisplayName) ? columns[columnName].DisplayName : columns[columnName].Name),
                     columns[columnName], new[]
                     { new Tuple<string, string>("column", columnName ),
                       new Tuple<string, string>("data-type", columns[columnName].DataType),
                     }.ToList());
            }

            if (allowEdit & usePopupEdit)
            {
                // A synthetic column whose editor type counts as special, so WriteHeaderTag gives
                // it no hide or sort buttons.
                var editColumn = new SubReportOutputColumn
                {
                    EditorType = InputEditorControlType.RowEdit.ToString(),
                    UserVisible = true,
                    IsEditable = true
                };
                WriteHeaderTag(htmlWriter, "Edit", editColumn, new[]
                     { new Tuple<string, string>("column", "_edit" ),
                       new Tuple<string, string>("class", "resizable-false" ),
                       new Tuple<string, string>("width", "1%")
                     }.ToList());
            }

            // This does not depend on usePopupEdit: inline-edit tables also get a Delete header
            // when deletion is allowed.
            if (allowDelete)
            {
                var editColumn = new SubReportOutputColumn
                {
                    EditorType = InputEditorControlType.RowDelete.ToString(),
                    UserVisible = true,
                    IsEditable = true
                };
                WriteHeaderTag(htmlWriter, "Delete", editColumn, new[]
                     { new Tuple<string, string>("column", "_delete" ),
                       new Tuple<string, string>("class", "resizable-false" ),
                       new Tuple<string, string>("width", "1%")
                     }.ToList());
            }
            htmlWriter.RenderEndTag();
            htmlWriter.RenderEndTag();
        }

        /// <summary>
        /// Text that contains a space is returned unchanged. Otherwise a space goes before each
        /// capital that is followed by a lowercase letter, and a leading lowercase letter is
        /// capitalised. "orderDate" becomes "Order Date"; "CustomerName" becomes " Customer Name"
        /// with a leading space, because its first capital is matched too.
        /// </summary>
        private string BeautifyHeader(string s)
        {
            if (s.Contains(" "))
            {
                return s;
            }

            s = Regex.Replace(s, @"[A-Z][a-z]", " $0");
            s = Regex.Replace(s, @"^[a-z]", x => x.Groups[0].Value.ToUpper());
            return s;
        }

        private string GetLastVisibleColumnName(IDictionary<string, SubReportOutputColumn> columns)
        {
            // LastOrDefault with no match yields a default pair, so the result is null when every
            // column is hidden or hidden by the user.
            return columns.LastOrDefault(c => !c.Value.IsHidden && c.Value.UserVisible).Key;
        }

        /// <summary>
        /// Writes a tbody with one tr per data row until a limit is reached, then the optional
        /// insert template, and returns the warning text and the number of rows written. Each row
        /// must hold its values in the same order as columns, because cells are read by position
        /// and key values by IndexOf.
        /// </summary>
        private async Task<(string, long)> WriteRows(HtmlTextWriter htmlWriter,
            IEnumerable<object[]> data, IOrderedDictionary<string, SubReportOutputColumn> columns, long subReportId,
            bool allowInsert, bool allowEdit, bool usePopupEdit, bool allowDelete, string importPkFieldName, string importTableName)
        {
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tbody);
            // The row limit starts at Defaults.MaxHtmlRowsCount, and the cell limit starts at 0,
            // which means no cell limit.
            long maxRows = Defaults.MaxHtmlRowsCount;
            long maxCells = 0;
            long rowCounter = 0;
            long cellCounter = 0;
            bool maxElementNumberExceeded = false;
            if (!string.IsNullOrWhiteSpace(configuration[SettingKeys.MaxHtmlRowsCount]))
            {
                // TryParse writes 0 on failure, so a non-numeric setting turns the row limit off
                // rather than keeping the default.
                long.TryParse(configuration[SettingKeys.MaxHtmlRowsCount], out maxRows);
            }
            if (!string.IsNullOrWhiteSpace(configuration[SettingKeys.MaxHtmlCellsCount]))
            {
                long.TryParse(configuration[SettingKeys.MaxHtmlCellsCount], out maxCells);
            }
            var lastVisibleColumnName = GetLastVisibleColumnName(columns);
            // The same option-list lookup as in WriteEditTemplate, run again here for the data
            // cells and the insert template.
            var distinctPossibleValues = columns.Where(c => !string.IsNullOrEmpty(c.Value.EditPossibleValues))
                               .Select(y => y.Value.EditPossibleValues).Distinct();
            var currentUserParams = await paramService.GetUsernameAndRoleParameters(accessor.HttpContext);
            var additionaParametersForGeneration = mapper.Map<List<ReportParameterForGeneration>>(currentUserParams);
            var possibleValuesData = distinctPossibleValues
                         .ToDictionary(x => x, y => reportService.GetPossibleValues(y, "Editable column(-s) presenter", additionaParametersForGeneration, true).Values);
            foreach (var row in data)
            {
                var outputValue = string.Empty;
                // The check runs before each row, so a row is never cut partway and the cell limit
                // can be passed by up to one row. With 4 columns and a cell limit of 10, rows end
                // at 4, 8 and 12 cells, the fourth row is refused, and 3 rows with 12 cells
                // remain. When the data has exactly as many rows as the row limit, the loop ends
                // without setting this flag and no warning is given.
                maxElementNumberExceeded = ((maxRows > 0 && rowCounter >= maxRows) || (maxCells > 0 && cellCounter >= maxCells));
                if (maxElementNumberExceeded)
                {
                    break;
                }
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
                for (var i = 0; i < columns.Count; i++)
                {
                    // This match ignores case, unlike the exact match used in the header and the
                    // insert template.
                    if (columns[i].Name.Equals(lastVisibleColumnName, StringComparison.OrdinalIgnoreCase))
                    {
                        htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "last");
                    }
                    // A column's own EditPkFieldName overrides the sub-report key field when its
                    // key string is built.
                    var importPkFieldNameToUse = string.IsNullOrWhiteSpace(columns[i].EditPkFieldName) ? importPkFieldName : columns[i].EditPkFieldName;
                    outputValue = string.Empty;
                    if (!string.IsNullOrWhiteSpace(importPkFieldNameToUse) && columns.ContainsKey(importPkFieldNameToUse))
                    {
                        // Builds "table:column:key" from the key column's edit names and this
                        // row's key value: table T, column Id and key 42 give "T:Id:42". When the
                        // key field is blank or not among the columns, the key string stays empty.
                        outputValue = string.Format("{0}:{1}:{2}", columns[importPkFieldNameToUse].GetTableNameForEdit(importTableName), columns[importPkFieldNameToUse].ColumnNameForEdit, row[columns.IndexOf(importPkFieldNameToUse)]);
                    }
                    // row[i] pairs the i-th value with the i-th column, so each row needs at least
                    // columns.Count values.
                    WriteTag(htmlWriter, row[i], columns[i], outputValue, possibleValuesData,
                        allowEdit, allowDelete, usePopupEdit, importTableName);

                    // Every column counts toward the cell limit, hidden ones included.
                    cellCounter++;
                }

                if (allowEdit)
                {
                    // Updatable subreports for now support only fields from ONE table, It's simpler, less work and less bugs.
                    if (!columns.ContainsKey(importPkFieldName))
                    {
                        // Editing needs the sub-report key column among the output columns;
                        // without it the whole render stops here with an exception.
                        throw new ApplicationException("Column " + importPkFieldName + " not found");
                    }
                    // Unlike the per-cell key strings, the row key uses importTableName directly
                    // rather than the key column's GetTableNameForEdit.
                    outputValue = string.Format("{0}:{1}:{2}", importTableName, columns[importPkFieldName].ColumnNameForEdit, row[columns.IndexOf(importPkFieldName)]);
                    if (usePopupEdit)
                    {
                        var editColumn = new SubReportOutputColumn
                        {
                            EditorType = InputEditorControlType.RowEdit.ToString(),
                            UserVisible = true,
                            IsEditable = true
                        };
                        // Icon cells pass a null value, so they carry no data text. allowEdit and
                        // usePopupEdit are passed as true, which makes WriteTag route them to
                        // RenderInlineEditableCell.
                        WriteTag(htmlWriter, null, editColumn, outputValue, possibleValuesData, true, allowDelete, true, importTableName);
                    }

                    // Delete icons are appended only on this edit path, after the edit icon when
                    // both are present.
                    if (allowDelete)
                    {
                        var deleteColumn = new SubReportOutputColumn
                        {
                            EditorType = InputEditorControlType.RowDelete.ToString(),
                            UserVisible = true,
                            IsEditable = true
                        };
                        WriteTag(htmlWriter, null, deleteColumn, outputValue, possibleValuesData, true, true, true, importTableName);
                    }
                }
                rowCounter++;
                htmlWriter.RenderEndTag();
            }

            // The insert template goes inside tbody after the data rows, whether or not a limit
            // cut those rows off.
            if (columns.Any(c => c.Value.IsInsertable) & allowInsert)
            {
                RenderInsertRowTemplate(htmlWriter, columns, subReportId, allowDelete, lastVisibleColumnName, possibleValuesData, importTableName);
            }

            htmlWriter.RenderEndTag();
            // The number in the message is the count of rows actually written: a row limit of 500
            // gives "Only first 500 records shown...".
            string warning = maxElementNumberExceeded ? string.Format("Only first {0} records shown. Please use Export to Excel or CSV to get all records.", rowCounter) : string.Empty;
            return (warning, rowCounter);
        }

        /// <summary>
        /// Writes a th holding the encoded header text in a column-header div, plus hide and sort
        /// buttons for every column except the row edit and delete columns.
        /// </summary>
        private static void WriteHeaderTag(HtmlTextWriter writer, string value,
            SubReportOutputColumn outputColumn, IEnumerable<Tuple<string, string>> additionalAttributes)
        {
            string outputValue = string.Empty;
            if (!string.IsNullOrWhiteSpace(value))
            {
                outputValue = WebUtility.HtmlEncode(value);
                // Line breaks are replaced after encoding so the inserted <br /> tags are not
                // escaped. CR LF, LF CR and LF each become one <br />, and a lone CR is left as
                // is.
                outputValue = Regex.Replace(outputValue, @"\n\r|\r\n|\n", "<br />");
            }

            if (outputColumn.IsHidden)
            {
                writer.AddStyleAttribute("display", "none");
            }

            if (additionalAttributes != null)
            {
                foreach (var pair in additionalAttributes)
                {
                    writer.AddAttribute(pair.Item1, pair.Item2);
                }
            }

            // User-hidden columns get the class "hidden", while IsHidden above uses an inline
            // display:none style.
            if (!outputColumn.UserVisible)
            {
                writer.AddAttribute("class", "hidden");
            }
            else
            {
                writer.AddAttribute("class", "");
            }

            writer.RenderBeginTag(HtmlTextWriterTag.Th);
            writer.AddAttribute("class", "column-header");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.Write(outputValue);
            if (!IsSpecialControlType(outputColumn.EditorType))
            {
                RenderHideColumnButton(writer);
            }

            writer.RenderEndTag();//div
            writer.RenderEndTag();//th
        }

        /// <summary>
        /// Writes two icon spans, one to hide the column and one to sort it; each AddAttribute pair
        /// must come right before its own span so that each span gets its own class and title.
        /// </summary>
        private static void RenderHideColumnButton(HtmlTextWriter writer)
        {
            writer.AddAttribute("class", "glyphicon glyphicon-remove hide-column");
            writer.AddAttribute("title", "Hide column");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.RenderEndTag();
            writer.AddAttribute("class", "glyphicon glyphicon-sort sort-column");
            writer.AddAttribute("title", "Sort (hold Shift for multiple column sorting)");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.RenderEndTag();
        }

        /// <summary>
        /// Writes a hidden tr with class report-insert-row-template-{subReportId} and one td per
        /// column in column order. Insertable columns get an inline editor in insert mode with an
        /// empty value and no key; other columns get an empty cell.
        /// </summary>
        private static void RenderInsertRowTemplate(HtmlTextWriter htmlWriter,
            IOrderedDictionary<string, SubReportOutputColumn> columns, long subReportId, bool allowDelete, string lastVisibleColumnName,
            Dictionary<string, IList<TextValuePair<object>>> possibleValuesData, string importTableName)
        {
            htmlWriter.AddAttribute("class", string.Format("report-insert-row-template-{0}", subReportId));
            htmlWriter.AddStyleAttribute("display", "none");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
            for (var i = 0; i < columns.Count; i++)
            {
                // An exact comparison; a null lastVisibleColumnName matches no column.
                if (columns[i].Name == lastVisibleColumnName)
                {
                    htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "last");
                }
                if (columns[i].IsHidden)
                {
                    htmlWriter.AddStyleAttribute("display", "none");
                }

                if (!columns[i].UserVisible)
                {
                    htmlWriter.AddAttribute("class", "hidden");
                }

                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
                if (columns[i].IsInsertable)
                {
                    RenderInlineEditableCell(htmlWriter, string.Empty, columns[i], null, possibleValuesData, true, allowDelete, importTableName);
                }
                htmlWriter.RenderEndTag();
            }
            htmlWriter.RenderEndTag();
        }

        /// <summary>
        /// Writes one td for a data value: it formats the value, adds data-raw when formatting
        /// changed the text, adds popup-edit attributes, and then renders either an inline editor
        /// or the display text.
        /// </summary>
        private void WriteTag(HtmlTextWriter writer, object value,
            SubReportOutputColumn outputColumn, string pkValue, IDictionary<string, IList<TextValuePair<object>>> possibleValuesData,
            bool allowEdit, bool allowDelete, bool usePopupEdit, string importTableName)
        {
            string outputValue = string.Empty;
            if (value != null)
            {
                var originalValue = value.ToString();
                // Dates use the configured date format, with the time format added only when the
                // time part is not midnight.
                if (value.GetType().Name == "DateTime")
                {
                    var format = configuration.GetSetting(SettingKeys.DateFormat) ?? Defaults.DateFormat;
                    if ((DateTime)value != ((DateTime)value).Date)
                    {
                        format += " " + (configuration.GetSetting(SettingKeys.TimeFormat) ?? Defaults.TimeFormat);
                    }


                    originalValue = String.Format("{0:" + format + "}", value);
                }
                // OutputFormat is applied to the original value, not to the date text built above.
                // For example, 1234.5 with "N2" gives "1,234.50" in an en-US culture, and data-raw
                // keeps "1234.5". A DBNull value without OutputFormat gives an empty string.
                outputValue = !string.IsNullOrWhiteSpace(outputColumn.OutputFormat) ? string.Format("{0:" + outputColumn.OutputFormat + "}", value) : originalValue;
                if (originalValue != outputValue)
                {
                    writer.AddAttribute("data-raw", originalValue);
                }
            }

            if (outputColumn.IsHidden)
            {
                writer.AddStyleAttribute("display", "none");
            }

            if (!outputColumn.UserVisible)
            {
                writer.AddAttribute("class", "hidden");
            }

            // In popup mode an ordinary editable column shows plain text but carries data-name
            // and, for date and drop-down editors, data-value.
            if (outputColumn.IsEditable & allowEdit & usePopupEdit && !IsSpecialControlType(outputColumn.EditorType))
            {
                writer.AddAttribute("data-name", outputColumn.GetTableNameForEdit(importTableName) + ":" + outputColumn.ColumnNameForEdit);

                if (outputColumn.EditorType == InputEditorControlType.DatePicker.ToString()
                    && value != null && value != DBNull.Value)
                {
                    // The cast requires DatePicker columns to hold DateTime values; data-value
                    // uses the same date or date-and-time format as the display text.
                    var dateTimeVal = (DateTime)value;
                    string dataValueFormat = configuration.GetSetting(SettingKeys.DateFormat) ?? Defaults.DateFormat;
                    if (dateTimeVal.TimeOfDay != TimeSpan.Zero)
                    {
                        dataValueFormat += " " + (configuration.GetSetting(SettingKeys.TimeFormat) ?? Defaults.TimeFormat);
                    }

                    writer.AddAttribute("data-value", string.Format("{0:" + dataValueFormat + "}", dateTimeVal));
                }

                if (value != null && value != DBNull.Value && outputColumn.EditorType == InputEditorControlType.DropDown.ToString()
                    && possibleValuesData.ContainsKey(outputColumn.EditPossibleValues))
                {
                    // Finds the option whose display Text matches the formatted value, ignoring
                    // case, and stores that option's Value; with no match, data-value is not
                    // added.
                    var possibleValuePair = possibleValuesData[outputColumn.EditPossibleValues].FirstOrDefault(x => x.Text.ToString().Equals(outputValue, StringComparison.OrdinalIgnoreCase));
                    if (possibleValuePair != null)
                    {
                        writer.AddAttribute("data-value", possibleValuePair.Value.ToString());
                    }
                }
            }

            // Row edit and delete cells are centred.
            if (IsSpecialControlType(outputColumn.EditorType))
            {
                writer.AddAttribute("align", "center");
            }
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            // Inline editors go to editable cells in inline mode and to the edit and delete icon
            // cells in either mode; ordinary cells in popup mode fall through to plain text.
            if (outputColumn.IsEditable & allowEdit && !(usePopupEdit && !IsSpecialControlType(outputColumn.EditorType)))
            {
                RenderInlineEditableCell(writer, outputValue, outputColumn, pkValue, possibleValuesData, false, allowDelete, importTableName);
            }
            else
            {
                WriteOutputValue(writer, outputColumn.IsUnescapedHtml, outputValue);
            }

            writer.RenderEndTag();
        }

        /// <summary>
        /// Writes an anchor whose data-* attributes describe the editor for one cell: its key, its
        /// table:column name and an editor type taken from EditorType. EditorType is parsed
        /// ignoring case and must name an InputEditorControlType member, or Enum.Parse throws.
        /// </summary>
        private static void RenderInlineEditableCell(HtmlTextWriter writer, string outputValue,
            SubReportOutputColumn outputColumn, string pkValue,
            IDictionary<string, IList<TextValuePair<object>>> possibleValuesData, bool insertMode, bool allowDelete, string importTableName)
        {
            if (pkValue != null)
            {
                writer.AddAttribute("data-pk", pkValue);
            }
            writer.AddAttribute("data-name", outputColumn.GetTableNameForEdit(importTableName) + ":" + outputColumn.ColumnNameForEdit);
            writer.AddAttribute("data-showbuttons", "true");
            switch ((InputEditorControlType)Enum.Parse(typeof(InputEditorControlType), outputColumn.EditorType, true))
            {
                case InputEditorControlType.RowDelete:
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "row-delete glyphicon glyphicon-remove");
                    writer.AddAttribute(HtmlTextWriterAttribute.Title, "Delete row");
                    // Hidden when the row has no key, when the insert template is being rendered,
                    // or when deletion is not allowed.
                    if (pkValue == null | insertMode || !allowDelete)
                    {
                        writer.AddStyleAttribute("display", "none");
                    }
                    break;
                case InputEditorControlType.RowEdit:
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "row-edit glyphicon glyphicon-pencil");
                    writer.AddAttribute(HtmlTextWriterAttribute.Title, "Edit row");
                    // The edit icon ignores allowDelete and is hidden only when there is no key or
                    // in insert mode.
                    if (pkValue == null | insertMode)
                    {
                        writer.AddStyleAttribute("display", "none");
                    }
                    break;
                case InputEditorControlType.DatePicker:
                    writer.AddAttribute("data-type", "date");
                    if (!string.IsNullOrWhiteSpace(outputColumn.OutputFormat))
                    {
                        // The view format is the column's OutputFormat in lower case.
                        writer.AddAttribute("data-viewformat", outputColumn.OutputFormat.ToLower());
                    }
                    break;
                case InputEditorControlType.Checkbox:
                    writer.AddAttribute("data-type", "checklist");
                    writer.AddAttribute("data-source", "{1: 'True'}");
                    writer.AddAttribute("data-emptytext", "False");
                    // "1", "true" and "yes" in any case map to "1"; anything else, empty included,
                    // maps to "0".
                    writer.AddAttribute("data-value", outputValue == "1" || outputValue.ToLower() == "true" || outputValue.ToLower() == "yes" ? "1" : "0");
                    break;
                case InputEditorControlType.DropDown:
                    writer.AddAttribute("data-type", "select");
                    writer.AddAttribute("data-prepend", "[{ text: \"\", value: \"\" }]");
                    if (!string.IsNullOrWhiteSpace(outputColumn.EditPossibleValues))
                    {
                        // This path matches on option Value, unlike the popup path: a cell value
                        // "3" with an option of Value 3 and Text "Closed" sets data-value "3" and
                        // displays "Closed". The key is present because possibleValuesData was
                        // built from the same column set.
                        var possibleValuePair = possibleValuesData[outputColumn.EditPossibleValues].FirstOrDefault(x => x.Value.ToString().Equals(outputValue, StringComparison.OrdinalIgnoreCase));
                        if (possibleValuePair != null)
                        {
                            writer.AddAttribute("data-value", outputValue);
                            outputValue = possibleValuePair.Text;
                        }
                        else
                        {
                            writer.AddAttribute("data-value", string.Empty);
                        }
                        // The whole option list is written to data-source as a JSON array of text
                        // and value objects.
                        var outputSource = JsonConvert.SerializeObject(possibleValuesData[outputColumn.EditPossibleValues].Select(x => new { text = x.Text, value = x.Value }));
                        writer.AddAttribute("data-source", outputSource);
                    }
                    break;
                case InputEditorControlType.TextArea:
                    writer.AddAttribute("data-type", "textarea");
                    writer.AddAttribute("data-rows", "5");
                    break;
                case InputEditorControlType.String:
                    writer.AddAttribute("data-type", "text");
                    break;
            }

            // An empty value is shown as the word Empty with an extra editable-empty class; row
            // icon cells arrive with an empty value, so they take this branch as well.
            if (string.IsNullOrWhiteSpace(outputValue))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "editable-cell editable editable-click editable-empty");
                writer.AddAttribute("data-value", string.Empty);
                outputValue = "Empty";
            }
            else
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "editable-cell editable editable-click");
            }

            // In insert mode a column that is not insertable is disabled and shown blank.
            if (insertMode && !outputColumn.IsInsertable)
            {
                writer.AddAttribute("data-disabled", "true");
                outputValue = string.Empty;
            }
            writer.AddAttribute(HtmlTextWriterAttribute.Href, "#");
            writer.RenderBeginTag(HtmlTextWriterTag.A);
            WriteOutputValue(writer, outputColumn.IsUnescapedHtml, outputValue);
            writer.RenderEndTag();
        }

        /// <summary>
        /// Encodes the text and turns line breaks into &lt;br /&gt; unless the column is marked as
        /// raw HTML, in which case the text is written untouched.
        /// </summary>
        private static void WriteOutputValue(HtmlTextWriter writer, bool isUnescapedHtml, string outputValue)
        {
            if (!isUnescapedHtml)
            {
                outputValue = WebUtility.HtmlEncode(outputValue);
                outputValue = Regex.Replace(outputValue, @"\n\r|\r\n|\n", "<br />");
            }

            writer.Write(outputValue);
        }

        /// <summary>
        /// Writes the form control for one column in the popup template, named with
        /// GetTableNameForEdit and ColumnNameForEdit joined by a colon.
        /// </summary>
        private static void RenderPopupCellEditor(HtmlTextWriter writer,
            SubReportOutputColumn outputColumn,
            IDictionary<string, IList<TextValuePair<object>>> possibleValuesData, string importTableName)
        {
            var editorName = outputColumn.GetTableNameForEdit(importTableName) + ":" + outputColumn.ColumnNameForEdit;
            // The queued name goes to the next tag opened: the input for String, the textarea, the
            // hidden input for Checkbox, the select, and the wrapper div for DatePicker.
            writer.AddAttribute("name", editorName);

            InputEditorControlType inputEditorControlType =
                (InputEditorControlType)Enum.Parse(typeof(InputEditorControlType), outputColumn.EditorType, true);
            switch (inputEditorControlType)
            {
                case InputEditorControlType.String:
                    writer.AddAttribute("class", "parameter parameter-string");
                    writer.AddAttribute("type", "text");
                    writer.RenderBeginTag(HtmlTextWriterTag.Input);
                    break;
                case InputEditorControlType.TextArea:
                    writer.AddAttribute("class", "parameter");
                    writer.RenderBeginTag(HtmlTextWriterTag.Textarea);
                    break;
                case InputEditorControlType.Checkbox:
                    // hidden field to allow to set null value
                    writer.AddAttribute("type", "hidden");
                    writer.RenderBeginTag(HtmlTextWriterTag.Input);
                    writer.RenderEndTag();

                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "checkbox");
                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    writer.RenderBeginTag(HtmlTextWriterTag.Label);
                    writer.AddAttribute("class", "parameter parameter-checkbox");
                    // The visible checkbox gets a prefixed name and, when clicked, writes 1 or 0
                    // into the hidden input. The path works because its parent is the label, the
                    // label's parent is the checkbox div, and that div's previous sibling is the
                    // hidden input.
                    writer.AddAttribute("name", "nomap_" + editorName);
                    writer.AddAttribute("type", "checkbox");
                    writer.AddAttribute("onclick",
                        "$(this).parent().parent().prev().val(this.checked ? 1 : 0);");
                    writer.AddAttribute("value", "1");
                    writer.RenderBeginTag(HtmlTextWriterTag.Input);
                    writer.RenderEndTag();
                    writer.RenderEndTag();
                    break;
                case InputEditorControlType.DropDown:
                    writer.AddAttribute("class", "parameter parameter-dropdown");
                    writer.RenderBeginTag(HtmlTextWriterTag.Select);
                    writer.AddAttribute("value", string.Empty);
                    writer.RenderBeginTag(HtmlTextWriterTag.Option);
                    writer.RenderEndTag();
                    // A blank first option is followed by one option per possible value, and the
                    // source key must be present in possibleValuesData.
                    foreach (var keyValuePair in possibleValuesData[outputColumn.EditPossibleValues])
                    {
                        writer.AddAttribute("value", keyValuePair.Value.ToString());
                        writer.RenderBeginTag(HtmlTextWriterTag.Option);
                        WriteOutputValue(writer, false, keyValuePair.Text);
                        writer.RenderEndTag();
                    }
                    break;
                case InputEditorControlType.DatePicker:
                    writer.AddAttribute("class", "input-group date");
                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    writer.AddAttribute("class", "parameter parameter-datepicker");
                    writer.AddAttribute("type", "text");
                    // The name is set again because the one queued at the start went to the
                    // wrapper div.
                    writer.AddAttribute("name", outputColumn.GetTableNameForEdit(importTableName) + ":" + outputColumn.ColumnNameForEdit);
                    writer.RenderBeginTag(HtmlTextWriterTag.Input);
                    break;
                default:
                    // RowEdit, RowDelete and any other type without a control end up here;
                    // WriteEditTemplate filters out the row types before it calls this method.
                    throw new ArgumentOutOfRangeException();
            }

            // DatePicker opens two tags, so it needs one extra end tag; for Checkbox the final end
            // tag closes its wrapper div.
            if (inputEditorControlType == InputEditorControlType.DatePicker)
            {
                writer.RenderEndTag();//div
            }

            writer.RenderEndTag(); //input,textarea,select
        }

        /// <summary>
        /// An exact, case-sensitive match on the enum names RowEdit and RowDelete, while the editor
        /// parsers accept any casing: "rowedit" parses as RowEdit but is not special here.
        /// </summary>
        private static bool IsSpecialControlType(string editorType)
        {
            return editorType == InputEditorControlType.RowEdit.ToString() || editorType == InputEditorControlType.RowDelete.ToString();
        }
    }

}
