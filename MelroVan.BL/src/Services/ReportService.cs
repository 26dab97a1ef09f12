/*
 * Loads, saves, renames and deletes report definitions through the unit of work, and fills in the
 * drop-down choices for report parameters. LoadReportAsync is the entry point that most other
 * public methods reuse; when values are requested it runs LoadPossibleValues, which merges
 * user-derived and submitted parameters and passes them to GetPossibleValues for each parameter
 * that defines possible values. Reports with a RootReportId are saved copies of an original report
 * and are the only ones that can be renamed, given a file name or deleted directly. Parameter
 * values leave this class protected through the protector service and are unprotected when they
 * come back in submitted or saved parameters.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using MelroVan.BL.Reports.ExceptionChecking;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.DAL.Services;
using MelroVan.Interfaces;
using MelroVan.BL.Reports;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelroVan.BL.Services
{
    public class ReportService : IReportService
    {
        private readonly IMapper mapper;
        private readonly IUnitOfWork uow;
        private readonly IReportParamService paramService;
        private readonly ISqlScriptExecutorFactory executorFactory;
        private readonly Reports.ISqlReportDataExtractor dataExtractor;
        private readonly IHttpContextAccessor accessor;
        private readonly IProtectorService protectorService;
        private readonly IMemoryCache memoryCache;

        public ReportService(IMapper mapper, IUnitOfWork uow, IReportParamService paramService, ISqlScriptExecutorFactory executorFactory, Reports.ISqlReportDataExtractor dataExtractor, IHttpContextAccessor accessor, IProtectorService protectorService, IMemoryCache memoryCache)
        {
            this.mapper = mapper;
            this.uow = uow;
            this.paramService = paramService;
            this.executorFactory = executorFactory;
            this.dataExtractor = dataExtractor;
            this.protectorService = protectorService;
            this.memoryCache = memoryCache;
            this.accessor = accessor;
        }

        /// <summary>
        /// Throws when the report is missing, so callers never receive null; a null ReportParams
        /// collection is replaced with an empty one so later loops need no null check.
        /// </summary>
        public async Task<Report> LoadReportAsync(long reportId, bool loadValues, ParameterCollection<ReportParameterViewModel> submittedParameters = null)
        {
            var report = uow.Repository.GetReport(reportId);

            if (report == null)
            {
                throw new InvalidOperationException($"Report with Id = {reportId} could not be loaded from the database.");
            }

            report.ReportParams = report.ReportParams ?? new System.Collections.ObjectModel.Collection<ReportParam>();
            if (loadValues)
            {
                await LoadPossibleValues(report.ReportParams, report, submittedParameters);
            }
            return report;
        }

        /// <summary>
        /// Builds one parameter list for the possible-values queries, then rewrites each
        /// parameter's PossibleValues JSON in place on the report; the result is always true.
        /// </summary>
        private async Task<bool> LoadPossibleValues(IEnumerable<ReportParam> reportParams, Report report, ParameterCollection<ReportParameterViewModel> submittedParameters = null)
        {
            var paramsFromUserInfo = await this.paramService.GetUsernameAndRoleParameters(accessor.HttpContext);

            // User claims are appended to the username and role parameters, so both sources can be
            // referenced by possible-values SQL.
            paramsFromUserInfo = paramsFromUserInfo.Concat(this.paramService.GetParametersFromUserClaims(accessor.HttpContext)).ToList();

            var paramsForGen = mapper.Map<List<ReportParameterForGeneration>>(paramsFromUserInfo);
            var possibleValuesParameters = mapper.Map<List<ReportParameter>>(reportParams);

            if (submittedParameters != null)
            {
                foreach (var param in possibleValuesParameters)
                {
                    // Matching is by name with SingleOrDefault, so two submitted parameters
                    // sharing a name throw here, and a report parameter with no submitted match
                    // keeps its mapped value.
                    var submittedParameter = submittedParameters.SingleOrDefault(x => x.Name == param.Name);
                    if (submittedParameter != null)
                    {
                        if (submittedParameter.IsEncrypted)
                        {
                            // Encrypted submitted values are unprotected one by one so the SQL
                            // receives plain values.
                            param.Value = submittedParameter.Value.Select(x=>this.protectorService.UnprotectParameter(x)).ToArray();
                        }
                        else
                        {
                            param.Value = submittedParameter.Value;
                        }
                    }
                }
            }

            var possibleValuesParams = mapper.Map<List<ReportParameterForGeneration>>(possibleValuesParameters);

            // User-derived parameters take precedence: a report parameter whose name matches one
            // of them is dropped. For example, if both sources contain "UserName", only the
            // user-derived value is kept.
            var difference = possibleValuesParams.Where(x => !paramsForGen.Any(y => y.Name == x.Name));

            paramsForGen = paramsForGen.Concat(difference).ToList();

            foreach (var reportParam in reportParams)
            {
                if (!string.IsNullOrWhiteSpace(reportParam.PossibleValues))
                {
                    try
                    {
                        // Values are protected only for reports whose generator is named
                        // "SqlReportGenerator"; other generators get plain values.
                        var encryptParams = report.Generator.Name == "SqlReportGenerator";
                        var possibleValues = GetPossibleValues(reportParam.PossibleValues, $"report: {report.Id}", paramsForGen, encryptParams);
                        EnsureOptionalDropdownEmptyValue(reportParam, possibleValues);
                    }
                    catch (Exception ex)
                    {
                        // Any failure while loading values is rethrown with the parameter's
                        // display name (or its name) so the message shows which parameter failed.
                        throw new ReportGenerationException(report.Id,
                            "Error during initializing parameter \"" + (reportParam.DisplayName ?? reportParam.Name) +
                            "\": " + ex.Message);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// For an optional drop-down, a blank first entry is inserted unless some value is already
        /// blank, letting the user pick nothing. In every case, including non-optional or
        /// non-drop-down parameters, the possible values are serialized back onto the parameter.
        /// </summary>
        private static void EnsureOptionalDropdownEmptyValue(ReportParam reportParam, PossibleValues possibleValues)
        {
            if (reportParam.IsOptional)
            {
                if (reportParam.Type == InputControlType.DropDown.ToString() && possibleValues.Values != null)
                {
                    if (
                        !possibleValues.Values.Any(
                            v =>
                                string.IsNullOrWhiteSpace(v.Value.ToString())))
                    {
                        possibleValues.Values.Insert(0,
                            new TextValuePair<object>
                            {
                                Text = string.Empty,
                                Value = null
                            });
                    }
                }
            }
            reportParam.PossibleValues = possibleValues.ToJson();
        }

        /// <summary>
        /// The generator id is set on the loaded report before saving, so a new saved copy inherits
        /// it through SaveReport.
        /// </summary>
        public async Task<Report> SaveReportAsync(long reportId, long generatorId, string title, IEnumerable<ReportParameter> parameters, string creator, string fileName)
        {
            var report = await LoadReportAsync(reportId, false);
            report.GeneratorId = generatorId;

            return SaveReport(report, title, parameters, creator, fileName);
        }

        /// <summary>
        /// Only saved copies can be renamed. The title is written to both the report and its tree
        /// node so they stay in step, and the method throws if no tree node exists.
        /// </summary>
        public async Task<bool> SetReportTitleAsync(long reportId, string title)
        {
            var report = await LoadReportAsync(reportId, false);

            if (report == null)
            {
                throw new InvalidOperationException($"Could not load report with Id = {reportId}.");
            }

            if (!report.RootReportId.HasValue)
            {
                throw new InvalidOperationException($"Could not set title for the original report with Id = {reportId}.");
            }

            report.Title = title;
            var node = uow.Repository.Get<ReportTreeNode>(tn => tn.ReportId == reportId).FirstOrDefault();
            if (node == null)
            {
                throw new InvalidOperationException($"Could not find tree node for the report Id = {reportId}.");
            }
            node.Title = title;

            uow.Repository.Update(report);
            uow.Repository.Update(node);
            uow.Commit();

            return true;
        }

        /// <summary>
        /// Returns the scheduler task ids of the report's schedules so the caller can cancel them.
        /// </summary>
        public async Task<List<string>> DeleteSavedReportAsync(long savedReportId)
        {
            var report = await LoadReportAsync(savedReportId, false);

            if (report == null)
            {
                throw new InvalidOperationException($"Could not load report with Id = {savedReportId}.");
            }

            if (!report.RootReportId.HasValue)
            {
                throw new InvalidOperationException($"Could not delete the original report with Id = {savedReportId}.");
            }

            var removeSchedulerTasksIds = new List<string>();

            RemoveSavedReportWithSchedules(report, removeSchedulerTasksIds);

            ReportTreeNode reportTreeNode = report.ReportTreeNode;

            // With schedules the report and its node are only flagged as deleted, so the schedule
            // rows still reference them; without schedules both are removed outright.
            if (removeSchedulerTasksIds.Any())
            {
                report.IsDeleted = true;

                if (reportTreeNode != null)
                {
                    reportTreeNode.IsDeleted = true;
                }
            }
            else
            {
                uow.Repository.Delete<Report>(report);

                if (reportTreeNode != null)
                {
                    uow.Repository.Delete<ReportTreeNode>(reportTreeNode);
                }
            }

            uow.Commit();

            return removeSchedulerTasksIds;
        }

        /// <summary>
        /// Deletes only a report already flagged as deleted, and returns true whether or not
        /// anything was removed.
        /// </summary>
        public async Task<bool> DeleteRemovedReportAsync(long removedReportId)
        {
            var t = await Task.Run(() =>
            {
                var report = uow.Repository.GetById<Report>(removedReportId, true);
                if (report != null && report.IsDeleted)
                {
                    uow.Repository.Delete(report);
                    uow.Commit();
                }
                return true;
            });
            return t;
        }

        /// <summary>
        /// Flags a report as deleted along with every saved copy rooted at it and their schedules,
        /// and collects all affected scheduler task ids.
        /// </summary>
        public async Task<List<string>> RemoveReportAsync(long reportId)
        {
            List<string> removeSchedulerTasksIds = new List<string>();

            Report report = uow.Repository.GetById<Report>(reportId, true);

            if (report == null)
            {
                throw new ArgumentException($"Report with ID = {reportId} is not found");
            }

            // If report is a saved one, then delete it together with its schedules
            if (report.RootReportId.HasValue)
            {
                // DeleteSavedReportAsync commits on its own, so a saved report is already handled
                // before the root-copy lookup and the final commit below.
                removeSchedulerTasksIds = await DeleteSavedReportAsync(reportId);
            }

            List<Report> savedReports = uow.Repository.Get<Report>(x => x.RootReportId == reportId).ToList();

            foreach (Report savedReport in savedReports)
            {
                RemoveSavedReportWithSchedules(savedReport, removeSchedulerTasksIds);
            }

            report.IsDeleted = true;

            uow.Commit();

            return removeSchedulerTasksIds;
        }

        /// <summary>
        /// Flags the report and all its schedules as deleted without committing; the caller
        /// commits.
        /// </summary>
        private void RemoveSavedReportWithSchedules(Report savedReport, IList<string> removeSchedulerTasksIds)
        {
            // Delete schedule of the report
            foreach (ReportSchedule schedule in uow.Repository.Get<ReportSchedule>(s => s.ReportId == savedReport.Id).ToList())
            {
                schedule.IsDeleted = true;
                removeSchedulerTasksIds.Add(schedule.SchedulerTaskId);
            }

            savedReport.IsDeleted = true;
        }

        /// <summary>
        /// Only saved copies may have a file name; the original report is rejected.
        /// </summary>
        public async Task<bool> SetReportFileNameAsync(long reportId, string fileName)
        {
            var report = await LoadReportAsync(reportId, false);

            if (report == null)
            {
                throw new InvalidOperationException($"Could not load report with Id = {reportId}.");
            }

            if (!report.RootReportId.HasValue)
            {
                throw new InvalidOperationException($"Could not set file name for the original report with Id = {reportId}.");
            }

            report.FileName = fileName;

            uow.Repository.Update(report);
            uow.Commit();

            return true;
        }

        /// <summary>
        /// Returns null for blank JSON. Values from a query replace any static list, and each row
        /// is read through the prepared column map. When protectValues is set, every value is
        /// protected before it is returned.
        /// </summary>
        public Reports.PossibleValues GetPossibleValues(string possibleValuesJson, string sqlComment, IEnumerable<IReportParameterForGeneration> parameters, bool protectValues = true)
        {
            if (string.IsNullOrWhiteSpace(possibleValuesJson))
                return null;

            var possibleValues = Reports.PossibleValues.FromJson(possibleValuesJson);

            // A query is run only when the kind is not Static and a connection id is given;
            // otherwise the values stored in the JSON are used.
            if (possibleValues.Kind != PossibleValuesKind.Static && possibleValues.ConnectionStringId != null)
            {
                sqlComment = "Load possible values, " + sqlComment;

                possibleValues.Values = new List<TextValuePair<object>>();

                // получаем соединение к источнику данных
                var connection = uow.Repository.GetById<ConnectionString>(possibleValues.ConnectionStringId.Value, true);

                // создаем исполнитель SQL скрипта
                var executor = executorFactory.GetSqlScriptExecutor(connection.Provider);

                var parameterCollection = dataExtractor.CreateDbParameters(executor, parameters, System.Data.CommandType.Text);

                // готовим SQL запрос и параметры из запроса
                var requestData = executor.PrepareScript(protectorService.UnprotectConnectionStringValue(connection), possibleValues.SqlQuery, parameterCollection, sqlComment);

                foreach (var rowData in executor.GetData())
                {
                    // The column check runs per row, so a query that returns no rows yields an
                    // empty list without checking the column names.
                    if (!requestData.ContainsKey("Text") || !requestData.ContainsKey("Value"))
                        throw new ApplicationException($"the SQL query for the parameter must return columns with names \"Text\" and \"Value\".");

                    // The reported column ordinal is shifted by the executor's OrdinalIndexShift
                    // to index the row. For example, an ordinal of 2 with a shift of 1 reads index
                    // 1.
                    var value = rowData[(int)((long)((dynamic)requestData["Value"]).Ordinal - executor.OrdinalIndexShift)].ToString();

                    possibleValues.Values.Add(new TextValuePair<object>
                    {
                        Text = rowData[(int)((long)((dynamic)requestData["Text"]).Ordinal - executor.OrdinalIndexShift)].ToString(),
                        Value = protectValues ? this.protectorService.ProtectParameter(value) : value
                    });
                }
                return possibleValues;
            }
            else
            {
                if (protectValues)
                {
                    foreach (var v in possibleValues.Values)
                    {
                        v.Value = protectorService.ProtectParameter(v.Value.ToString());
                    }
                }

                return possibleValues;
            }
        }

        /// <summary>
        /// Unprotects protected values first. A saved copy gets its parameters updated in place,
        /// while an original report produces a new saved copy rooted at it.
        /// </summary>
        private Report SaveReport(Report report, string title, IEnumerable<ReportParameter> parameters, string creator, string fileName)
        {
            foreach (var param in parameters)
            {
                if (param.IsProtected)
                {
                    var joined = param.GetValues().ToString();
                    if (!string.IsNullOrEmpty(joined))
                    {
                        if (param.IsMultiValued)
                        {
                            // Multi-valued parameters arrive as one comma-joined string. Each
                            // piece is unprotected on its own, and empty pieces are kept as they
                            // are.
                            param.Value = joined.Split(',').Select(x=> string.IsNullOrEmpty(x) ? x : this.protectorService.UnprotectParameter(x)).ToArray();
                        }
                        else
                        {
                            param.Value = new[] { this.protectorService.UnprotectParameter(joined) };
                        }
                    }
                }
            }
            // Here the report is already a saved copy, so the same entity is updated and returned
            // rather than copied again.
            if (report.RootReportId.HasValue)
            {
                paramService.UpdateReportParameters(report, parameters);
                return report;
            }

            // The new copy points back to the original through RootReportId, which is what later
            // marks it as a saved report.
            var entity = new Report
            {
                RootReportId = report.Id,
                Title = title,
                Description = report.Description,
                GeneratorId = report.GeneratorId,
                Creator = creator,
                FileName = fileName
            };

            var paramsValues = mapper.Map<IEnumerable<ReportParamValue>>(parameters);
            paramService.SaveReportParameters(entity, paramsValues);
            return entity;
        }

        /// <summary>
        /// Returns null when no sub-report has the resource name, and throws when more than one
        /// does.
        /// </summary>
        public async Task<long?> GetReportIdByResourceNameAsync(string resourceName)
        {
            var report = (await uow.Repository.GetAsync<SubReport>(x => x.ApiResourceName == resourceName)).SingleOrDefault();

            return report?.ReportId;
        }
    }
}
