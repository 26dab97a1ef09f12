using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using MelroVan.DAL.Models;

namespace MelroVan.Models
{
    /// <summary>
    /// The application database: the Identity tables and one table per entity of MelroVan.DAL.Models,
    /// each named after its entity.
    /// </summary>
    public class MelroVanDbContext : IdentityDbContext<ApplicationUser>
    {
        public MelroVanDbContext(DbContextOptions<MelroVanDbContext> options) : base(options)
        {
        }

        public DbSet<AuditLog> AuditLog { get; set; }
        public DbSet<ConnectionString> ConnectionString { get; set; }
        public DbSet<DataAuditLog> DataAuditLog { get; set; }
        public DbSet<EmailSubscriber> EmailSubscriber { get; set; }
        public DbSet<Report> Report { get; set; }
        public DbSet<ReportAce> ReportAce { get; set; }
        public DbSet<ReportDefinitionAuditLog> ReportDefinitionAuditLog { get; set; }
        public DbSet<ReportGenerator> ReportGenerator { get; set; }
        public DbSet<ReportParam> ReportParam { get; set; }
        public DbSet<ReportParamValue> ReportParamValue { get; set; }
        public DbSet<ReportPermissionAuditLog> ReportPermissionAuditLog { get; set; }
        public DbSet<ReportSchedule> ReportSchedule { get; set; }
        public DbSet<ReportTreeNode> ReportTreeNode { get; set; }
        public DbSet<ScheduledCommand> ScheduledCommand { get; set; }
        public DbSet<ScheduleHistory> ScheduleHistory { get; set; }
        public DbSet<Setting> Setting { get; set; }
        public DbSet<SubReport> SubReport { get; set; }
        public DbSet<SubReportOutputColumn> SubReportOutputColumn { get; set; }
        public DbSet<Tenant> Tenant { get; set; }
        public DbSet<UserColumn> UserColumn { get; set; }
        public DbSet<UserReport> UserReport { get; set; }
        public DbSet<UserSubReport> UserSubReport { get; set; }

        /// <summary>
        /// The token service's client secrets, read and changed by the settings; their tables belong
        /// to the token service's configuration store and are not created here.
        /// </summary>
        public DbSet<ClientSecrets> ClientSecrets { get; set; }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);
            builder.Entity<ClientSecrets>().ToTable("ClientSecrets", t => t.ExcludeFromMigrations());
            builder.Entity<Client>().ToTable("Clients", t => t.ExcludeFromMigrations());
        }
    }

    /// <summary>
    /// A secret of a token-service client (table ClientSecrets).
    /// </summary>
    public class ClientSecrets
    {
        public int Id { get; set; }
        public int ClientId { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        public Client Client { get; set; }
    }

    /// <summary>
    /// A token-service client (table Clients), with the columns the secrets are found by.
    /// </summary>
    public class Client
    {
        public int Id { get; set; }
        public string ClientId { get; set; }
    }
}
