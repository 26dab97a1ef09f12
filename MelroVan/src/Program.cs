/*
 * Starts the web application. It prepares the App_Data and uploads folders, picks SQLite or SQL
 * Server for the application database, and creates and seeds that database before its settings are
 * added to the configuration. It then registers identity, the token service, Hangfire, MVC and the
 * data and business services. After the build, one startup scope seeds the token service tables,
 * the roles and the admin user, runs the data migration and queues jobs. Each request then gets
 * the current tenant id set before the controllers, Razor pages or the Hangfire dashboard handle
 * it.
 */
using System;
using System.IO;
using System.Linq;
using Hangfire;
using Hangfire.InMemory;
using IdentityServer4.EntityFramework.DbContexts;
using IdentityServer4.EntityFramework.Storage;
using IdentityServer4.Models;
using MelroVan.BL;
using MelroVan.BL.Audit;
using MelroVan.BL.DataImport;
using MelroVan.BL.Helpers;
using MelroVan.BL.Reports;
using MelroVan.BL.Security;
using MelroVan.BL.Services;
using MelroVan.Configuration;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.DAL.Services;
using MelroVan.Extensions;
using MelroVan.Infrastructure;
using MelroVan.Interfaces;
using MelroVan.Models;
using MelroVan.Services;
using MelroVan.Validators;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

var builder = WebApplication.CreateBuilder(args);
var contentRoot = builder.Environment.ContentRootPath;
var appData = Path.Combine(contentRoot, "App_Data");
// App_Data later holds the data protection keys and the token signing key file, so it must exist
// before anything writes there.
Directory.CreateDirectory(appData);
Directory.CreateDirectory(Path.Combine(contentRoot, "wwwroot", "uploads"));

// The application database: SQLite (a file under the content root unless the path is absolute),
// or SQL Server when SystemSettings:DatabaseType is "sqlserver".
var systemSettings = builder.Configuration.GetSection("SystemSettings").Get<SystemSettings>() ?? new SystemSettings();
// The match ignores case. Any other value, including null, means SQLite.
var useSqlServer = string.Equals(systemSettings.DatabaseType, "sqlserver", StringComparison.OrdinalIgnoreCase);
var databaseConnectionString = systemSettings.DatabaseConnectionString;
if (!useSqlServer)
{
    var sqlite = new SqliteConnectionStringBuilder(databaseConnectionString);
    sqlite.DataSource = Path.Combine(contentRoot, sqlite.DataSource);
    // SQLite creates the database file but not its folder, so the folder is made first.
    Directory.CreateDirectory(Path.GetDirectoryName(sqlite.DataSource));
    // The rebuilt string carries the resolved path. Every later context uses this string through
    // UseAppDatabase.
    databaseConnectionString = sqlite.ConnectionString;
}
// Every context in the program is set up through this one function: the bootstrap context, the
// configuration source, the registered MelroVanDbContext and the token service's
// ConfigurationDbContext. They all reach the same database.
void UseAppDatabase(DbContextOptionsBuilder options)
{
    if (useSqlServer)
    {
        options.UseSqlServer(databaseConnectionString);
    }
    else
    {
        options.UseSqlite(databaseConnectionString);
    }
}

// The Setting table is part of the configuration, so the database is made before it is read.
var appDatabaseOptions = new DbContextOptionsBuilder<MelroVanDbContext>();
UseAppDatabase(appDatabaseOptions);
using (var context = new MelroVanDbContext(appDatabaseOptions.Options))
{
    // EnsureCreated returns true only when it has just made the database. The generators and the
    // root "Reports" folder are therefore seeded once and never added again on later starts.
    if (context.Database.EnsureCreated())
    {
        context.ReportGenerator.AddRange(
            new ReportGenerator { Id = (long)ReportGeneratorId.SqlReportGenerator, Name = "SqlReportGenerator" },
            new ReportGenerator { Id = (long)ReportGeneratorId.IFrameReportGenerator, Name = "IFrameReportGenerator" },
            new ReportGenerator { Id = (long)ReportGeneratorId.SqlApiGenerator, Name = "SqlApiGenerator" });
        context.ReportTreeNode.Add(new ReportTreeNode { Title = "Reports", Type = TreeNodeType.Folder.ToString() });
        context.SaveChanges();
    }
}
// The source is added after the earlier sources, so a key it supplies overrides the same key from
// appsettings and the environment.
builder.Configuration.AddMelroVanConfig(UseAppDatabase);

