/*
 * Lists a report's importable fields and accepts an uploaded file to import into one of its
 * sub-reports. Both actions require the DataImport permission on the report. The import reads its
 * options from form fields and passes the stream of the first uploaded file to the import service.
 * The service's result is returned to the client as JSON.
 */
using AutoMapper;
using log4net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using MelroVan.BL.Services;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Interfaces;
using MelroVan.Models;
using System;
using System.Threading.Tasks;
using MelroVan.Infrastructure;
using Microsoft.AspNetCore.DataProtection;
using MelroVan.BL;
using MelroVan.ViewModels.AdminViewModels;
using MelroVan.BL.Reports;

namespace MelroVan.Controllers
{
    public class DataImportController : Controller
	{
        private readonly IAccessControlService _accessControlService;
        private readonly IDataImportService _dataImportService;

        public DataImportController(IAccessControlService accessControlService, IDataImportService dataImportService)
        {
            _accessControlService = accessControlService;
            _dataImportService = dataImportService;
        }

        [HttpGet] 
		[HandleFailure("GenericFailure")]
        public async Task<ActionResult> GetImportFields(int reportId)
        {
            var currentUser = await _accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            // The DataImport permission is required, not just read access to the report.
            await currentUser.EnsureAuthorizedFor(_accessControlService.CreateReportAccessRequest(reportId, ReportPermission.DataImport));
            var importFields = await _dataImportService.GetImportFields(reportId);
            return new AllowedGetJsonResult(importFields);
        }
        
        [HttpPost]        
		[HandleFailure("GenericFailure")]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ActionResult> ImportData(int reportId)
        {
            var currentUser = await _accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            await currentUser.EnsureAuthorizedFor(_accessControlService.CreateReportAccessRequest(reportId, ReportPermission.DataImport));

            // The options come as form fields sent with the uploaded file. A missing or malformed
            // value makes the parse throw before any import starts.
            int subreportId = int.Parse(Request.Form["subReportId"]);
            
            bool insertOnly = bool.Parse(Request.Form["insertOnly"]);

            bool continueOnError = bool.Parse(Request.Form["continueOnError"]);

            // Only the first uploaded file is imported; any further files in the request are
            // ignored.
            var postedFile = Request.Form.Files[0];


            // The import runs on a thread-pool thread through Task.Run, and whatever the service
            // returns is serialised to JSON as the response.
            return await Task.Run(async () => 
            {
                var result = await _dataImportService.ImportData(reportId, subreportId, insertOnly, continueOnError, postedFile.OpenReadStream());
                return Json(result);
            });
        }

    }
}
