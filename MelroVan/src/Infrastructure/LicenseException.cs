using System;

namespace MelroVan.Infrastructure
{
    /// <summary>
    /// The licence does not allow the requested action; the message may hold HTML (a link to the
    /// licence settings).
    /// </summary>
    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message)
        {
        }
    }
}
