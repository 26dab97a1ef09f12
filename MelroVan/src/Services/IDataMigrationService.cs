/*
 * Contract for a one-shot migration of stored settings data.
 */
using System.Threading.Tasks;

namespace MelroVan.Services
{
    public interface IDataMigrationService
    {
        Task MigrateAsync();
    }
}
