/*
 * Declares validating a license key and loading a Portable.Licensing License from one.
 */
using Portable.Licensing;

namespace MelroVan.BL.Services
{
  public interface ILicenseService
  {
    bool ValidateLicense(string key);
    License GetLicense(string licenseKeyValue);
  }
}
