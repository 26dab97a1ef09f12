/*
 * Declares unprotecting stored connection strings and settings, and protecting or unprotecting
 * plain parameter strings.
 */
using MelroVan.DAL.Models;

namespace MelroVan.DAL.Services
{
    public interface IProtectorService
    {
        string UnprotectConnectionStringValue(ConnectionString connectionString);
        string UnprotectSetting(Setting setting);
        string ProtectParameter(string s);
        string UnprotectParameter(string s);
    }
}
