/*
 * Declares LDAP operations: an asynchronous SyncLdap that yields a string, a credential check, an
 * enabled flag and a Schedule hook.
 */
using System.Threading.Tasks;

namespace MelroVan.BL.Helpers
{
    public interface ILdapHelper
    {
        Task<string> SyncLdap();
        bool ValidateCredentials(string username, string password);
        bool IsLdapEnabled();
        void Schedule();
    }
}
