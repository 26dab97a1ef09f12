/*
 * Exposes reports as a REST-style resource API addressed by a resource name.
 * GetReportByResourceKeyAsync turns the name into a report, loads the root report instead when
 * there is one, and caches the result in memory. Reads build a parameter model from that report,
 * run it through the base controller's report generation and return the first report's ApiData.
 * Writes and deletes map JSON fields onto the first sub-report's edit table and pass them to the
 * data update service. An unknown name raises EntryPointNotFoundException, which the read
 * endpoints turn into 404; every endpoint except the docs page checks report access first, and
 * writes and deletes require DataEdit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using AutoMapper;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Caching.Memory;
using MelroVan.BL.Reports;
using MelroVan.BL.Services;
using MelroVan.Configuration;
using MelroVan.BL.Audit;
using MelroVan.BL.Security;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Infrastructure;
using MelroVan.DAL.Services;
using Microsoft.EntityFrameworkCore;
using System.Net;
using MelroVan.ViewModels;
using MelroVan.Services;

namespace MelroVan.Controllers
{
	/// <summary>
	/// Report generation and the shared services come from ReportGeneratorController; this class
	/// adds only the data update service and the memory cache.
	/// </summary>
	public class ApiReportController : ReportGeneratorController
	{
		private readonly IDataUpdateService dataUpdateService;
		private readonly IMemoryCache memoryCache;
		public ApiReportController(IReportService reportService, IReportParamService paramService, IReportExportService exportService, IReportGeneratorService generatorService, IAccessControlService accessControlService, IMacroService macroService, IOptions<AppSettings> appSettings, IOptions<SystemSettings> systemSettings, ISchedulerService schedulerService, IUserColumnsService userColumnsService, IDataUpdateService dataUpdateService, IHttpContextAccessor accessor, IMapper mapper, RoleManager<IdentityRole> roleManager, IUnitOfWork uow, IReportTreeNodeService treeService, IReportGeneratorAuditService auditService, IConfigurationRoot configuration, ILicenseService licenseService, IProtectorService protectorService, IUserSubReportService userSubReportService, ITenantService tenantService, IUserReportService userReportService, IServiceProvider serviceProvider, IMemoryCache memoryCache) : base(reportService, paramService, exportService, generatorService, accessControlService, macroService, appSettings, systemSettings, schedulerService, userColumnsService, accessor, mapper, roleManager, uow, treeService, auditService, configuration, protectorService, userSubReportService, tenantService, licenseService, userReportService, serviceProvider)
		{
			this.dataUpdateService = dataUpdateService;
			this.memoryCache = memoryCache;
		}

		[HttpPost("api/docs/{resourceName}")]
		[HttpGet("api/docs/{resourceName}")]
		[AllowAnonymous]
		public async Task<ActionResult> GetApiDocs(string resourceName)
		{
			// Uses its own cache key, separate from the one GetReportByResourceKeyAsync uses, and
			// keeps the report as loaded without switching to a root report.
			var report = await memoryCache.GetOrCreateAsync<Report>("api-report-spec-" + resourceName, async cacheEntry =>
			{
				var reportId = await reportService.GetReportIdByResourceNameAsync(resourceName);
				if (!reportId.HasValue)
				{
					// Expiring the entry at once stops a missing resource from staying cached, so
					// a later request looks it up again; the view then gets a null model.
					cacheEntry.AbsoluteExpiration = DateTimeOffset.UtcNow;
					return null;
				}
				return await reportService.LoadReportAsync(reportId.Value);
			});
			
			return View("ApiSpec", report);
		}

		[Authorize(AuthenticationSchemes = "Bearer")]
		[HttpGet("api/{resourceName}/{key}")]
        [TypeFilter(typeof(CheckLicenseFilter), Arguments = new object[]   {"Api"})]
        public async Task<ActionResult> GetApiReportByKey(string resourceName, string key)
		{
			try
			{
				var model = await GetReportApiModelAsync(resourceName);
				var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
				// The caller must hold access to the report before any parameter is set or the
				// report is run.
				await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest((long)model.ReportId));

				// The key parameter is named by the first sub-report's import primary-key field,
				// and 501 is returned when that name is unset or is not one of the report's
				// parameters.
				if (string.IsNullOrEmpty(model.PrimaryKey))
					return StatusCode(501, $@"No primary key specifed");

				if (!model.Parameters.ContainsKey(model.PrimaryKey))
					return StatusCode(501, $@"Parameter ""{model.PrimaryKey}"" not found.");

				// The route key becomes the only value of that parameter, so GET api/orders/42
				// sets it to ["42"].
				model.Parameters[model.PrimaryKey].Value = new[] { key };

				var result = await GetReportResultViewModelAsync(model, user);

				// Only the first generated report's ApiData is used, and an empty result maps to
				// 404.
				var data = result.Report.First().ApiData.ToList();
				if (!data.Any())
				{
					return NotFound();
				}
				
				return Ok(data);
			}
			catch (EntryPointNotFoundException)
			{
				return NotFound();
			}
		}

		/// <summary>
		/// This endpoint uses the IdentityServerAccessToken policy rather than the Bearer scheme
		/// used by the other endpoints.
		/// </summary>
		[Authorize("IdentityServerAccessToken")]
		[HttpGet("api/{resourceName}")]
        [TypeFilter(typeof(CheckLicenseFilter), Arguments = new object[]   {"Api"})]
        public async Task<ActionResult> GetApiReport(string resourceName)
		{
			try
			{
				var model = await GetReportApiModelAsync(resourceName);
				var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
				await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest((long) model.ReportId));

				var parametersFromQuery = Request.Query.ToList();
				
				try
				{
					// Each query pair must name a report parameter, and the first unknown name
					// ends the request with 400, as in "Unknown parameter region". Repeated keys
					// are joined into one value, so ?a=1&a=2 becomes "1,2".
					parametersFromQuery.ForEach(x =>
					{
						if (model.Parameters.ContainsKey(x.Key))
						{
							model.Parameters[x.Key].Value = new string[] {x.Value};
						}
						else
							throw new ArgumentException("Unknown parameter " + x.Key);
					});
				}
				catch (ArgumentException ex)
				{
					return BadRequest(ex.Message);
				}
				
				var result = await GetReportResultViewModelAsync(model, user);

				// Unlike the by-key endpoint, an empty ApiData here is still returned with 200.
				return Ok(result.Report.First().ApiData);
			}
			catch (EntryPointNotFoundException)
			{
				return NotFound();
			}
		}

		[Authorize(AuthenticationSchemes = "Bearer")]
		[HttpPut("api/{resourceName}/{key}")]
		[ServiceFilter(typeof(CheckLicenseFilter))]
		[ServiceFilter(typeof(RestrictInDemoModeFilter))]
		public async Task<ActionResult> UpdateApiResource(string resourceName, string key, [FromBody] JObject resource)
		{
			// PUT passes the route key, which makes UpsertResource update an existing row rather
			// than insert a new one.
			return await UpsertResource(resourceName, resource, key);
		}

		[Authorize(AuthenticationSchemes = "Bearer")]
		[HttpDelete("api/{resourceName}/{key}")]
		[ServiceFilter(typeof(CheckLicenseFilter))]
		[ServiceFilter(typeof(RestrictInDemoModeFilter))]
		public async Task<ActionResult> DeleteApiResource(string resourceName, string key,[FromBody] JObject resource)
		{
			var report = await GetReportByResourceKeyAsync(resourceName);

			// Only the first sub-report is used; its import table and its single primary-key
			// output column identify the row.
			var subReport = report.SubReports.FirstOrDefault();

			var tableName = subReport.ImportTableName;
			var pkName = subReport.OutputColumns.SingleOrDefault(x => x.IsPrimaryKey)?.Name;

			if (string.IsNullOrEmpty(pkName))
			{
				throw new ApplicationException("Invalid API configuraton, primary key is not defined");
			}

			var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
			await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(report.Id, ReportPermission.DataEdit));

			// The key column is passed as "table:pk" and the row as "table:pk:key", for example
			// Orders:Id:42.
			dataUpdateService.DeleteRow(subReport.Id, tableName + ":" + pkName, $"{tableName}:{pkName}:{key}");

			return Ok();
		}

		[Authorize(AuthenticationSchemes = "Bearer")]
		[HttpPost("api/{resourceName}")]
		[ServiceFilter(typeof(CheckLicenseFilter))]
		[ServiceFilter(typeof(RestrictInDemoModeFilter))]
		public async Task<ActionResult> CreateApiResource(string resourceName, [FromBody] JObject resource)
		{
			// No key is passed here, so UpsertResource treats the row as new.
			return await UpsertResource(resourceName, resource);
		}

		private async Task<ActionResult> UpsertResource(string resourceName, JObject resource, string primaryKey = null)
		{
			var report = await GetReportByResourceKeyAsync(resourceName);

			var subReport = report.SubReports.FirstOrDefault();

			var tableName = subReport.ImportTableName;
			var pkName = subReport.OutputColumns.SingleOrDefault(x => x.IsPrimaryKey)?.Name;

			if (string.IsNullOrEmpty(tableName))
			{
				throw new ApplicationException("Invalid API configuraton, edit table is not defined");
			}

			if (string.IsNullOrEmpty(pkName))
			{
				throw new ApplicationException("Invalid API configuraton, primary key is not defined");
			}

			var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
			await user.EnsureAuthorizedFor(accessControlService.CreateReportAccessRequest(report.Id, ReportPermission.DataEdit));

			// The JSON body is read as string pairs. Each name must match an output column, and
			// its value is stored under "editTable:name", where the edit table falls back to the
			// import table.
			var pairs = resource.ToObject<Dictionary<string, string>>();
			var values = new Dictionary<string, string>();

			foreach (var key in pairs.Keys)
			{
				var di = subReport.OutputColumns.SingleOrDefault(x => x.Name == key);
				if (di == null)
				{
					throw new ApplicationException("Editable field " + key + " not found in the API specification");
				}
				values.Add((di.EditTableName ?? tableName) + ":" + key, pairs[key]?.ToString());
			}
			
			// A primary-key field in the body takes priority over the route key, so PUT
			// api/orders/42 with the body {"Id":"43"} gives Orders:Id:43.
			var pkValue = $"{tableName}:{pkName}:{(pairs.TryGetValue(pkName, out var pkField) ? pkField : primaryKey)}";
			
			// Editor types are keyed by the edit table, or the import table when none is set, and
			// by EditFieldName, falling back to the column name.
			var editorTypes = subReport.OutputColumns.ToDictionary(k => (k.EditTableName?? subReport.ImportTableName) + ":" + (k.EditFieldName ?? k.Name), v => v.EditorType);

			// The key goes to UpsertRow as "table:column:value"; without a key in the route the row is new.
			dataUpdateService.UpsertRow(subReport.Id, primaryKey == null ? null : pkValue, values, editorTypes);
			
			return Ok();
		}

		private async Task<ReportParametersViewModel> GetReportApiModelAsync(string resourceName)
		{
			var report = await GetReportByResourceKeyAsync(resourceName);

			// The report id is converted to int. Parameters are mapped in DisplayOrder, and each
			// view model is built with the configuration root taken from the service provider.
			var model = new ReportParametersViewModel
			{
				ReportId = Convert.ToInt32(report.Id),
				PrimaryKey = report.SubReports.First().ImportPkfieldName,
				Parameters = mapper.Map<ParameterCollection<ReportParameterViewModel>>(report.ReportParams.OrderBy(p => p.DisplayOrder), t => t.ConstructServicesUsing(y => new ReportParameterViewModel(serviceProvider.GetService<IConfigurationRoot>())))
			};
				
			return model;
		}

		private async Task<Report> GetReportByResourceKeyAsync(string resourceName)
		{
			// Cached under "api-report-" plus the name with no expiration set here. An unknown
			// name throws EntryPointNotFoundException from inside the factory. When the loaded
			// report has a RootReportId, the root report is loaded and cached under this name
			// instead.
			var report = await memoryCache.GetOrCreateAsync<Report>("api-report-" + resourceName, async cacheEntry =>
			{
				var reportId = await reportService.GetReportIdByResourceNameAsync(resourceName); 
				if (!reportId.HasValue)
				{
					throw new EntryPointNotFoundException();
				}
				var loadedReport = await reportService.LoadReportAsync(reportId.Value);
				if (loadedReport.RootReportId.HasValue)
				{
					loadedReport = await reportService.LoadReportAsync(loadedReport.RootReportId.Value);
				}

				return loadedReport;
			});

			return report;
		}
	}
}
