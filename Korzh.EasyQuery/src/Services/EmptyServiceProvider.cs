using System;

namespace Korzh.EasyQuery.Services
{
    /// <summary>
    /// Services for a manager made outside of a host: none.
    /// </summary>
    public class EmptyServiceProvider : IServiceProvider
    {
        public object GetService(Type serviceType)
        {
            return null;
        }
    }
}
