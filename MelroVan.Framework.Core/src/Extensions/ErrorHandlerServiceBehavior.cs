/*
 * Acts both as a WCF service behavior and as an error handler. When a host applies the behavior,
 * it registers one new handler instance on each channel dispatcher. Unhandled service exceptions
 * are then counted and logged through ExceptionStatistics. The reply sent to the client is a
 * generic fault without the exception details.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using MelroVan.Framework.Core.Exceptions;

namespace MelroVan.Framework.Core.Extensions
{
    [ExcludeFromCodeCoverage]
    public class ErrorHandlerServiceBehavior : IErrorHandler, IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints,
            BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // This single instance is shared by all dispatchers of the host.
            IErrorHandler errorHandler = new ErrorHandlerServiceBehavior();

            foreach (ChannelDispatcherBase channelDispatcherBase in serviceHostBase.ChannelDispatchers)
            {
                // Entries that are not a ChannelDispatcher are skipped, because only that type
                // exposes ErrorHandlers.
                ChannelDispatcher channelDispatcher = channelDispatcherBase as ChannelDispatcher;

                if (channelDispatcher != null)
                {
                    channelDispatcher.ErrorHandlers.Add(errorHandler);
                }
            }
        }

        public bool HandleError(Exception error)
        {
            ExceptionStatistics.LogException(error);

            // Returning true tells WCF the error has been handled, so the session and instance
            // context are not aborted.
            return true;
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            // Every error gets the same fixed text. The exception details stay in the log.
            FaultException faultException = new FaultException("Transaction Service has returned an error. All details have been logged in TS log.");
            MessageFault messageFault = faultException.CreateMessageFault();
            fault = Message.CreateMessage(version, messageFault, faultException.Action);
        }
    }
}
