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
    }
}