var services = builder.Services;
services.AddSingleton<IConfigurationRoot>(builder.Configuration);
services.Configure<AppSettings>(builder.Configuration.GetSection("AppSettings"));
services.Configure<SystemSettings>(builder.Configuration.GetSection("SystemSettings"));
// Each resolve builds a new writer. It gets the options monitor, the configuration root, the
// section name "SystemSettings" and the path of appsettings.json under the content root.
services.AddTransient<IWritableOptions<SystemSettings>>(provider => new WritableOptions<SystemSettings>(
    provider.GetRequiredService<IOptionsMonitor<SystemSettings>>(), provider.GetRequiredService<IConfigurationRoot>(),
    "SystemSettings", Path.Combine(contentRoot, "appsettings.json")));

services.AddDbContext<MelroVanDbContext>(UseAppDatabase);
services.AddDefaultIdentity<ApplicationUser>()
    .AddRoles<IdentityRole>()
    .AddEntityFrameworkStores<MelroVanDbContext>();
// The keys live in App_Data/Keys, so cookies and protected values made before a restart can still
// be read after it.
services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(appData, "Keys")));
services.AddHttpContextAccessor();
services.AddMemoryCache();
// Registers every AutoMapper Profile found in the web assembly and in the assembly of
// MelroVan.BL.AutoMapperProfile.
services.AddAutoMapper(typeof(Program).Assembly, typeof(MelroVan.BL.AutoMapperProfile).Assembly);

// The token service for API access tokens, and the "Bearer" scheme that checks them.
services.AddIdentityServer()
    .AddDeveloperSigningCredential(true, Path.Combine(appData, "tempkey.rsa"))
    .AddAspNetIdentity<ApplicationUser>()
    .AddClientStore<ClientStore>()
    .AddResourceStore<ResourceStore>();
services.AddConfigurationDbContext(options => options.ConfigureDbContext = UseAppDatabase);
// The token service marks the sign-in cookie SameSite=None, which browsers drop over plain HTTP.
services.ConfigureApplicationCookie(options => options.Cookie.SameSite = SameSiteMode.Lax);
services.AddLocalApiAuthentication();
services.AddAuthentication(options =>
    {
        // The cookie scheme is the default for both sign-in and challenge. The Bearer scheme
        // applies only where it is asked for by name.
        options.DefaultScheme = IdentityConstants.ApplicationScheme;
        options.DefaultChallengeScheme = IdentityConstants.ApplicationScheme;
    })
    .AddJwtBearer("Bearer", options =>
    {
        options.Authority = $"http://{systemSettings.ServerHostname ?? "127.0.0.1"}:{systemSettings.ServerPort ?? "5000"}";
        // Needed because the authority above is always plain HTTP.
        options.RequireHttpsMetadata = false;
        // Keeps the token's claim types as they are ("name", "role"), so the two claim types set
        // below match them.
        options.MapInboundClaims = false;
        options.TokenValidationParameters.ValidateAudience = false;
        options.TokenValidationParameters.NameClaimType = "name";
        options.TokenValidationParameters.RoleClaimType = "role";
    });

// Jobs are held in memory only and are lost when the process stops. This is why the startup scope
// queues the schedules again.
services.AddHangfire(configuration => configuration.UseInMemoryStorage());
services.AddHangfireServer();

services.AddControllersWithViews().AddNewtonsoftJson();
services.AddRazorPages();

// Data layer.
services.AddScoped<IGenericRepository, GenericRepository>();
services.AddScoped<IUnitOfWork, UnitOfWork>();
services.AddScoped<IProtectorService, ProtectorService>();
services.AddScoped<IDataManagerService, DataManagerService>();
// All six executors stay registered. Resolving IEnumerable<ISqlScriptExecutor> yields all of them,
// while resolving a single ISqlScriptExecutor yields the last one, SqliteScriptExecutor.
services.AddTransient<ISqlScriptExecutor, MsSqlScriptExecutor>();
services.AddTransient<ISqlScriptExecutor, MySqlScriptExecutor>();
services.AddTransient<ISqlScriptExecutor, OdbcScriptExecutor>();
services.AddTransient<ISqlScriptExecutor, OracleScriptExecutor>();
services.AddTransient<ISqlScriptExecutor, PostgreSqlScriptExecutor>();
services.AddTransient<ISqlScriptExecutor, SqliteScriptExecutor>();
services.AddScoped<ISqlScriptExecutorFactory, SqlScriptExecutorFactory>();

