/*
 * EF Core context exposing only the Setting table, configured entirely by the options its creator
 * passes in.
 */
using Microsoft.EntityFrameworkCore;
using MelroVan.DAL.Models;

namespace MelroVan.DAL
{
    public class ConfigurationContext: DbContext
    {
        public DbSet<Setting> Setting { get; set; }

        public ConfigurationContext(DbContextOptions options): base(options)
        { }
    }
}
