/*
 * Turns any exception thrown by a service operation into a fault message. ErrorHandlerBehavior is
 * applied as an attribute on the service class, and WCF calls ApplyDispatchBehavior when the host
 * opens. That call registers one shared ServiceErrorHandler on every channel dispatcher, and the
 * handler then builds faults whose code comes from the exception's ErrorCode Data entry.
 */
namespace RenreVex
{
    using System;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Channels;
    using System.Collections.ObjectModel;

    public class ErrorHandlerBehavior : Attribute, IServiceBehavior
    {
        #region IServiceBehavior Members

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            IErrorHandler handler = new ServiceErrorHandler();
            // Only ChannelDispatcher instances hold an ErrorHandlers list; any other dispatcher
            // type is skipped.
            foreach (ChannelDispatcherBase obj in serviceHostBase.ChannelDispatchers)
            {
                ChannelDispatcher dispatcher = obj as ChannelDispatcher;
                if (dispatcher != null)
                {
                    dispatcher.ErrorHandlers.Add(handler);
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        #endregion
    }

    public class ServiceErrorHandler : IErrorHandler
    {
        #region IErrorHandler Members

        public bool HandleError(Exception error)
        {
            // Returning true tells WCF the error has been handled, so the session and instance
            // context are not aborted.
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message message)
        {
            string returnedErrorCode = "Receiver";

            // A missing or non-string ErrorCode falls back to the SOAP Receiver code. The fault
            // carries the exception message as its reason, and no stack trace, types or inner
            // exceptions.
            if (error.Data.Contains("ErrorCode"))
            {
                returnedErrorCode = error.Data["ErrorCode"] as string ?? returnedErrorCode;
            }

            FaultException faultEx = new FaultException
                (new FaultReason(error.Message), new FaultCode(returnedErrorCode));

            message = Message.CreateMessage(version, faultEx.CreateMessageFault(), string.Empty);
        }

        #endregion
    }
}