// Business layer.
services.AddScoped<IAccessControlService, AccessControlService>();
services.AddScoped<IDataImportService, DataImportService>();
services.AddScoped<IDataUpdateService, DataUpdateService>();
services.AddScoped<IMacroService, MacroService>();
services.AddScoped<IMailService, MailService>();
services.AddScoped<IReportDefinitionService, ReportDefinitionService>();
services.AddScoped<IReportExportService, ReportExportService>();
services.AddScoped<IReportGeneratorService, ReportGeneratorService>();
services.AddScoped<IReportParamService, ReportParamService>();
services.AddScoped<IReportService, ReportService>();
services.AddScoped<IReportTreeNodeService, ReportTreeNodeService>();
services.AddScoped<ISchedulerService, SchedulerService>();
services.AddScoped<IUserColumnsService, UserColumnsService>();
services.AddScoped<IUserReportService, UserReportService>();
services.AddScoped<IUserSubReportService, UserSubReportService>();
services.AddScoped<IReportGeneratorAuditService, ReportGeneratorAuditService>();
services.AddScoped<IDataUpdateAuditService, DataUpdateAuditService>();
services.AddScoped<IFileDataProviderFactory, FileDataProviderFactory>();
services.AddScoped<ISqlReportDataExtractor, SqlReportDataExtractor>();
services.AddScoped<INullExtractor, NullExtractor>();
services.AddScoped<IFrameExtractor, FrameExtractor>();
services.AddScoped<INullPresenter, NullPresenter>();
services.AddScoped<IFramePresenter, FramePresenter>();
services.AddScoped<IApiPresenter, ApiPresenter>();
services.AddScoped<IDataTableHtmlPresenter, DataTableHtmlPresenter>();
// These are two separate scoped registrations, so ISqlDataUpdater and IDataUpdater each get their
// own SqlDataUpdater instance within a scope.
services.AddScoped<ISqlDataUpdater, SqlDataUpdater>();
services.AddScoped<IDataUpdater, SqlDataUpdater>();
services.AddTransient<IProcess, ProcessWrapper>();
services.AddScoped<IDateTimeHelper, DateTimeHelper>();
services.AddScoped<ILdapHelper, LdapHelper>();
services.AddScoped<IReportParameterValidator, ReportParameterValidator>();

// Licence, tenants and the web filters.
services.AddScoped<ILicenseService, LicenseService>();
services.AddScoped<ISubscriptionService, SubscriptionService>();
services.AddScoped<ITenantService, TenantService>();
services.AddScoped<IDataMigrationService, DataMigrationService>();
services.AddScoped<CheckLicenseFilter>();
services.AddScoped<RestrictInDemoModeFilter>();

var app = builder.Build();

