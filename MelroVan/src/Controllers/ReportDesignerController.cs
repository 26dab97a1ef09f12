/*
 * Drives the report designer. It loads reports into a designer view model, saves designer edits as
 * new or updated reports, and imports and exports report definitions as JSON. Loading, saving an
 * existing report and every download first check the Design permission through
 * accessControlService. A save maps the posted model to a Report, then either creates it with
 * access entries and a tree node, or matches its parameters, sub-reports and columns against the
 * stored ones by Id. It then records a definition audit entry, commits, and clears cached API
 * entries. Connection strings reach the client with passwords masked.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using MelroVan.BL.Helpers;
using MelroVan.BL.Reports;
using MelroVan.BL.Security;
using MelroVan.BL.Services;
using MelroVan.Configuration;
using MelroVan.Configuration.Helpers;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.DAL.Services;
using MelroVan.Infrastructure;
using MelroVan.ViewModels;
using MelroVan.ViewModels.ReportDesigner;

namespace MelroVan.Controllers
{
    public class ReportDesignerController : Controller
    {
        private readonly IUnitOfWork uow;
        private readonly IReportService reportService;
        private readonly IAccessControlService accessControlService;
        private readonly IReportDefinitionService definitionService;
        /// <summary>
        /// Built once per controller and passed to the JSON results that return designer models and
        /// validation errors. The StringEnumConverter writes enums as their names.
        /// </summary>
        private readonly JsonSerializerSettings serializerSettings;
        private readonly IReportTreeNodeService reportTreeNodeService;
        private readonly IMapper mapper;
        private readonly SystemSettings systemSettings;
        /// <summary>
        /// Turns the stored value of a connection string back into plain text before it is masked
        /// in GetConnectionStrings.
        /// </summary>
        private readonly IProtectorService connectionStringService;
        private readonly IMemoryCache memoryCache;

        public ReportDesignerController(IReportService reportService, IAccessControlService accessControlService, IUnitOfWork uow,
            IReportDefinitionService reportDefinitionService, IReportTreeNodeService reportTreeNodeService, IMapper mapper, IOptions<SystemSettings> systemSettings, IProtectorService
                connectionStringService, IMemoryCache memoryCache)
        {
            this.reportService = reportService;
            this.accessControlService = accessControlService;
            this.systemSettings = systemSettings.Value;
            this.uow = uow;
            this.connectionStringService = connectionStringService;
            this.memoryCache = memoryCache;
            this.definitionService = reportDefinitionService;
            this.reportTreeNodeService = reportTreeNodeService;
            this.mapper = mapper;
            serializerSettings = new JsonSerializerSettings
            {
                Converters = new List<JsonConverter>
                {
                    new StringEnumConverter()
                },
                ContractResolver = new ModelMetadataTypeAttributeContractResolver(false)
            };
        }

        /// <summary>
        /// Returns the designer partial view for a report, or 403 when the user lacks Design on
        /// that report id.
        /// </summary>
        public async Task<ActionResult> GetReportDesigner(int reportId)
        {
            var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);

            if (!await accessControlService.CheckAccess(reportId, user, ReportPermission.Design))
            {
                return new StatusCodeResult(403);
            }

            var report = await reportService.LoadReportAsync(reportId);

            var reportDesignerData = await GetReportDesignerViewModel(report, user);

            return PartialView("ReportDesigner", reportDesignerData);
        }

        public async Task<ActionResult> GetReportConfiguration(int reportId)
        {
            ReportDesignerViewModel viewModel;
            // A reportId of 0 or less yields a blank configuration with no parameters and one text
            // sub-report titled "Tab 1".
            if (reportId <= 0)
            {
                viewModel = new ReportDesignerViewModel
                {
                    Parameters = new List<ReportParameter>(),
                    SubReports = new List<SubReportDesignerModel>
                        {new SubReportDesignerModel {SubReportTitle = "Tab 1", SqlCommandType = CommandType.Text}}
                };
            }
            else
            {
                var report = await reportService.LoadReportAsync(reportId);

                // A report that has RootReportId is swapped for its root. For example, asking for
                // report 12 whose RootReportId is 5 opens report 5, and Design is then checked on
                // 5.
                if (report != null && report.RootReportId.HasValue)
                {
                    report = await reportService.LoadReportAsync(report.RootReportId.Value);
                }

                // A missing report, or a report with no sub-reports, throws instead of returning a
                // status code.
                if (report == null || report.SubReports.Count < 1)
                {
                    throw new InvalidOperationException(
                        $"Report with Id = {reportId} should exists and have at least one sub-report assigned to it.");
                }

                var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
                if (!await accessControlService.CheckAccess(report.Id, user, ReportPermission.Design))
                {
                    return new StatusCodeResult(403);
                }

                viewModel = await GetReportDesignerViewModel(report, user);
            }

            // Both branches get the masked connection-string list and the data-updater list.
            viewModel.ConnectionStrings = await GetConnectionStrings();
            viewModel.DataUpdaters = GetDataUpdaters();

            return new AllowedGetJsonResult(viewModel)
            {
                SerializerSettings = serializerSettings
            };
        }

        /// <summary>
        /// Maps the report and adds the values the mapping does not set: the tree-node ids, whether
        /// the user may run or grant, and whether the designer opens read-only.
        /// </summary>
        private async Task<ReportDesignerViewModel> GetReportDesignerViewModel(Report report, IUser user)
        {
            var model = mapper.Map<ReportDesignerViewModel>(report);

            if (report.ReportTreeNode?.ParentNodeId != null)
            {
                model.ParentTreeNodeId = report.ReportTreeNode.ParentNodeId.Value;
            }

            // TreeNodeId is 0 when the report has no tree node.
            model.TreeNodeId = report.ReportTreeNode?.Id ?? 0;

            model.CanRun = await accessControlService.CheckAccess(report.Id, user, ReportPermission.Run);
            // The creator may grant even without the Grant permission, matched by comparing
            // Creator with the user's name.
            model.CanGrant = await accessControlService.CheckAccess(report.Id, user, ReportPermission.Grant)
                             || (report.Creator == user.Name);

            // A report with Id 0 or less, such as one built from an upload that carries no id, is
            // always editable. Otherwise it is read-only unless the user's own ACL grants Design.
            var viewOnly = report.Id > 0;
            if (viewOnly)
            {
                var userAcl = await accessControlService.GetReportAclForUser(report.Id, user.Name);
                viewOnly = !await userAcl.HasPermission(report.Id, user.Name, ReportPermission.Design);
            }

            model.ViewOnly = viewOnly;

            return model;
        }

        /// <summary>
        /// Only the __admin and __developer roles may open a new report. The model starts as "New
        /// Report" under the given tree node and uses the SQL generator; nothing is stored until
        /// SaveReport.
        /// </summary>
        [Microsoft.AspNetCore.Authorization.Authorize(Roles = "__admin, __developer")]
        public async Task<ActionResult> CreateReport(int parentTreeNodeId)
        {
            var partialViewResult = await Task.Run(() =>
            {
                var model = new ReportDesignerViewModel
                {
                    ReportTitle = "New Report",
                    ParentTreeNodeId = parentTreeNodeId,
                    Parameters = new List<ReportParameter>(),
                    GeneratorId = (long)ReportGeneratorId.SqlReportGenerator,
                    Generator = new ReportGenerator
                    {
                        Name = "SqlReportGenerator",
                        Id = (long)ReportGeneratorId.SqlReportGenerator
                    }
                };

                return PartialView("ReportDesigner", model);
            });

            return partialViewResult;
        }

        [HttpPost]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ActionResult> SaveReport([FromBody] ReportDesignerEditModel model)
        {
            // Validation errors come back as JSON keyed by field, with the X-Validation-Failed
            // header, so the client can tell them apart from the id and title of a saved report.
            if (!ModelState.IsValid)
            {
                Response.Headers.Add("X-Validation-Failed", "true");
                var errors = ModelState.Where(x => x.Value.Errors.Count > 0)
                    .ToDictionary(x => x.Key, y => y.Value.Errors);
                return new AllowedGetJsonResult(errors)
                {
                    SerializerSettings = serializerSettings
                };
            }

            // Whether the report exists decides between create and update. Design is checked only
            // for an existing report; a new one gets no permission check here.
            var existingReport = uow.Repository.GetReport(model.ReportId);
            if (existingReport != null && !await accessControlService.CheckAccess(existingReport.Id, await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity), ReportPermission.Design))
            {
                return new StatusCodeResult(403);
            }
            var report = existingReport == null
                ? await CreateNewReport(model)
                : await UpdateExistingReport(model, existingReport);

            // The definition is serialized after the create or update. It is stored with the user
            // name and UTC time, and Commit writes this entry together with any new report and
            // tree node that CreateNewReport added.
            var definition = definitionService.GetReportDefinition(report);

            uow.Repository.Add(new ReportDefinitionAuditLog
            {
                Report = report,
                ReportDefinition = definition,
                User = User.Identity.Name,
                Ts = DateTime.UtcNow
            });
            uow.Commit();

            // Keys are a prefix plus the first sub-report's ApiResourceName. With no sub-reports
            // the key is the bare prefix, for example "api-report-".
            memoryCache.Remove("api-report-spec-" + report.SubReports?.FirstOrDefault()?.ApiResourceName);
            memoryCache.Remove("api-report-model-" + report.SubReports?.FirstOrDefault()?.ApiResourceName);
            memoryCache.Remove("api-report-" + report.SubReports?.FirstOrDefault()?.ApiResourceName);
            return new AllowedGetJsonResult(new {id = report.Id, title = report.Title});
        }

        /// <summary>
        /// Exports the current definition as a text file such as "Report_7_Sales.json".
        /// ConnectionString is cleared on every loaded sub-report before serializing, so the file
        /// holds no connection strings; nothing is committed here.
        /// </summary>
        public async Task<ActionResult> DownloadReport(int reportId)
        {
            if (!await accessControlService.CheckAccess(reportId, await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity), ReportPermission.Design))
            {
                return new StatusCodeResult(403);
            }

            var report = await reportService.LoadReportAsync(reportId);
            report.SubReports.ForEach(subreport => { subreport.ConnectionString = null; });
            var fileContent = definitionService.GetReportDefinition(report);
            var bytes = Encoding.UTF8.GetBytes(fileContent);
            var result = new FileStreamResult(new MemoryStream(bytes), "text/plain")
            {
                FileDownloadName = $"Report_{reportId}_{report.Title}.json"
            };
            return result;
        }

        /// <summary>
        /// Reads the first uploaded file as text and turns it into a designer model with the masked
        /// connection strings. The report is not saved; each failure returns JSON of the form
        /// {error: [...]} with a single message.
        /// </summary>
        [HttpPost]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ActionResult> UploadReport()
        {
            var errors = new List<string>();
            if (Request.Form.Files.Count > 0 && Request.Form.Files[0] != null)
            {
                string reportDefinition = null;

                using (var readStream = new StreamReader(Request.Form.Files[0].OpenReadStream()))
                {
                    reportDefinition = readStream.ReadToEnd();
                    readStream.Close();
                }

                if (!string.IsNullOrWhiteSpace(reportDefinition))
                {
                    // A definition that does not yield a report gives the "Cannot get report"
                    // error instead of an exception.
                    var report = definitionService.GetReport(reportDefinition);

                    if (report != null)
                    {
                        var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
                        var result = await GetReportDesignerViewModel(report, user);
                        result.ConnectionStrings = await GetConnectionStrings();
                        return new AllowedGetJsonResult(result)
                        {
                            SerializerSettings = serializerSettings
                        };
                    }

                    errors.Add("Cannot get report from the definition");
                }
                else
                {
                    errors.Add("Report definition cannot be read or is empty");
                }
            }
            else
            {
                errors.Add("File not found");
            }

            return new AllowedGetJsonResult(new {error = errors});
        }

        /// <summary>
        /// Exports a stored definition from the audit log exactly as it was saved, named for
        /// example "Report_7_v_42.json". An entry without ReportId is checked against report id 0.
        /// </summary>
        public async Task<ActionResult> DownloadReportVersion(int reportDefinitionAuditId)
        {
            var logEntry =
                uow.Repository.GetById<ReportDefinitionAuditLog>(reportDefinitionAuditId, reload: true);
            if (!await accessControlService.CheckAccess(logEntry.ReportId ?? 0, await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity), ReportPermission.Design))
            {
                return new StatusCodeResult(403);
            }

            var fileStreamResult = await Task.Run(() =>
            {
                var bytes = Encoding.UTF8.GetBytes(logEntry.ReportDefinition);
                var result = new FileStreamResult(new MemoryStream(bytes), "application/json")
                {
                    FileDownloadName = $"Report_{logEntry.ReportId}_v_{logEntry.Id}.json"
                };
                return result;
            });
            return fileStreamResult;
        }

        /// <summary>
        /// Builds a new report from the posted model and adds the report and its tree node to the
        /// unit of work without committing; SaveReport commits them. The access entries give
        /// __admin every permission from GetPermissionList, the creator Run and Design, and each
        /// resource group of the parent tree node Run.
        /// </summary>
        private async Task<Report> CreateNewReport(ReportDesignerEditModel model)
        {
            var result = await Task.Run(() =>
            {
                var report = mapper.Map<Report>(model);
                report.Creator = User.Identity.Name;

                // Add an ACE entry to grant full access to administrators
                new ReportAcl(report.Id, "__admin",
                    ReportAcl.GetPermissionList().ToArray()).ToList().ForEach(ace => { report.ReportAces.Add(ace); });

                new ReportAcl(report.Id, report.Creator, ReportPermission.Run, ReportPermission.Design).ToList()
                    .ForEach(ace => { report.ReportAces.Add(ace); });

                // Add ACLs from the parent node
                reportTreeNodeService.GetResourceGroupsForNode(model.ParentTreeNodeId)
                    .ForEach(rg => new ReportAcl(report.Id, rg, ReportPermission.Run).ForEach(ace => { report.ReportAces.Add(ace); }));

                // Ids are reset to 0 so parameters, sub-reports and output columns are inserted as
                // new rows, even when the posted model carries ids, for example from an uploaded
                // definition.
                report.ReportParams.ForEach(x => x.Id = 0);
                report.SubReports.ForEach(x => x.Id = 0);
                report.SubReports.SelectMany(x => x.OutputColumns).ForEach(x => x.Id = 0);
                uow.Repository.Add(report);

                // The node is linked through the Report reference rather than ReportId, and it is
                // placed under the parent node chosen in the designer.
                uow.Repository.Add(new ReportTreeNode
                {
                    Title = report.Title,
                    Type = "Report",
                    Report = report,
                    ParentNodeId = model.ParentTreeNodeId
                });

                return report;
            });
            return result;
        }

        /// <summary>
        /// Applies the posted model to the stored report. The stored Creator is kept, and
        /// existingReport, not the mapped copy, is the entity that gets updated and returned. Child
        /// rows are matched by Id: stored rows missing from the post are deleted, matching ones are
        /// updated, and the rest are added as new.
        /// </summary>
        private async Task<Report> UpdateExistingReport(ReportDesignerEditModel model, Report existingReport)
        {
            var result = await Task.Run(() =>
            {
                var report = mapper.Map<Report>(model);
                report.Creator = existingReport.Creator;

                // Single throws unless exactly one tree node points to this report. The node title
                // follows the report title.
                var existingNode = uow.Repository.Get<ReportTreeNode>(x => (x.ReportId == report.Id)).Single();
                existingNode.Title = report.Title;
                report.CopyProperties(existingReport);

                uow.Repository.Update(existingReport);
                uow.Repository.Update(existingNode);

                // delete old params
                var paramsToDelete = existingReport.ReportParams
                    .Where(x => !report.ReportParams.Any(y => y.Id.Equals(x.Id)))
                    .ToList();
                foreach (var param in paramsToDelete)
                {
                    uow.Repository.Delete(param);
                }

                // For example, with stored parameters 1 and 2 and posted parameters 2 and 0,
                // parameter 1 is deleted, 2 is updated and the other is inserted for this report.
                foreach (var param in report.ReportParams)
                {
                    var existingParam = existingReport.ReportParams.SingleOrDefault(x => x.Id == param.Id);
                    if (existingParam != null)
                    {
                        param.CopyProperties(existingParam);
                        uow.Repository.Update(existingParam);
                    }
                    else
                    {
                        param.Id = 0;
                        param.ReportId = report.Id;
                        uow.Repository.Add(param);
                    }
                }

                var subReportsToDelete = existingReport.SubReports
                    .Where(x => !report.SubReports.Any(y => y.Id.Equals(x.Id)))
                    .ToList();

                foreach (var subReport in subReportsToDelete)
                {
                    uow.Repository.Delete(subReport);
                }

                // add new and update existing sub-reports
                foreach (var subReport in report.SubReports)
                {
                    var existingSubReport = existingReport.SubReports.SingleOrDefault(x => x.Id == subReport.Id);

                    if (existingSubReport != null)
                    {
                        subReport.CopyProperties(existingSubReport, new[] { nameof(SubReport.ChartData) });
                        uow.Repository.Update(existingSubReport);

                        // Columns are matched only inside a sub-report that already exists. A new
                        // sub-report is added with its mapped columns, whose ids are not reset
                        // here.
                        var columnsToDelete = existingSubReport.OutputColumns
                            .Where(x => !subReport.OutputColumns.Any(y => y.Id.Equals(x.Id))).ToList();
                        foreach (var column in columnsToDelete)
                        {
                            uow.Repository.Delete(column);
                        }

                        // add new and update existing columns
                        foreach (var column in subReport.OutputColumns)
                        {
                            var existingColumn =
                                existingSubReport.OutputColumns.SingleOrDefault(x => x.Id == column.Id);

                            if (existingColumn != null)
                            {
                                column.CopyProperties(existingColumn);
                                uow.Repository.Update(existingColumn);
                            }
                            else
                            {
                                column.Id = 0;
                                column.SubReportId = subReport.Id;
                                uow.Repository.Add(column);
                            }
                        }
                    }
                    else
                    {
                        // A posted sub-report whose Id matches no stored one is inserted as new
                        // and attached to this report.
                        subReport.Id = 0;
                        subReport.ReportId = report.Id;
                        uow.Repository.Add(subReport);
                    }
                }

                // The update is committed here, before SaveReport adds the audit entry and commits
                // again.
                uow.Commit();

                return existingReport;
            });
            return result;
        }

        /// <summary>
        /// Returns an empty list, so DataUpdaters in every configuration response is empty.
        /// </summary>
        private List<DataUpdater> GetDataUpdaters()
        {
            var result = new List<DataUpdater>();
            return result;
        }

        /// <summary>
        /// Loads every connection string ordered by name and replaces each Value with its
        /// unprotected text, with passwords masked. The pattern matches "Password" or "Pwd" in any
        /// case, with optional spaces around "=", and replaces the value up to the next ";". For
        /// example "Server=x;Pwd=secret;" becomes "Server=x;Pwd=***;".
        /// </summary>
        private async Task<ConnectionString[]> GetConnectionStrings()
        {
            var connections = await Task.Run(() =>
            {
                var result = uow.Repository.GetAll<ConnectionString>().OrderBy(s => s.Name).ToList();
                result.ForEach(s =>
                {
                    s.Value =
                        Regex.Replace(
                            connectionStringService.UnprotectConnectionStringValue(s),
                            @"((?:Password|Pwd) \s*=\s*)([^;$]+)", "$1***",
                            RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
                });

                return result.ToArray();
            });
            return connections;
        }
    }
}
