/*
 * Registers a client-side message inspector on WCF endpoints: ApplyClientBehavior adds a new
 * CDynamicApiKeyMessageInspector to each client runtime, and the other three IEndpointBehavior
 * members do nothing.
 */
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace TWS_SecurityController
{
    public class CDynamicApiKeyEndpointBehavior : IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
        {
            // Nothing to add
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // A fresh inspector is created for each client runtime, so no inspector instance is
            // shared between endpoints.
            CDynamicApiKeyMessageInspector inspector = new CDynamicApiKeyMessageInspector();
            clientRuntime.MessageInspectors.Add(inspector);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // Not needed for clients
        }

        public void Validate(ServiceEndpoint endpoint)
        {
            // Not needed
        }
    }
}