// A single scope for the startup work. Everything resolved in it is disposed when the block ends.
using (var scope = app.Services.CreateScope())
{
    var provider = scope.ServiceProvider;

    // The token service's tables share the application database.
    var configurationContext = provider.GetRequiredService<ConfigurationDbContext>();
    // When the query finds no table named Clients, the token service tables are created from the
    // generated script. The API resource and the client-credentials client are then added once.
    if (!configurationContext.Database.SqlQueryRaw<int>("SELECT 1 AS Value FROM sqlite_master WHERE type = 'table' AND name = 'Clients'").Any())
    {
        configurationContext.Database.ExecuteSqlRaw(configurationContext.Database.GenerateCreateScript());
        configurationContext.ApiResources.Add(new IdentityServer4.EntityFramework.Entities.ApiResource
        {
            Name = "melrovan",
            DisplayName = "MelroVan API",
            Enabled = true,
            // The local API scope is the one that the policy "IdentityServerAccessToken" asks for.
            Scopes = new() { new() { Name = "melrovan", DisplayName = "MelroVan API" }, new() { Name = IdentityServer4.IdentityServerConstants.LocalApi.ScopeName } },
            UserClaims = new() { new() { Type = "name" }, new() { Type = "role" } }
        });
        configurationContext.Clients.Add(new IdentityServer4.EntityFramework.Entities.Client
        {
            ClientId = "melrovan",
            ClientName = "MelroVan",
            Enabled = true,
            AccessTokenLifetime = 3600,
            AllowedGrantTypes = new() { new() { GrantType = GrantType.ClientCredentials } },
            AllowedScopes = new() { new() { Scope = "melrovan" }, new() { Scope = IdentityServer4.IdentityServerConstants.LocalApi.ScopeName } },
            // The API secret is set in the settings; until then no secret is known.
            ClientSecrets = new() { new() { Type = "SharedSecret", Value = Guid.NewGuid().ToString().Sha256() } }
        });
        configurationContext.SaveChanges();
    }

    var roleManager = provider.GetRequiredService<RoleManager<IdentityRole>>();
    // A role is created only when it is missing, so restarts keep the existing roles.
    foreach (var role in new[] { RoleNames.Admin, RoleNames.Demo, RoleNames.Developer, RoleNames.RunAnyReport, RoleNames.ViewAnyReport, RoleNames.Scheduler })
    {
        if (!roleManager.RoleExistsAsync(role).GetAwaiter().GetResult())
        {
            roleManager.CreateAsync(new IdentityRole(role)).GetAwaiter().GetResult();
        }
    }
    var userManager = provider.GetRequiredService<UserManager<ApplicationUser>>();
    // The admin user is created only when no user named "admin" exists. Its password comes from
    // the configuration key AdminPassword.
    if (userManager.FindByNameAsync("admin").GetAwaiter().GetResult() == null)
    {
        var admin = new ApplicationUser { UserName = "admin", FullName = "Administrator", Created = DateTime.Now, Source = "Local" };
        var created = userManager.CreateAsync(admin, builder.Configuration["AdminPassword"]).GetAwaiter().GetResult();
        if (!created.Succeeded)
        {
            // A failed creation stops the startup. The message is the identity errors joined by
            // spaces.
            throw new InvalidOperationException("The admin user cannot be created: " + string.Join(" ", created.Errors.Select(e => e.Description)));
        }
        userManager.AddToRoleAsync(admin, RoleNames.Admin).GetAwaiter().GetResult();
    }

    // The migration runs before any job is scheduled, so jobs find the data already migrated.
    provider.GetRequiredService<IDataMigrationService>().MigrateAsync().GetAwaiter().GetResult();
    // Resolving JobStorage makes Hangfire set up its storage before the Schedule calls and the
    // static BackgroundJob and RecurringJob calls below.
    provider.GetRequiredService<JobStorage>();
    provider.GetRequiredService<ILicenseService>().Schedule();
    provider.GetRequiredService<ILdapHelper>().Schedule();
    // The job storage starts empty: the stored schedules get their jobs again; a trigger Hangfire refuses fails that job, not the start.
    BackgroundJob.Enqueue<ISchedulerService>(scheduler => scheduler.RepopulateTaskSchedulerTasks(null, null));
    // The fixed id makes each start update the same daily job rather than add a second one.
    RecurringJob.AddOrUpdate<ISchedulerService>("CleanupTemporaryFiles", scheduler => scheduler.CleanupTemporaryFiles(), Cron.Daily());
}
// Static holders for code that cannot take constructor injection.
DependencyResolver.Current = app.Services;
DependencyResolver.Configuration = builder.Configuration;
// InputExtensions keeps one IProtectorService, taken from its own scope, for all later calls.
InputExtensions.ProtectorService = app.Services.CreateScope().ServiceProvider.GetRequiredService<IProtectorService>();

// In Development, no handler is set here, so errors are not sent to /Error.
if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error");
}
app.UseStaticFiles();
app.UseRouting();
// UseIdentityServer also runs authentication, so it must stay after routing and before
// UseAuthorization.
app.UseIdentityServer();
app.UseAuthorization();
app.Use(async (context, next) =>
{
    // Settings of the tenant whose hostname pattern matches the request are read as "Key:tenantId".
    var tenant = context.RequestServices.GetRequiredService<ITenantService>().GetCurrentTenant(context.Request.Host.Host);
    // The value is written into the shared configuration for each request. With no matching tenant
    // it is "0", so the settings are read as "Key:0".
    builder.Configuration["CurrentTenantId"] = tenant?.Id.ToString() ?? "0";
    await next();
});
// The dashboard is served at /hangfire. HangfireAuthorizationFilter decides who may open it.
app.UseHangfireDashboard("/hangfire", new DashboardOptions { Authorization = new[] { new HangfireAuthorizationFilter() } });
// A request with no path goes to ReportGenerator/Index.
app.MapControllerRoute("default", "{controller=ReportGenerator}/{action=Index}/{id?}");
app.MapRazorPages();

// Blocks until the host shuts down.
app.Run();

public partial class Program
{
}
