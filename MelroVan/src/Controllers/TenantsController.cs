/*
 * Serves tenant create, read, update and delete under api/tenants to callers in the __admin or
 * __demo role. Reads go through either the unit-of-work repository or the DbContext directly.
 * Create, update and delete also pass through RestrictInDemoModeFilter. After each write, the
 * controller calls tenantService.GetCurrentTenant with the request host and true, while the read
 * endpoint passes false. Deletion is soft: the row keeps existing with IsDeleted set, and only the
 * list endpoint filters it out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MelroVan.DAL;
using AutoMapper;
using MelroVan.Models;
using MelroVan.DAL.Services;
using MelroVan.DAL.Models;
using MelroVan.Services;
using MelroVan.ViewModels.AdminViewModels;

namespace MelroVan.Controllers
{
    [Route("api/[controller]")]
    [Authorize(Roles = "__admin,__demo")]
    public class TenantsController : Controller
    {
        private readonly IUnitOfWork _uow;
        private readonly IMapper _mapper;
        private readonly MelroVanDbContext _dbContext;
        private readonly ITenantService tenantService;

        public TenantsController(IUnitOfWork uow, IMapper mapper, MelroVanDbContext dbContext, ITenantService tenantService)
        {
            _uow = uow;
            _mapper = mapper;
            _dbContext = dbContext;
            this.tenantService = tenantService;
        }

        [HttpGet]
        public async Task<IEnumerable<Tenant>> GetTenants()
        {
            return await Task.Run(() =>
            {
                // Soft-deleted tenants are left out, and the rest are ordered by Name.
                return _uow.Repository.GetAll<Tenant>().Where(x => !x.IsDeleted).OrderBy(x => x.Name);
            });
        }

        [HttpGet("current")]
        public async Task<Tenant> GetCurrentTenant()
        {
            return await Task.Run(() =>
            {
                return tenantService.GetCurrentTenant(Request.Host.Host, false);
            });
        }

        [HttpGet("{id}")]
        public async Task<Tenant> GetTenant(long id)
        {
            return await Task.Run(() =>
            {
                // Returns null when no tenant has this id. Soft-deleted tenants are still returned
                // here, unlike in GetTenants.
                return _dbContext.Tenant.SingleOrDefault(x => x.Id == id);
            });
        }

        [HttpPost]

        [ServiceFilter(typeof(MelroVan.Infrastructure.RestrictInDemoModeFilter))]
        public async Task<ApplySettingsResponse> CreateTenant([FromBody] Tenant tenant)
        {
            _dbContext.Tenant.Add(tenant);
            await _dbContext.SaveChangesAsync();
            // The return value is discarded, so this call is kept only for what it does inside the
            // tenant service once the new row is saved.
            tenantService.GetCurrentTenant(Request.Host.Host, true);
            return new ApplySettingsResponse(true);
        }

        [HttpPut]

        [ServiceFilter(typeof(MelroVan.Infrastructure.RestrictInDemoModeFilter))]
        public async Task<ApplySettingsResponse> UpdateTenant([FromBody] Tenant tenant)
        {
            // Only Name and HostnamePattern are copied from the body, and the stored row keeps its
            // other fields. If no row has that id, the assignment below throws a
            // NullReferenceException.
            var existingTenant = _dbContext.Tenant.SingleOrDefault(x => x.Id == tenant.Id);

            existingTenant.Name = tenant.Name;
            existingTenant.HostnamePattern = tenant.HostnamePattern;
            await _dbContext.SaveChangesAsync();
            tenantService.GetCurrentTenant(Request.Host.Host, true);
            return new ApplySettingsResponse(true);
        }

        [HttpDelete("{id}")]

        [ServiceFilter(typeof(MelroVan.Infrastructure.RestrictInDemoModeFilter))]
        public async Task<ApplySettingsResponse> Delete(long id)
        {
            return await Task.Run(() =>
            {
                // A soft delete: IsDeleted is set on the existing row and persisted through the
                // unit of work's Commit.
                var model = _uow.Repository.Get<Tenant>(x => x.Id == id).FirstOrDefault();
                model.IsDeleted = true;
                _uow.Repository.Update(model);
                _uow.Commit();
                tenantService.GetCurrentTenant(Request.Host.Host, true);
                return new ApplySettingsResponse(true);
            });
        }
    }
}
