/*
 * Contract for fetching a license key from a remote subscription service.
 */
namespace MelroVan.Services
{
    public interface ISubscriptionService
    {
        string RetrieveLicense(string subscriptionKey, string email, string subscriptionPassword, string hostName);
    }
}
