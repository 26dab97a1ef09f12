/*
 * Runs each sub-report's SQL query against that sub-report's own connection and collects the
 * columns and data. Caller parameters are merged with user and role parameters taken from the
 * current HTTP context, and an automatic parameter replaces any caller parameter of the same name.
 * Sub-reports run in parallel, and a failing one is logged and stored with an error message so the
 * others still complete. Results come back sorted by display order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using MelroVan.BL.Services;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.DAL.Services;
using MelroVan.Interfaces;

namespace MelroVan.BL.Reports
{
	/// <summary>
	/// Handles the gathering of report data
	/// </summary>
	public class SqlReportDataExtractor : ISqlReportDataExtractor
	{
		private readonly ISqlScriptExecutorFactory _executorFactory;
		private readonly IMacroService _macroService;
		private readonly IMapper _mapper;
		private readonly IReportParamService _paramService;
        private readonly IProtectorService _connectionStringService;
		/// <summary>
		/// Provides the current HTTP context from which the user and role parameters are read.
		/// </summary>
		private readonly IHttpContextAccessor accessor;
        private readonly ILogger<SqlReportDataExtractor> _logger;

		public SqlReportDataExtractor(ISqlScriptExecutorFactory executorFactory, IMacroService macroService, IMapper mapper, IReportParamService paramService, IHttpContextAccessor accessor, IProtectorService connectionStringService, ILogger<SqlReportDataExtractor> logger)
		{
			_executorFactory = executorFactory;
			_macroService = macroService;
			_mapper = mapper;
			_paramService = paramService;
            _connectionStringService = connectionStringService;
			_logger = logger;
			this.accessor = accessor;
		}
		
		public async Task<IEnumerable<SubReportData>> ExtractData(IEnumerable<IReportParameterForGeneration> parameters,
																Report report)
		{
		    // A null parameter sequence is treated as empty.
		    var reportParametersForGeneration =
		        parameters
		            ?? Enumerable.Empty<IReportParameterForGeneration>();
			// Copying into a list lets the merge below edit it without touching the caller's
			// sequence.
			var paramList = new List<IReportParameterForGeneration>(reportParametersForGeneration);

			var userParams = await _paramService.GetUsernameAndRoleParameters(
				accessor.HttpContext);
			var userForGeneration = _mapper.Map<List<ReportParameterForGeneration>>(userParams);

			// If a paramater has the same name as an automatic one it is replaced by the automatic value
			foreach (var parameterForGeneration in userForGeneration)
			{
				// RemoveAll drops every caller parameter with that name, not only the first one.
				paramList.RemoveAll(p => p.Name == parameterForGeneration.Name);
				paramList.Add(parameterForGeneration);
			}

			// This is used only to put the user into each sub-report's log text.
			var userNameParameter = paramList.FirstOrDefault(p => p.Name == "CURRENT_USER");
			// A ConcurrentBag is used because the parallel loop adds from several threads; its
			// order is arbitrary, which is why the result is sorted at the end.
			var result = new System.Collections.Concurrent.ConcurrentBag<SubReportData>();

			// OrderBy does not fix the execution order under Parallel.ForEach. The same paramList
			// is shared by every iteration.
			Parallel.ForEach(report.SubReports.OrderBy(x => x.DisplayOrder), (subReport) =>
			{
				var subReportData = new SubReportData
				{
					Id = subReport.Id,
					ReportId = report.Id,
					IsEditable = subReport.AllowDataEdit,
					AllowDataDelete = subReport.AllowDataDelete,
					InlineEdit = subReport.InlineEdit,
					AllowSwitchView = subReport.AllowSwitchView,
					DefaultView = subReport.DefaultView,
					Title = this._macroService.GetFileName(subReport.Title, report, paramList),
					DisplayOrder = subReport.DisplayOrder,
					OutputColumns = subReport.OutputColumns,
					IFrameUrl = subReport.IframeUrl,
					ImportPkFieldName = subReport.ImportPkfieldName,
					ImportTableName = subReport.ImportTableName	
				};

				// An exception from executor lookup, parameter building or the query is caught
				// here, so the sub-report still yields an entry with ErrorMessage set and no data.
				try
				{
					var logInfo = $"user: {userNameParameter?.Values ?? string.Empty}, report: {report.Id}, subreport: {subReport.Id}";
					var executor = this._executorFactory.GetSqlScriptExecutor(subReport.ConnectionString.Provider);

					var parameterList =
						this.CreateDbParameters
							(executor, paramList, subReport.SqlCommandType);
					subReportData.OrdinalIndexShift = executor.OrdinalIndexShift;
                    // GetData is called on the same executor only after PrepareScript has run with
                    // the unprotected connection string.
                    subReportData.DataColumns =
                       executor.PrepareScript(_connectionStringService.UnprotectConnectionStringValue(subReport.ConnectionString), subReport.SqlQuery, parameterList, logInfo);
					subReportData.Data = executor.GetData();
				}
				catch (Exception e)
				{
					this._logger.LogError($"Error while executing subreport {subReport.Id}: {e}");
		            subReportData.ErrorMessage = e.Message;
				}

				result.Add(subReportData);
			});
			// Sorting the bag restores display order, but sub-reports with equal DisplayOrder come
			// back in no fixed order.
			return result.OrderBy(x => x.DisplayOrder);
		}

		/// <summary>
		/// Builds a lookup from each parameter name to its DbParameters. For text commands, a
		/// multi-valued parameter expands to one DbParameter per value, so Ids {5,7,9} becomes Ids,
		/// Ids_1 and Ids_2. For stored procedures it becomes a single parameter holding the
		/// comma-joined Values string. Any other command type throws InvalidOperationException.
		/// </summary>
		public ILookup<string, DbParameter> CreateDbParameters(ISqlScriptExecutor executor, IEnumerable<IReportParameterForGeneration> parameters, CommandType commandType)
		{
			var paramGroups = new List<KeyValuePair<string, DbParameter>>();
			foreach (var parameter in parameters)
			{
				DbParameter param;
				if (parameter.IsMultiValued)
				{
					switch (commandType)
					{
						case CommandType.Text:
							// Only the first value keeps the plain name; later values get a
							// numeric suffix.
							long count = 0;
							foreach (var value in parameter.Value)
							{
								param = this.CreateDbParameter(executor, parameter);
								param.ParameterName = count > 0
								                      ? $"{parameter.Name}_{count}"
								                      : parameter.Name;
								count++;
								// A null element is sent as DBNull.Value.
								param.Value = value ?? DBNull.Value;
								paramGroups.Add(new KeyValuePair<string, DbParameter>(parameter.Name, param));
							}
							break;
						case CommandType.StoredProcedure:
							param = this.CreateDbParameter(executor, parameter);
							param.Value = parameter.Values;
							paramGroups.Add(new KeyValuePair<string, DbParameter>(parameter.Name, param));
							break;
						default:
							throw new InvalidOperationException("Only CommandType.Text and CommandType.StoredProcedure are supported.");
					}
					// Skips the single-value path below.
					continue;
				}

				param = this.CreateDbParameter(executor, parameter);
				// A single-valued parameter uses only its first element, and null becomes
				// DBNull.Value. An empty Value array throws IndexOutOfRangeException here.
				param.Value = parameter.Value[0] != null ? parameter.Value[0] : DBNull.Value;
				paramGroups.Add(new KeyValuePair<string, DbParameter>(parameter.Name, param));
			}

			// ToLookup keeps insertion order within each name, so expanded parameters stay in
			// value order.
			return paramGroups.ToLookup(x => x.Key, x => x.Value);
		}

		/// <summary>
		/// Creates a provider-specific input parameter with the source name and DbType. Callers may
		/// rename it and always set Value.
		/// </summary>
		private DbParameter CreateDbParameter(ISqlScriptExecutor executor, IReportParameterForGeneration parameter)
		{
			var param = executor.CreateParameter();
			param.ParameterName = parameter.Name;
			param.Direction = ParameterDirection.Input;
			param.DbType = parameter.DbType;

			// HACK:For long text fields
			if (executor is OracleScriptExecutor == false)
			{
				param.Size = -1;
			}

			return param;
		}
	}
}
