/*
 * Stamps every outgoing WCF client request with a newly created daemon API key carried in an HTTP
 * header, and leaves replies untouched. BeforeSendRequest creates the key through the context's
 * API key controller for the cached server name, then either fills the header on the request's
 * existing HTTP property or attaches a new property carrying it.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_SecurityController;

namespace TWS_SecurityController
{
    public class CDynamicApiKeyMessageInspector : IClientMessageInspector
    {
        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            //do nothing
        }

        //before send message
        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {  
            // Get current server name
            var serverName = CHelps.GetServerNameCached();

            // Create API key for daemon
            CApiKey key = CContext.Controllers.ApiKeys.Create(
                EApiKeyType.Daemon, 
                EApiKeyScope.UserInterface, 
                "15", 
                serverName,
                null,
                null
            );


            // Set the HTTP header  
            HttpRequestMessageProperty httpRequestProperty;

            // An existing HTTP property is reused so its other headers stay, and the key is
            // written only when that header is empty.
            if (request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out var prop))
            {
                httpRequestProperty = prop as HttpRequestMessageProperty;
                if (string.IsNullOrEmpty(httpRequestProperty.Headers[CProtocols.HEADER_NAME_API_KEY]))  
                {  
                    // Don't allow override  
                    httpRequestProperty.Headers[CProtocols.HEADER_NAME_API_KEY] = key.Key;  
                }  
            }  
            else  
            {
                // Without a property the header would not be sent, so one is created and
                // registered under its standard name.
                httpRequestProperty = new HttpRequestMessageProperty();  
                httpRequestProperty.Headers.Add(CProtocols.HEADER_NAME_API_KEY, key.Key);  
                request.Properties.Add(HttpRequestMessageProperty.Name, httpRequestProperty);  
            }
            // Returning null makes AfterReceiveReply receive null as its correlation state.
            return null;
        }
    }
}
