/*
 * Reads and writes application settings for administrators. The "system" section is backed by the
 * SystemSettings configuration section: reads flatten it into a dictionary, and writes update the
 * writable options and then stop the application. Every other section is stored as Setting rows
 * through the unit of work. Tenant-specific keys carry a ":tenantId" suffix that reads strip and
 * writes add, and values whose keys contain "password" or "secret" pass through a data protector.
 * Image uploads are placed under the web root's uploads folder, one subfolder per tenant. The
 * test-mail endpoint first saves the Email section and then mails the signed-in user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authorization;
using IdentityServer4.Models;
using MelroVan.DAL;
using MelroVan.BL.Helpers;
using MelroVan.BL.Services;
using MelroVan.DAL.Models;
using MelroVan.Infrastructure;
using MelroVan.Models;
using MelroVan.Services;
using Microsoft.AspNetCore.Identity;
using MelroVan.ViewModels.AdminViewModels;
using MelroVan.Interfaces;
using MelroVan.Configuration;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using MelroVan.Configuration.Helpers;

namespace MelroVan.Controllers
{
    /// <summary>
    /// The mutating actions additionally carry RestrictInDemoModeFilter.
    /// </summary>
    [Authorize(Roles = "__admin,__demo")]
    public class SettingsController : Controller
    {
        private readonly IUnitOfWork _uow;
        private readonly IMailService _mailService;
        private readonly ILogger<SettingsController> _logger;
        private readonly IConfigurationRoot _configuration;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IHostingEnvironment _hostingEnvironment;
        private readonly ILdapHelper _ldapHelper;
        private readonly ITenantService _tenantService;
        private readonly IApplicationLifetime applicationLifetime;
        private readonly IWritableOptions<SystemSettings> systemSettings;
        /// <summary>
        /// The protector's purpose string is this controller's full type name, so stored ciphertext
        /// can only be unprotected by a protector created with that same purpose.
        /// </summary>
        private readonly IDataProtector _protector;

        public SettingsController(IUnitOfWork uow, IMailService mailService, ILogger<SettingsController> logger, IConfigurationRoot configuration,
                                  UserManager<ApplicationUser> userManager, IHostingEnvironment hostingEnvironment, ILdapHelper ldapHelper, IDataProtectionProvider dpProvider, ITenantService tenantService,
                                  IApplicationLifetime applicationLifetime, IWritableOptions<SystemSettings> systemSettings)
        {
            _uow = uow;
            _mailService = mailService;
            _logger = logger;
            _configuration = configuration;
            _userManager = userManager;
            _hostingEnvironment = hostingEnvironment;
            _ldapHelper = ldapHelper;
            _tenantService = tenantService;
            this.applicationLifetime = applicationLifetime;
            this.systemSettings = systemSettings;
            _protector = dpProvider.CreateProtector(typeof(SettingsController).FullName);
        }

        [HttpGet]
        [Route("api/settings")]
        public async Task<Dictionary<string, string>> Index(string section, long? tenantId = null)
        {
            // The section must be non-null; only "system" is matched case-insensitively.
            if (section.ToLower() == "system")
            {
                // Nested keys lose their section prefix, so "SystemSettings:ServerPort" is
                // returned as "ServerPort".
                return _configuration.GetSection("SystemSettings").AsEnumerable().ToDictionary(x => x.Key.Replace("SystemSettings:", ""), x => x.Value);
            }
            // The tenant is resolved from the request host only when no tenantId was given; the
            // result is the explicit id, otherwise the host tenant's id, otherwise 0.
            var tenant = !tenantId.HasValue ? _tenantService.GetCurrentTenant(Request.Host.Host) : null;
            tenantId = tenantId ?? tenant?.Id ?? 0;
            return await Task.Run(() =>
            {
                // With tenantId 0, rows whose TenantId is 0 or null (global rows) match; with a
                // non-zero id, only that tenant's rows match.
                return _uow.Repository
                .Get<Setting>(x =>
                    x.Section == section &&
                    ((tenantId == 0 && (x.TenantId == tenantId || x.TenantId == null)) ||
                    (tenantId != 0 && x.TenantId == tenantId))
                ).ToDictionary(x => x.Key.Replace(":" + tenantId, ""), x =>
                    {
                        var retVal = x.Value;
                        var isEncrypted = x.IsEncrypted;
                        var key = x.Key.Replace(":" + tenantId, "");
                        try
                        {
                            // If unprotecting fails, the empty catch leaves the stored ciphertext
                            // as the returned value.
                            retVal = isEncrypted ? _protector.Unprotect(retVal) : retVal;
                        }
                        catch { }
                        if (tenantId != 0)
                        {
                            if (key == SettingKeys.LogoImage || key == SettingKeys.FaviconImage)
                            {
                                // Tenant logos and favicons get the tenant folder prefixed, e.g.
                                // "logo.png" for tenant 7 becomes "7/logo.png", which matches the
                                // uploads/7 folder used by UploadFile.
                                retVal = tenantId + "/" + retVal;
                            }
                        }
                        return retVal;
                    }
                );
            });
        }

        /// <summary>
        /// Only these four keys are copied into the options; any other keys are ignored, and absent
        /// keys keep their previous values.
        /// </summary>
        private ApplySettingsResponse SaveSystemSettings(Dictionary<string, string> settings)
        {
            systemSettings.Update(x =>
            {
                if (settings.TryGetValue("DatabaseConnectionString", out var connectionString))
                {
                    x.DatabaseConnectionString = connectionString;
                }
                if (settings.TryGetValue("DatabaseType", out var databaseType))
                {
                    x.DatabaseType = databaseType;
                }
                if (settings.TryGetValue("ServerHostname", out var serverHostname))
                {
                    x.ServerHostname = serverHostname;
                }
                if (settings.TryGetValue("ServerPort", out var serverPort))
                {
                    x.ServerPort = serverPort;
                }
            });
            // The application is stopped after the options are written, and the success response
            // is still returned to the caller.
            applicationLifetime.StopApplication();

            return new ApplySettingsResponse(true);
        }

        [HttpPost]
        [Route("api/settings")]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ApplySettingsResponse> SaveSettingsAsync([FromQuery] string section,
                                                                    [FromBody] Dictionary<string, string> settings,
                                                                    long? tenantId = null)
        {
            if (section.ToLower() == "system")
            {
                return SaveSystemSettings(settings);
            }
            var tenant = !tenantId.HasValue ? _tenantService.GetCurrentTenant(Request.Host.Host) : null;
            tenantId = tenantId ?? tenant?.Id ?? 0;
            return await Task.Run(() =>
            {
                try
                {
                    settings.ForEach(x =>
                    {
                        var key = x.Key;
                        // Keys without a colon get the tenant suffix, e.g. "SmtpHost" for tenant 3
                        // becomes "SmtpHost:3"; keys that already contain a colon are used as
                        // sent.
                        if (tenantId != 0 && !key.Contains(":"))
                        {
                            key = key + ":" + tenantId;
                        }

                        // SingleOrDefault throws if more than one row shares this key and section;
                        // the outer catch turns that into a failure response.
                        var setting = _uow.Repository.Get<Setting>(s => s.Key == key && s.Section == section).SingleOrDefault();
                        // Whether to encrypt is decided by a case-insensitive substring test on
                        // the suffixed key, so "SmtpPassword:3" is encrypted and "SmtpHost:3" is
                        // not.
                        var isStringToEncrypt = key.ToLower().Contains("password") || key.ToLower().Contains("secret");

                        //if conditions for removing the folder path especially for logo & favicon
                        var value = x.Value.ToString();
                        if (tenantId != 0 && value.Contains("/"))
                        {
                            if (x.Key == SettingKeys.LogoImage || x.Key == SettingKeys.FaviconImage)
                            {
                                // This reverses the prefix added by Index, e.g. "3/logo.png"
                                // becomes "logo.png"; only the second segment of the split is
                                // kept. The test uses the unsuffixed x.Key.
                                value = value.Split('/')[1];
                            }
                        }

                        // A new row is created when none exists; its TenantId is null for global
                        // settings.
                        if (setting == null)
                        {
                            setting = new Setting
                            {
                                Section = section,
                                Key = key,
                                TenantId = tenantId == 0 ? null : tenantId,
                                IsEncrypted = isStringToEncrypt,
                                Value = isStringToEncrypt ? _protector.Protect(value) : value
                            };
                            _uow.Repository.Add(setting);
                        }
                        else
                        {
                            // The encryption flag is re-evaluated on every save, so an existing
                            // row is re-protected each time it is written.
                            setting.IsEncrypted = isStringToEncrypt;
                            setting.Value = isStringToEncrypt ? _protector.Protect(value) : value;
                            _uow.Repository.Update(setting);
                        }

                        // A non-empty apisecret other than the "******" placeholder blanks the
                        // Setting object's value and stores the SHA-256 hash of the value in the
                        // "melrovan" client's SharedSecret.
                        if (x.Key.ToLower() == "apisecret" && !string.IsNullOrWhiteSpace(value) && value != "******")
                        {
                            setting.Value = "";
                            var clientSecret = _uow.Repository.Get<ClientSecrets>(c => c.Client.ClientId == "melrovan" && c.Type == "SharedSecret").FirstOrDefault();
                            if (clientSecret != null)
                            {
                                clientSecret.Value = value.Sha256();
                            }
                        }
                    });

                    //commit 
                    _uow.Commit();

                    // Configuration is reloaded after the commit so that subsequent reads pick up
                    // the new values.
                    _configuration.Reload();

                    // The section name here is compared case-sensitively; saving "Auth"
                    // reschedules the LDAP helper.
                    if (section == "Auth")
                    {
                        _ldapHelper.Schedule();
                    }

                    return new ApplySettingsResponse(true);
                }
                catch (Exception exc)
                {
                    return new ApplySettingsResponse(false)
                    {
                        ErrorMessage = exc.Message
                    };
                }
            });
        }

        [HttpPost]
        [Route("api/settings/fileupload/{tenantId}")]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ApplySettingsResponse> UploadLogo(IFormFile formFile, IFormFile formFavicon, long? tenantId = null)
        {
            try
            {
                if (formFile != null)
                {
                    // The logo is processed before the favicon, so if the logo throws, the favicon
                    // is not written.
                    await UploadFile(formFile, tenantId);
                }
                if (formFavicon != null)
                {
                    await UploadFile(formFavicon, tenantId);
                }
                return new ApplySettingsResponse(true);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc.Message);
                return new ApplySettingsResponse(false)
                {
                    ErrorMessage = exc.Message
                };
            }
        }

        private async Task UploadFile(IFormFile file, long? tenantId = null)
        {
            //craete temp file path
            var filePath = Path.GetTempFileName();
            //get path where we want to store final image in webroot
            var targetPath = Path.Combine(_hostingEnvironment.WebRootPath, "uploads", ((tenantId ?? 0) == 0) ? "" : tenantId.ToString());
            if (!Directory.Exists(targetPath))
            {
                //create folder if not exists
                Directory.CreateDirectory(targetPath);
            }
            // Zero-length files are skipped without an error.
            if (file.Length > 0)
            {
                var provider = new FileExtensionContentTypeProvider();
                string contentType;
                // The content type is inferred from the file name's extension only, so "logo.png"
                // maps to image/png, while unknown or non-image extensions are rejected.
                provider.TryGetContentType(file.FileName, out contentType);
                if (contentType == null || !contentType.StartsWith("image/"))
                {
                    throw new ApplicationException("The file is not an image");
                }

                var fileName = Path.GetFileName(file.FileName);
                // The trailing separator makes the prefix check exact, so a base of
                // ".../uploads/7/" does not match a path in the sibling folder ".../uploads/70".
                var basePath = Path.GetFullPath(targetPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var destinationPath = Path.GetFullPath(Path.Combine(basePath, fileName ?? ""));
                // The resolved destination must lie directly inside the target folder, and the
                // file name must not be blank.
                if (string.IsNullOrWhiteSpace(fileName) || !destinationPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ApplicationException("The file name is not valid");
                }

                // The upload is first written to a temp file and then copied into the web root,
                // overwriting any existing file with the same name.
                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    await file.CopyToAsync(stream);
                }
                //save file in webroot
                System.IO.File.Copy(filePath, destinationPath, true);
            }
        }

        [HttpPost]
        [Route("api/testEmail")]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public async Task<ApplySettingsResponse> SendTestEmail([FromBody] Dictionary<string, string> settings)
        {
            try
            {
                // The Email settings are saved first, with no tenantId, so the tenant is resolved
                // from the request host.
                await SaveSettingsAsync("Email", settings);
                // If no user matches the identity name, currentUser is null, and the resulting
                // exception is returned as a failure response.
                var currentUser = await _userManager.FindByNameAsync(HttpContext.User.Identity.Name);
                var message = new MailMessage();
                message.To.Add(currentUser.Email);
                message.Subject = "Test mail from MelroVan";
                message.Body = "All seems to be OK!";
                _mailService.Send(message);
                return new ApplySettingsResponse(true);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc.Message);
                return new ApplySettingsResponse(false)
                {
                    ErrorMessage = exc.Message
                };
            }
        }
    }
}
