using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Telvirex.TWS.Server.CTI
{
    /// <summary>Makes a phone provider's REST endpoint serve one object, tied to its PBX link: every request to the endpoint goes to
    /// that object, and the link reads it back (GetInstance) to reach the phones it knows.</summary>
    public class MyInstanceProvider : IInstanceProvider, IEndpointBehavior
    {
        private readonly object m_instance;

        public MyInstanceProvider(CProvider provider, object instance)
        {
            m_instance = instance;
            // the phone providers (Yealink, Aastra, Android) report their callbacks to their link through MyProvider
            instance.GetType().GetProperty("MyProvider")?.SetValue(instance, provider);
        }

        public object GetInstance() => m_instance;

        public object GetInstance(InstanceContext instanceContext) => m_instance;

        public object GetInstance(InstanceContext instanceContext, Message message) => m_instance;

        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.InstanceProvider = this;
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
