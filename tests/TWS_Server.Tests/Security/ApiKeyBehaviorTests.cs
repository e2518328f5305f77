/*
 * Hosts a one-method WCF echo service over basic HTTP on a free loopback port and calls it through
 * a channel factory carrying CDynamicApiKeyEndpointBehavior. The service returns the API-key
 * header of the incoming HTTP request. The test expects that value to equal the one CApiKey stored
 * after the call, so the behaviour must both create the key and store it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_SecurityController;
using Xunit;

namespace TWS_Server.Tests
{
    /// <summary>A WCF client with the dynamic API-key behaviour sends a fresh, stored API key in the API-key header.</summary>
    public class ApiKeyBehaviorTests
    {
        [ServiceContract]
        public interface IHeaderEcho
        {
            [OperationContract]
            string ApiKey();
        }

        public class CHeaderEcho : IHeaderEcho
        {
            /// <summary>
            /// Under BasicHttpBinding the HTTP request is exposed as a HttpRequestMessageProperty,
            /// whose header collection gives null when the header is absent.
            /// </summary>
            public string ApiKey() => ((HttpRequestMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpRequestMessageProperty.Name]).Headers[CProtocols.HEADER_NAME_API_KEY];
        }

        [Fact]
        public void ClientCall_CarriesANewApiKeyInTheHeader()
        {
            TestContext.Fresh();
            // Port 0 lets the OS pick a free port, and the listener is stopped at once so
            // ServiceHost can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/echo";
            listener.Stop();
            var host = new ServiceHost(typeof(CHeaderEcho), new Uri(url));
            host.AddServiceEndpoint(typeof(IHeaderEcho), new BasicHttpBinding(), "");
            host.Open();
            var factory = new ChannelFactory<IHeaderEcho>(new BasicHttpBinding(), new EndpointAddress(url));
            factory.Endpoint.EndpointBehaviors.Add(new CDynamicApiKeyEndpointBehavior());
            try
            {
                string sent = factory.CreateChannel().ApiKey();

                Assert.Equal(CContext.Database.Queryable<CApiKey>().Single().Key, sent);
            }
            finally
            {
                // Abort, unlike Close, does not throw on a faulted channel, so an exception from
                // cleanup cannot hide the assertion's failure.
                factory.Abort();
                host.Close();
            }
        }
    }
}
