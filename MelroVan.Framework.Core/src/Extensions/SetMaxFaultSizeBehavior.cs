/*
 * An endpoint behavior that sets the client runtime's maximum accepted fault size to the value
 * given at construction. The other interface members do nothing, so service-side dispatch is not
 * affected.
 */
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace MelroVan.Framework.Core.Extensions
{
    [ExcludeFromCodeCoverage]
    public class SetMaxFaultSizeBehavior : IEndpointBehavior
    {
        /// <summary>
        /// Assigned to ClientRuntime.MaxFaultSize, which counts bytes.
        /// </summary>
        private int size;

        public SetMaxFaultSizeBehavior(int size)
        {
            this.size = size;
        }

        #region IEndpointBehavior Members

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
            //NOT NEEDED.
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // Runs only when the behavior is attached to a client endpoint.
            clientRuntime.MaxFaultSize = this.size;
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            //NOT NEEDED.
        }

        public void Validate(ServiceEndpoint endpoint)
        {
            //NOT NEEDED.
        }

        #endregion
    }
}
