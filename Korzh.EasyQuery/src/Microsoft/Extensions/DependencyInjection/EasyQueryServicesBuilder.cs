/*
 * Holds the IServiceCollection it is given, exposing it read-only through Services.
 */
namespace Microsoft.Extensions.DependencyInjection
{
    public class EasyQueryServicesBuilder
    {
        public EasyQueryServicesBuilder(IServiceCollection services)
        {
            Services = services;
        }

        public IServiceCollection Services { get; private set; }
    }
}
