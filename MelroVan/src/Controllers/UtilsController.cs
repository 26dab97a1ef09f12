/*
 * Provides admin-only utilities for an LDAP sync, a data export and a schema file download. Each
 * one requires the __admin role and passes through RestrictInDemoModeFilter. The two export
 * actions build a stream and return it as a plain-text file download.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using MelroVan.BL.Helpers;
using MelroVan.DAL;
using MelroVan.DAL.Services;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;

namespace MelroVan.Controllers
{
    [ExcludeFromCodeCoverage]
    public class UtilsController : Controller
    {
        private readonly ILdapHelper ldapHelper;
        private readonly IHttpContextAccessor accessor;
        private readonly IDataManagerService dataManagerService;
        public IConfigurationRoot Configuration { get; }


        public UtilsController(IUnitOfWork uow, ILdapHelper ldapHelper, IHttpContextAccessor accessor, IDataManagerService dataManagerService, IConfigurationRoot configuration)
        {
            this.ldapHelper = ldapHelper;
            this.accessor = accessor;
            this.dataManagerService = dataManagerService;
            Configuration = configuration;
        }

        [ServiceFilter(typeof(MelroVan.Infrastructure.RestrictInDemoModeFilter))]
        [Authorize(Roles = "__admin")]
        public async Task<string> SyncLDAP()
        {
            try
            {
                return await ldapHelper.SyncLdap();
            }
            catch (Exception e)
            {
                // Any exception is returned as its text in the result string instead of
                // propagating.
                return e.ToString();
            }
        }

        [ServiceFilter(typeof(MelroVan.Infrastructure.RestrictInDemoModeFilter))]
        [HttpGet("utils/dump")]
        [Authorize(Roles = "__admin")]
        public FileResult ExportSQLiteDatabase()
        {
            // The connection string comes from the SystemSettings section. Position is reset to 0
            // so the download starts from the first byte.
            Stream stream = dataManagerService.ExportData(Configuration.GetSection("SystemSettings")["DatabaseConnectionString"]);
            stream.Position = 0;
            return File(stream, "text/plain", "MelroVan_data.sql");
        }

        [ServiceFilter(typeof(MelroVan.Infrastructure.RestrictInDemoModeFilter))]
        [HttpGet("utils/dumpstructure")]
        [Authorize(Roles = "__admin")]
        public FileResult ExportSQLiteDatabaseStructure()
        {
            // The path is resolved against the process's current directory, and ReadAllText throws
            // if tools/schema.sql is missing.
            var content = System.IO.File.ReadAllText(Path.Combine(Directory.GetCurrentDirectory(), @"tools", @"schema.sql"));
            var memoryStream = new MemoryStream();
            // The writer is flushed but not disposed, because disposing it would also close
            // memoryStream before File can read it.
            var sw = new StreamWriter(memoryStream);
            sw.Write(content);
            sw.Flush();
            memoryStream.Position = 0;

            return File(memoryStream, "text/plain", "MelroVan_schema.sql");
        }

    }
}
