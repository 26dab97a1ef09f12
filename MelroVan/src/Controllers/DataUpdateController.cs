/*
 * Handles edits to the data rows behind a sub-report: upserting a row from a field map, changing
 * one column, deleting a row, and inserting a row from the posted form. Each action first builds
 * the user from the request identity and checks the report permission that action needs. It then
 * confirms the sub-report belongs to the report, directly or through the report's root report,
 * before handing off to the data update service. Field keys are "table:field" strings, and values
 * from drop-down editors arrive protected and are unprotected before use. After the permission
 * check, both success and failure are audited and returned as JSON with a success flag and a
 * message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using MelroVan.BL;
using MelroVan.BL.Audit;
using MelroVan.BL.Services;
using MelroVan.BL.Security;
using MelroVan.Configuration;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MelroVan.DAL.Services;

namespace MelroVan.Controllers
{
    public class DataUpdateController: Controller
    {
        private readonly IDataUpdateService dataUpdateService;
        private readonly IAccessControlService accessControlService;
        private readonly IDataUpdateAuditService dataUpdateAuditService;
        /// <summary>
        /// Reverses the protection on drop-down editor values before they reach the update service.
        /// </summary>
        private readonly IProtectorService protectorService;
        private readonly SystemSettings systemSettings;
        /// <summary>
        /// Source of report definitions, used to resolve sub-reports and their column editors.
        /// </summary>
        private readonly IUnitOfWork uow;

        /// <summary>
        /// Settings are unwrapped from IOptions once here; every other service is kept as injected.
        /// </summary>
        public DataUpdateController(IDataUpdateService dataUpdateService, 
            IAccessControlService accessControlService, IDataUpdateAuditService dataUpdateAuditService, IOptions<SystemSettings> systemSettings
            , IUnitOfWork uow, IProtectorService protectorService)
        {
            this.dataUpdateService = dataUpdateService;
            this.accessControlService = accessControlService;
            this.dataUpdateAuditService = dataUpdateAuditService;
            this.systemSettings = systemSettings.Value;
            this.protectorService = protectorService;
            this.uow = uow;
        }

        [HttpPost]
        [HandleFailure("GenericFailure")]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ActionResult> UpsertRowValues(int reportId, int subReportId, string pkValue, Dictionary<string, string> fieldData)
        {
            // The identity and permission checks sit outside the try, so an authorization failure
            // is neither audited nor turned into the JSON failure response below.
            var user = await accessControlService.CreateUserFromIdentity(this.HttpContext.User.Identity);
            // A blank or whitespace pkValue means a new row, so insert permission is required; any
            // other value needs edit permission.
            await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(reportId,
                string.IsNullOrWhiteSpace(pkValue) ? ReportPermission.DataInsert : ReportPermission.DataEdit));

            try
            {
                // Keys prefixed "nomap_" are dropped before the editor lookup and the upsert. The
                // keys are copied to a list first because removing entries while enumerating the
                // dictionary's Keys would throw.
                var keysToRemove = fieldData.Keys.Where(k => k.StartsWith("nomap_")).ToList();
                foreach (var k in keysToRemove)
                {
                    fieldData.Remove(k);
                }

                var report = uow.Repository.GetReport(reportId);
                // A report with a root report uses the root's sub-reports, as in the other actions.
                if (report.RootReportId != null)
                {
                    report.SubReports = uow.Repository.GetReport(report.RootReportId.Value).SubReports;
                }
                // Single throws when the sub-report is not part of this report.
                var subReport = report.SubReports.Single(x => x.Id == subReportId);
                // Maps each output column to its editor type under a "table:field" key. When no
                // edit table or edit field is set, the sub-report's import table and the column
                // name are used, so a column Qty with no overrides on import table Orders gives
                // "Orders:Qty". ToDictionary throws if two columns produce the same key, and that
                // exception lands in the catch.
                var columnEditors = subReport.OutputColumns.ToDictionary(
                    k => (k.EditTableName ?? subReport.ImportTableName) + ":" + (k.EditFieldName ?? k.Name), 
                    v => v.EditorType);

                // The keys are copied because the loop writes back into fieldData. Every remaining
                // field key must exist in columnEditors; an unknown key throws
                // KeyNotFoundException, and the request fails through the catch.
                var keysToUnprotect = fieldData.Keys.ToList();
                foreach (var key in keysToUnprotect)
                {
                    if (columnEditors[key] == "DropDown")
                    {
                        fieldData[key] = protectorService.UnprotectParameter(fieldData[key]);
                    }
                }

                var result = this.dataUpdateService.UpsertRow(subReportId, pkValue, fieldData, columnEditors);

                // Pluralises the message: a result of 1 gives "1 row modified", and 3 gives "3
                // rows modified".
                var rowsString = result == 1 ? "" : "s";
                // The audit receives fieldData after the nomap_ removal and the drop-down
                // unprotection.
                dataUpdateAuditService.Audit(user.Name, subReportId, "UpsertRowValues", null, pkValue, null, null, fieldData, result);
                return Json(new
                {
                    success = true,
                    message = $"{result} row{rowsString} modified",
                    data = result
                });
            }
            catch (Exception ex)
            {
                // On failure the audit gets a zero count plus the exception. fieldData may be
                // partly unprotected, depending on where the error was thrown.
                dataUpdateAuditService.Audit(user.Name, subReportId, "UpsertRowValues", null, pkValue, null, null, fieldData,
                    0, ex);
                return Json(new
                {
                    success = false,
                    message = ex.Message
                });
            }

        }

        [HttpPost]
        [HandleFailure("GenericFailure")]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ActionResult> UpdateColumnValue(int reportId, int subReportId, string name, string pk, string newValue)
        {
            var user = await accessControlService.CreateUserFromIdentity(this.HttpContext.User.Identity);
            // Changing a single column always requires edit permission, whatever pk holds.
            await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(reportId, ReportPermission.DataEdit));

            try
            {
                // Uses the same root-report substitution and editor map as UpsertRowValues. The
                // name must be a "table:field" key present in the map, or the lookup throws into
                // the catch.
                var report = uow.Repository.GetReport(reportId);
                if (report.RootReportId != null)
                {
                    report.SubReports = uow.Repository.GetReport(report.RootReportId.Value).SubReports;
                }
                var subReport = report.SubReports.Single(x => x.Id == subReportId);
                var columnEditors = subReport.OutputColumns.ToDictionary(
                    k => (k.EditTableName ?? subReport.ImportTableName) + ":" + (k.EditFieldName ?? k.Name), 
                    v => v.EditorType);

                if (columnEditors[name] == "DropDown")
                {
                    // Drop-down values are unprotected first; HTML decoding is applied afterwards,
                    // in the update call.
                    newValue = protectorService.UnprotectParameter(newValue);
                }

                // The value is HTML-decoded only for the update; the audit below records it as it
                // was before decoding.
                var updatedRows = dataUpdateService.UpdateColumnValue(subReportId, name, pk, System.Net.WebUtility.HtmlDecode(newValue), columnEditors);
                // Trace: 1 updated row gives an empty message, 0 gives "0 rows updated", and 2
                // gives "2 rows updated", because the inner test only runs when the count is not
                // 1.
                var msg = updatedRows != 1 ? $"{updatedRows} row{((updatedRows == 1) ? "" : "s")} updated" : string.Empty;
                dataUpdateAuditService.Audit(user.Name, subReportId, "UpdateColumnValue", name, pk, newValue, null, null, updatedRows);
                return Json(new
                {
                    success = true,
                    message = msg
                });
            }
            catch (Exception ex)
            {
                // newValue is whatever it held when the error occurred, which is the unprotected
                // form if the drop-down step had completed.
                dataUpdateAuditService.Audit(user.Name, subReportId, "UpdateColumnValue", name, pk, newValue, null, null,
                    0, ex);
                return Json(new
                {
                    success = false,
                    message = ex.Message
                });
            }

        }

        [HttpPost]
        [HandleFailure("GenericFailure")]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ActionResult> DeleteRow(int reportId, int subReportId, string name, string pkValue)
        {
            var user = await accessControlService.CreateUserFromIdentity(this.HttpContext.User.Identity);
            // Deletion needs the remove permission on the report.
            await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(reportId, ReportPermission.DataRemove));

            try
            {
                // This check is inside the try, so a sub-report that does not belong to the report
                // is audited and reported as a JSON failure instead of propagating.
                EnsureSubReportOfReport(reportId, subReportId);
                // name and pkValue reach the service unchanged; deletes do no unprotecting or
                // decoding.
                var deletedRows = dataUpdateService.DeleteRow(subReportId, name, pkValue);
                dataUpdateAuditService.Audit(user.Name, subReportId, "DeleteRow", name, pkValue, null, null, null,
                    deletedRows);
                // A count of 1 gives "1 record deleted" and 0 gives "0 records deleted"; the count
                // is also returned as deleteCount.
                var msg = $"{deletedRows} record{((deletedRows == 1) ? "" : "s")} deleted";
                return Json(new
                {
                    success = true,
                    message = msg,
                    deleteCount = deletedRows
                });
            }
            catch (Exception ex)
            {
                dataUpdateAuditService.Audit(user.Name, subReportId, "DeleteRow", name, pkValue, null, null, null,
                    0, ex);
                return Json(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        [HttpPost]
        [HandleFailure("GenericFailure")]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ActionResult> CreateRow(int reportId, int subReportId)
        {
            var user = await accessControlService.CreateUserFromIdentity(this.HttpContext.User.Identity);
            await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(reportId,
                ReportPermission.DataInsert));

            try
            {
                EnsureSubReportOfReport(reportId, subReportId);
                // The raw posted form is the row source; unlike UpsertRowValues, there is no
                // nomap_ filtering or drop-down unprotecting here.
                var insertedRows = dataUpdateService.InsertRow(subReportId, Request.Form);
                // The form is audited on success; the failure audit below passes null in its
                // place.
                dataUpdateAuditService.Audit(user.Name, subReportId, "CreateRow", null, null, null, Request.Form, null,
                    insertedRows);
                var msg = $"{insertedRows} row{((insertedRows == 1) ? "" : "s")} inserted";
                return Json(new
                {
                    success = true,
                    message = msg,
                    insertCount = insertedRows
                });

            }
            catch (Exception ex)
            {
                dataUpdateAuditService.Audit(user.Name, subReportId, "CreateRow", null, null, null, null, null,
                    0, ex);
                return Json(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when subReportId is not among the report's sub-reports,
        /// taken from the root report when one is set. DeleteRow and CreateRow use it because they
        /// do not build the column editor map.
        /// </summary>
        private void EnsureSubReportOfReport(int reportId, int subReportId)
        {
            var report = uow.Repository.GetReport(reportId);
            var subReports = report.RootReportId != null
                ? uow.Repository.GetReport(report.RootReportId.Value).SubReports
                : report.SubReports;
            if (!subReports.Any(x => x.Id == subReportId))
            {
                throw new InvalidOperationException("The sub-report does not belong to the report.");
            }
        }
    }
}
