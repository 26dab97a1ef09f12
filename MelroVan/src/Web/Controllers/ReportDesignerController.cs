/*
 * Serves the report designer. It loads a report together with the caller's permissions into a view
 * model, returns it as a partial view or as JSON, and saves, exports and imports report
 * definitions. Saving goes from SaveReport to CreateNewReport or UpdateExistingReport, which write
 * through the shared unit of work; SaveReport then adds an audit-log entry holding the serialized
 * definition and commits. Edit permission is checked through the access-control service before
 * most loads, saves and downloads, and GetReportDesignerViewModel adds the run, grant and
 * view-only flags. Connection strings sent to the client have their passwords masked, and exported
 * definitions carry none.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using MelroVan.BL.Reports.Abstract;
using MelroVan.BL.Security;
using MelroVan.BL.Services;
using MelroVan.Configuration;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Web.ViewModels.ReportDesigner;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MelroVan.Configuration.Helpers;
using MelroVan.Web.Infrastructure;
using MelroVan.Web.ViewModels;

namespace MelroVan.Web.Controllers
{
    public class ReportDesignerController : Controller
    {
        private readonly IReportService reportService;
        private readonly IAccessControlService accessControlService;
        private readonly IUnitOfWork uow;
        readonly IReportDefinitionService definitionService;
        private readonly JsonSerializerSettings serializerSettings;
        private readonly IReportTreeNodeService reportTreeNodeService;
        private readonly IMapper mapper;
        private readonly SystemSettings systemSettings;

        public ReportDesignerController(IReportService reportService, IAccessControlService accessControlService, IUnitOfWork uow, IReportDefinitionService reportDefinitionService, IReportTreeNodeService reportTreeNodeService, IMapper mapper, IOptions<SystemSettings> systemSettings)
        {
            this.reportService = reportService;
            this.accessControlService = accessControlService;
            this.systemSettings = systemSettings.Value;
            this.uow = uow;
            this.definitionService = reportDefinitionService;
            this.reportTreeNodeService = reportTreeNodeService;
            this.mapper = mapper;
            // These settings are shared by the JSON responses so that enums such as a sub-report's
            // CommandType are written by name ("Text") rather than as numbers.
            this.serializerSettings = new JsonSerializerSettings { Converters = new List<JsonConverter> { new StringEnumConverter() } };
        }

        /// <summary>
        /// Returns 403 unless the user may edit the report; otherwise it renders the designer
        /// partial view for the stored report.
        /// </summary>
        public ActionResult GetReportDesigner(int reportId)
        {
            var identity = this.accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            if (!this.accessControlService.CheckAccess(reportId, identity, ReportPermission.Edit)) return new StatusCodeResult(403);
            var report = this.reportService.LoadReport(reportId);
            var model = GetReportDesignerViewModel(report, identity);
            return PartialView("ReportDesigner", model);
        }

        /// <summary>
        /// A positive id loads that report and throws when it is missing or has no sub-reports. An
        /// id of 0 or less yields a blank model with no parameters and one text-command sub-report
        /// titled "Tab 1". Both paths then attach the masked connection strings and the available
        /// data updaters.
        /// </summary>
        public ActionResult GetReportConfiguration(int reportId)
        {
            var model = new ReportDesignerViewModel();
            if (reportId > 0)
            {
                var report = this.reportService.LoadReport(reportId);
                if (report == null || report.SubReports.Count < 1)
                    throw new InvalidOperationException($"Report with Id = {reportId} should exists and have at least one sub-report assigned to it.");
                var identity = this.accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
                if (!this.accessControlService.CheckAccess(reportId, identity, ReportPermission.Edit)) return new StatusCodeResult(403);
                model = this.GetReportDesignerViewModel(report, identity);
            }
            else
            {
                model.Parameters = new List<BL.Reports.ReportParameter>();
                model.SubReports = new List<SubReportDesignerModel>
                {
                    new SubReportDesignerModel
                    {
                        SubReportTitle = "Tab 1",
                        SqlCommandType = CommandType.Text
                    }
                };
            }

            model.ConnectionStrings = GetConnectionStrings();

            model.DataUpdaters = GetDataUpdaters();

            return new AllowedGetJsonResult(model) { SerializerSettings = serializerSettings };
        }

        /// <summary>
        /// Only the first tree node counts: its parent id is copied when it has one, and TreeNodeId
        /// falls back to 0 when the report has no node.
        /// </summary>
        private ReportDesignerViewModel GetReportDesignerViewModel(Report report, IUser user)
        {
            var model = mapper.Map<ReportDesignerViewModel>(report);

            var isAdmin = user.IsInRole("__admin");

            var treeNode = report.ReportTreeNodes.FirstOrDefault();

            if (treeNode?.ParentNodeId.HasValue == true)
                model.ParentTreeNodeId = (long) treeNode.ParentNodeId;

            model.TreeNodeId = report.ReportTreeNodes.FirstOrDefault()?.Id ?? 0;

            model.CanRun = this.accessControlService.CheckAccess(report.Id, user, ReportPermission.Run);
            model.CanGrant = this.accessControlService.CheckAccess(report.Id, user, ReportPermission.Grant);

            // ViewOnly can be true only for a stored report (Id above 0) whose ACL for the user's
            // name lacks Edit, so a report with Id 0 always opens as editable.
            model.ViewOnly = report.Id > 0 && !this.accessControlService.GetReportAclForUser(report.Id, user.Name).HasPermission(report.Id, user.Name, ReportPermission.Edit);

            return model;
        }

        /// <summary>
        /// Opens the designer for an unsaved report under the given tree node. The generator is
        /// fixed to id 1, and nothing is stored until SaveReport runs.
        /// </summary>
        [Authorize(Roles = "__admin, __developer")]
        public ActionResult CreateReport(int parentTreeNodeId)
        {
            var model = new ReportDesignerViewModel
            {
                ReportTitle = "New Report",
                ParentTreeNodeId = parentTreeNodeId,
                Parameters = new List<BL.Reports.ReportParameter>(),
                GeneratorId = 1,
                Generator = new ReportGenerator() { Name = "SqlReportGenerator", Id = 1 }
            };
            return PartialView("ReportDesigner", model);
        }

        /// <summary>
        /// Validation errors come back as JSON keyed by field name, with the X-Validation-Failed
        /// header set. A successful save instead returns ReportId and ReportTitle.
        /// </summary>
        [HttpPost]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public ActionResult SaveReport([FromBody]ReportDesignerEditModel model)
        {
            if (!ModelState.IsValid)
            {
                Response.Headers.Add("X-Validation-Failed", "true");

                return new AllowedGetJsonResult(new
                {
                    Errors = ModelState.Where(x => x.Value.Errors.Count > 0)
                        .ToDictionary(x => x.Key, y => y.Value.Errors)
                }) { SerializerSettings = serializerSettings };
            }


            // A stored report needs Edit permission; an id that matches no stored report leads to
            // CreateNewReport instead.
            var existingReport = uow.Repository.GetReport(model.ReportId);
            if (existingReport != null && !this.accessControlService.CheckAccess(model.ReportId, this.accessControlService.CreateUserFromIdentity(HttpContext.User.Identity), ReportPermission.Edit))
                return new StatusCodeResult(403);
            var report = existingReport == null ? CreateNewReport(model) : UpdateExistingReport(model, existingReport);

            // The definition is taken from the report as just created or updated. Each save
            // therefore adds one audit row, stamped with the user name and UTC time, whose text
            // DownloadReportVersion returns later.
            var def = definitionService.GetReportDefinition(report);

            uow.Repository.Add(new ReportDefinitionAuditLog { ReportId = report.Id, ReportDefinition = def, User = User.Identity.Name, Ts = DateTime.UtcNow });

            // UpdateExistingReport has already committed its own changes by this point, while the
            // additions made by CreateNewReport are written only by this commit.
            uow.Commit();

            return new AllowedGetJsonResult(new { ReportId = report.Id, ReportTitle = report.Title });
        }

        /// <summary>
        /// Exports the definition as a UTF-8 text file named from the report's id and title; for
        /// example, report 7 titled "Sales" downloads as "Report_7_Sales.txt".
        /// </summary>
        public ActionResult DownloadReport(int reportId)
        {
            if (!this.accessControlService.CheckAccess(reportId, this.accessControlService.CreateUserFromIdentity(HttpContext.User.Identity), ReportPermission.Edit))
                return new StatusCodeResult(403);
            Report report = this.reportService.LoadReport(reportId);

            // Cut off connection string as a security restriction.
            // We don't want a credentials to be downloaded.
            report.SubReports.ForEach(subreport => subreport.ConnectionString = null);

            var def = definitionService.GetReportDefinition(report);

            var fileStreamResult = new FileStreamResult(new MemoryStream(Encoding.UTF8.GetBytes(def)), "text/plain")
            {
                FileDownloadName = $"Report_{reportId}_{report.Title}.txt"
            };

            return fileStreamResult;
        }

        /// <summary>
        /// Parses the first uploaded file as a report definition and returns a designer model with
        /// connection strings but without data updaters; nothing is saved. Each failure (no file,
        /// empty text, or a definition that yields no report) returns one message in Errors.
        /// </summary>
        [HttpPost]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public ActionResult UploadReport()
        {
            var errors = new List<string>();
            if (Request.Form.Files.Count > 0 && Request.Form.Files[0] != null)
            {
                string reportDefinition;
                using (var reader = new StreamReader(Request.Form.Files[0].OpenReadStream()))
                {
                    reportDefinition = reader.ReadToEnd();
                    reader.Close();
                }


                if (!string.IsNullOrWhiteSpace(reportDefinition))
                {
                    var report = definitionService.GetReport(reportDefinition);
                    if (report != null)
                    {
                        var identity = this.accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
                        var model = GetReportDesignerViewModel(report, identity);

                        model.ConnectionStrings = GetConnectionStrings();
                        return new AllowedGetJsonResult(model) { SerializerSettings = serializerSettings };
                    }
                    else errors.Add("Cannot get report from the definition");
                }
                else errors.Add("Report definition cannot be read or is empty");
            }
            else errors.Add("File not found");
            return new AllowedGetJsonResult(new { Errors = errors });
        }

        /// <summary>
        /// The permission check uses the audit row's report id, or 0 when it has none. For example,
        /// audit row 42 of report 7 downloads as "Report_7_v_42.txt".
        /// </summary>
        public ActionResult DownloadReportVersion(int reportDefinitionAuditId)
        {
            ReportDefinitionAuditLog auditLog = uow.Repository.GetById<ReportDefinitionAuditLog>(reportDefinitionAuditId);
            if (!this.accessControlService.CheckAccess(auditLog.ReportId ?? 0, this.accessControlService.CreateUserFromIdentity(HttpContext.User.Identity), ReportPermission.Edit))
                return new StatusCodeResult(403);
            var fileStreamResult = new FileStreamResult(new MemoryStream(Encoding.UTF8.GetBytes(auditLog.ReportDefinition)), "text/plain")
            {
                FileDownloadName = $"Report_{auditLog.ReportId}_v_{auditLog.Id}.txt"
            };

            return fileStreamResult;
        }


        /// <summary>
        /// Grants every permission to "__admin", Run and Edit to the creator, and Run to each
        /// resource group of the parent tree node.
        /// </summary>
        private Report CreateNewReport(ReportDesignerEditModel model)
        {
            var report = this.mapper.Map<Report>(model);
            report.Creator = User.Identity.Name;

            // give an access to admin role.
            new ReportAcl(report.Id, "__admin", ReportAcl.GetPermissionList().ToArray())
                .ToList().ForEach(ace => report.ReportAces.Add(ace));

            // give to a report creator run and edit permissions.
            new ReportAcl(report.Id, report.Creator, ReportPermission.Run, ReportPermission.Edit)
                .ToList().ForEach(ace => report.ReportAces.Add(ace));

            // give access to resource group.
            this.reportTreeNodeService.GetResourceGroupsForNode(model.ParentTreeNodeId).ForEach(rg =>
            {
                new ReportAcl(report.Id, rg, ReportPermission.Run).ToList().ForEach(ace => report.ReportAces.Add(ace));
            });

            // reset Ids
            report.ReportParams.ForEach(x => x.Id = 0);
            report.SubReports.ForEach(x => x.Id = 0);
            // Output columns inside each sub-report are cleared as well, so no id sent by the
            // client is carried into the new records.
            report.SubReports.SelectMany(x => x.OutputColumns).ForEach(x => x.Id = 0);

            uow.Repository.Add(report);

            uow.Repository.Add(new ReportTreeNode()
            {
                Title = report.Title,
                Type = "Report",
                ReportId = report.Id,
                ParentNodeId = model.ParentTreeNodeId
            });

            return report;
        }

        /// <summary>
        /// Reconciles the stored children by id. Stored parameters, sub-reports and columns missing
        /// from the model are deleted, matching ones get the model's values copied onto them, and
        /// unmatched ones are added with id 0. For example, stored parameter ids {1, 2, 3} against
        /// incoming {2, 5} delete 1 and 3, update 2 and add 5 as a new row.
        /// </summary>
        private Report UpdateExistingReport(ReportDesignerEditModel model, Report existingReport)
        {
            // keep the creator of the existing report
            var report = this.mapper.Map<Report>(model);
            report.Creator = existingReport.Creator;
            // Single throws unless exactly one tree node points at the report, so the report must
            // already be placed in the tree.
            var treeNode = this.uow.Repository
                .Get<ReportTreeNode>(x => x.ReportId == report.Id)
                .Single();

            treeNode.Title = report.Title;

            // Values are copied onto the stored entity rather than replacing it, and the stored
            // entity is the one marked for update.
            report.CopyProperties(existingReport);
            uow.Repository.Update(existingReport);
            uow.Repository.Update(treeNode);

            // ToList collects the stale parameters first, so the deletions do not run while the
            // stored collection is being enumerated.
            foreach (var param in existingReport.ReportParams.Where(x => !report.ReportParams.Any(y => y.Id.Equals(x.Id))).ToList())
                uow.Repository.Delete(param);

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
                    // param on report will be added
                    param.Id = 0; // reset
                    param.ReportId = report.Id; // report id
                    uow.Repository.Add(param);
                }
            }

            // remove report outputs that are not in a new report definition
            foreach (var subReport in existingReport.SubReports.Where(x => !report.SubReports.Any(y => y.Id.Equals(x.Id))).ToList())
                uow.Repository.Delete(subReport);

            foreach (var subReport in report.SubReports)
            {
                var existingSubReport = existingReport.SubReports.SingleOrDefault(x => x.Id == subReport.Id);

                if (existingSubReport != null)
                {
                    // sub report exists  - overwrite props
                    subReport.CopyProperties(existingSubReport);
                    uow.Repository.Update(existingSubReport);

                    // delete sub-report's columns that are not in a new definition.
                    foreach (var column in existingSubReport.OutputColumns.Where(x =>
                        !subReport.OutputColumns.Any(y => y.Id.Equals(x.Id))).ToList())
                        uow.Repository.Delete(column);

                    // Columns of a matched sub-report follow the same rule: matches are copied
                    // over, and the rest are added under this sub-report's id.
                    foreach (var subReportColumn in subReport.OutputColumns)
                    {
                        var existingSubReportColumn =
                            existingSubReport.OutputColumns.SingleOrDefault(x => x.Id == subReportColumn.Id);
                        if (existingSubReportColumn != null)
                        {
                            // column exists  - overwrite props
                            subReportColumn.CopyProperties(existingSubReportColumn);
                            uow.Repository.Update(existingSubReportColumn);
                        }
                        else
                        {
                            // output column on report will be added
                            subReportColumn.Id = 0; // reset
                            subReportColumn.SubReportId = subReport.Id; // report id
                            uow.Repository.Add(subReportColumn);
                        }
                    }
                }
                else
                {
                    // report will be added
                    subReport.Id = 0; // reset
                    uow.Repository.Add(subReport);
                }
            }

            uow.Commit();
            return report;
        }

        /// <summary>
        /// Each public method marked with DataUpdaterAttribute on a loaded type assignable to
        /// IDataUpdateService becomes one entry. The entry records the assembly name, the full type
        /// name, the attribute's display name and the method name.
        /// </summary>
        private List<DataUpdater> GetDataUpdaters()
        {
            var type = typeof(IDataUpdateService);

            // load the extensions assembly first so its data updaters can be found.
            Assembly.Load("MelroVan.Extensions");

            // The scan covers only assemblies loaded at this moment, and a type with several
            // marked methods yields one entry per method.
            return AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(s => s.GetTypes())
                    .Where(p => type.IsAssignableFrom(p))
                    .SelectMany(t => t.GetMethods())
                    .Where(m => m.GetCustomAttributes(typeof(Attributes.DataUpdaterAttribute), false).Length > 0)
                    .Select((m) => new DataUpdater()
                    {
                        Assembly = m.DeclaringType.Assembly.GetName().Name,
                        Type = m.DeclaringType.FullName,
                        DisplayName = ((Attributes.DataUpdaterAttribute)m.GetCustomAttribute(typeof(Attributes.DataUpdaterAttribute))).Name,
                        MethodName = m.Name
                    }).ToList();
        }

        /// <summary>
        /// Returns all stored connection strings sorted by name, with the password value masked.
        /// For example, "Server=db;Password=secret;User Id=app" becomes
        /// "Server=db;Password=***;User Id=app". IgnorePatternWhitespace makes the literal spaces
        /// in the pattern insignificant, \s* still allows spaces around "=", and IgnoreCase also
        /// matches "password".
        /// </summary>
        private ConnectionString[] GetConnectionStrings()
        {
            var connectionStrings = uow.Repository.GetAll<ConnectionString>().OrderBy(s => s.Name).ToList();

            connectionStrings.ForEach(s => s.Value =
                System.Text.RegularExpressions.Regex.Replace(
                    s.Value,
                    @"(Password \s* = \s* ) ( [^;$]+ )",
                    "$1***",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace)
            );

            return connectionStrings.ToArray();
        }
    }
}
