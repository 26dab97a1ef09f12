/*
 * Provides an API, limited to the __admin and __demo roles, for listing, testing, creating,
 * updating and deleting stored database connection strings. Stored values are protected with
 * ASP.NET Core data protection, and the IsEncrypted flag marks rows that are already protected.
 * The list endpoint first protects any rows still unprotected. A connection string arrives either
 * as raw text in advanced mode or as parts that a provider-specific executor joins; the same
 * executor parses stored strings back into parts for editing. Deletion is refused while
 * sub-reports, parameters or editable columns still refer to the data source.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AutoMapper;
using log4net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using MelroVan.BL;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Infrastructure;
using MelroVan.Interfaces;
using MelroVan.Models;
using MelroVan.ViewModels.AdminViewModels;

namespace MelroVan.Controllers
{
    [Route("api/[controller]")]
    [Authorize(Roles = "__admin,__demo")]
	public class DataSourcesController : Controller
    {
        private readonly IUnitOfWork _uow;
        private readonly IMapper _mapper;
        private readonly MelroVanDbContext _dbContext;
        private readonly IDataProtector _protector;
        private readonly ILog _logger;
		private readonly ISqlScriptExecutorFactory _executorFactory;

        public DataSourcesController(IUnitOfWork uow, IMapper mapper, MelroVanDbContext dbContext, IDataProtectionProvider dpProvider, ISqlScriptExecutorFactory executorFactory)
        {
            _uow = uow;
            _mapper = mapper;
            _dbContext = dbContext;
            _executorFactory = executorFactory;
            // Data protection only unprotects values with a protector that has the same purpose
            // string, so changing this text makes every stored connection string unreadable.
            _protector = dpProvider.CreateProtector("MelroVan.Controllers.DataSourcesController");
            _logger = LogManager.GetLogger(typeof(DataSourcesController));
        }

        [HttpGet]
        public IEnumerable<DatasourceViewModel> GetDatasources()
        {
            // Protects any legacy plain-text rows before listing, so the Unprotect call below can
            // assume every row is protected.
            EnsureEncryptDataSources();

            return _uow.Repository.GetAll<ConnectionString>().OrderBy(x => x.Name).Select(x =>
            {
                var vm = _mapper.Map<DatasourceViewModel>(x);
                // A failure here is logged and the row is still returned. If Unprotect throws,
                // Value keeps the protected text; if parsing throws, ParsedValues stays unset.
                try
                {
                    vm.Value = _protector.Unprotect(vm.Value);
                    var executor = _executorFactory.GetSqlScriptExecutor(vm.Provider);
                    vm.ParsedValues = executor.ParseConnectionString(vm.Value);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }

                return vm;
            });
        }

        [HttpPost("test")]
        public ApplySettingsResponse TestDatasource([FromBody]DatasourceViewModel dataSource)
        {
            var connectionString = dataSource.Value;
            try
            {
                var executor = _executorFactory.GetSqlScriptExecutor(dataSource.Provider);
                if (!dataSource.IsAdvancedMode)
                {
                    // In form mode, the posted Value is ignored and the string is built from the
                    // parsed parts instead.
                    connectionString = executor.BuidConnecionString(dataSource.ParsedValues);
                }

                
                executor.TestConnection(connectionString);
                // ExtraDetails returns the exact string that was tested, on success and on
                // failure, so the user can see what was built from the parts.
                return new ApplySettingsResponse(true) { ExtraDetails = connectionString };
            }
            catch (Exception ex)
            {
                return new ApplySettingsResponse(false) { ErrorMessage = ex.Message, ExtraDetails = connectionString };
            }
        }

        [HttpGet("{id}")]
        public DatasourceViewModel GetDatasource(long id)
        {
            var entity = _dbContext.ConnectionString.SingleOrDefault(x => x.Id == id);

            // An unknown id maps to null, and the fallback returns an empty view model instead of
            // null.
            var result = _mapper.Map<DatasourceViewModel>(entity) ?? new DatasourceViewModel();

            try
            {
                result.Value = _protector.Unprotect(result.Value);
                var executor = _executorFactory.GetSqlScriptExecutor(result.Provider);
                result.ParsedValues = executor.ParseConnectionString(result.Value);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // Any failure in decrypting or parsing gives this fixed message, and the rest of
                // the view model is still returned.
                result.ErrorMessage = "Failed to decrypt the data source connection string. Make sure that you have the encryption key used during creation of the data source in App_Data/Keys folder.";
            }

            return result;
        }

        [HttpPost]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public ApplySettingsResponse CreateDatasource([FromBody]DatasourceViewModel datasource)
        {
            var entity = _mapper.Map<ConnectionString>(datasource);
            try
            {
				if (!datasource.IsAdvancedMode) {
                	var executor = _executorFactory.GetSqlScriptExecutor(datasource.Provider);
                	// In form mode, the stored value is built from the parts and replaces whatever
                	// Value was mapped from the request.
                	entity.Value = executor.BuidConnecionString(datasource.ParsedValues);
				}

                entity.Value = _protector.Protect(entity.Value);
                // Setting the flag keeps EnsureEncryptDataSources from protecting this value a
                // second time.
                entity.IsEncrypted = true;

                _uow.Repository.Add(entity);
                _uow.Commit();
                // On success, ExtraDetails carries the protected value, not the plain connection
                // string.
                return new ApplySettingsResponse(true) { ExtraDetails = entity.Value };
            }
            catch (Exception ex)
            {
                return new ApplySettingsResponse(false) { ErrorMessage = ex.Message, ExtraDetails = entity.Value };
            }
        }

        [HttpPut]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public ApplySettingsResponse UpdateDatasource([FromBody]DatasourceViewModel datasource)
        {
            var entity = _mapper.Map<ConnectionString>(datasource);
            try
            {
                // An unknown Id leaves existingEntity null, so the first assignment below throws
                // and the catch reports the update as failed.
                var existingEntity = _uow.Repository.Get<ConnectionString>(s => s.Id == datasource.Id).SingleOrDefault();

				if (!datasource.IsAdvancedMode) {
                	var executor = _executorFactory.GetSqlScriptExecutor(datasource.Provider);
                	entity.Value = executor.BuidConnecionString(datasource.ParsedValues);
				}

                existingEntity.Name = entity.Name;
                existingEntity.Provider = entity.Provider;
                // The value is always protected again from the plain text sent in the request, so
                // a client must send the full connection string or its parts on every update.
                existingEntity.Value = _protector.Protect(entity.Value);
                existingEntity.IsEncrypted = true;
                // The mode is copied from the request model itself rather than from the mapped
                // entity.
                existingEntity.IsAdvancedMode = datasource.IsAdvancedMode;
                _uow.Repository.Update(existingEntity);
                _uow.Commit();
                return new ApplySettingsResponse(true) { ExtraDetails = entity.Value };
            }
            catch (Exception ex)
            {
                return new ApplySettingsResponse(false) { ErrorMessage = ex.Message, ExtraDetails = entity.Value };
            }
        }

        public void EnsureEncryptDataSources()
        {
            // Only rows flagged as unencrypted are touched, so values that are already protected
            // are never wrapped twice.
            var entities = _uow.Repository.Get<ConnectionString>(x => x.IsEncrypted == false).ToList();
            if (!entities.Any())
            {
                return;
            }

            foreach (var entity in entities)
            {
                entity.Value = _protector.Protect(entity.Value);
                entity.IsEncrypted = true;
            }

            // A single commit saves all the converted rows together. The early return above skips
            // the commit when nothing needs converting.
            _uow.Commit();

        }

        [HttpDelete("{id}")]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public ApplySettingsResponse Delete(long id)
        {
            var subreports = _uow.Repository.Get<SubReport>(x => x.ConnectionStringId == id);
            // Parameters and editable columns keep the connection id inside JSON text, so use is
            // found by matching the "ConnectionStringId":id fragment followed by a comma or closing brace.
            var reports = _uow.Repository.Get<ReportParam>(x => x.PossibleValues.Contains($"\"ConnectionStringId\":{id},") || x.PossibleValues.Contains($"\"ConnectionStringId\":{id}}}"));
            // In the interpolated string, {id}}} gives the id followed by one literal closing
            // brace. For id 5 the patterns are "ConnectionStringId":5, and
            // "ConnectionStringId":5}, so a reference to id 50 does not match.
            var outputColumns = _uow.Repository.Get<SubReportOutputColumn>(x => x.EditPossibleValues.Contains($"\"ConnectionStringId\":{id},") || x.EditPossibleValues.Contains($"\"ConnectionStringId\":{id}}}"));

            // The checks run in order: sub-reports, then parameters, then editable columns. The
            // first one that finds a reference decides the error message.
            if (subreports.Any())
            {
                return new ApplySettingsResponse(false) { ErrorMessage = "Cannot delete the data source as there are reports using it." };
            }

            if (reports.Any())
            {
                return new ApplySettingsResponse(false) { ErrorMessage = "Cannot delete the data source as there are dynamic parameters using it." };
            }

            if (outputColumns.Any())
            {
                return new ApplySettingsResponse(false) { ErrorMessage = "Cannot delete the data source as there are editable output columns using it." };
            }

            // This point is reached only when no sub-report, parameter or editable output column
            // refers to the id.
            var entity = _uow.Repository.Get<ConnectionString>(x => x.Id == id).FirstOrDefault();

            _uow.Repository.Delete(entity);
            _uow.Commit();

            return new ApplySettingsResponse(true);
        }
    }
}
