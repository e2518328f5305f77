using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Xml;
using TWS_Context;
using TWS_Logger;
using TWS_ToolkitWebSvc;

namespace TWS_Server_Console
{
    public static partial class Program
    {
        /// <summary>The toolkit web service (009) and its host.</summary>
        public static CToolkitWebSvc Toolkit { get; private set; }

        private static WebServiceHost s_toolkitHost;

        /// <summary>After the monitors (they are in CToolkitWebSvc.Monitors): the toolkit web service at http://host:Port.Toolkit/Toolkit/,
        /// each operation a GET with its parameters in the query string (TWS_SetAllForwards, TWS_AgentLogin and TWS_AgentLogout: POST, their parameters wrapped in the body).</summary>
        static partial void StartToolkit()
        {
            Toolkit = new CToolkitWebSvc(EventProvider);
            var address = new Uri($"http://localhost:{CContext.Ports["Toolkit"]}/Toolkit/");
            s_toolkitHost = new WebServiceHost(Toolkit, address);
            s_toolkitHost.AddServiceEndpoint(typeof(IToolkitWebSvc), new WebHttpBinding(), "")
                .Behaviors.Add(new CToolkitWebHttpBehavior { DefaultBodyStyle = WebMessageBodyStyle.WrappedRequest });
            lock (CContext.HttpHostsLock) s_toolkitHost.Open();
            CLogger.Info("Toolkit web service started: {0}", address);
        }

        static partial void StopToolkit()
        {
            s_toolkitHost?.Close();
            s_toolkitHost = null;
            Toolkit = null;
        }

        /// <summary>Mono's WebHttpBehavior reads a single parameter from a wrapped request body: a POST with several body
        /// parameters (TWS_SetAllForwards) gets a formatter that reads them all.</summary>
        private class CToolkitWebHttpBehavior : WebHttpBehavior
        {
            protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operation, ServiceEndpoint endpoint)
            {
                return operation.Behaviors.Find<WebInvokeAttribute>()?.Method == "POST" && operation.Messages[0].Body.Parts.Count > 1
                    ? new CWrappedRequestFormatter(operation.Messages[0].Body)
                    : base.GetRequestDispatchFormatter(operation, endpoint);
            }
        }

        /// <summary>Reads each parameter of a wrapped request body: XML, the elements in the operation's wrapper element;
        /// JSON, the members of the body's object.</summary>
        private class CWrappedRequestFormatter : IDispatchMessageFormatter
        {
            private readonly MessageBodyDescription m_body;

            public CWrappedRequestFormatter(MessageBodyDescription body)
            {
                m_body = body;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                object format;
                bool json = message.Properties.TryGetValue(WebBodyFormatMessageProperty.Name, out format) && ((WebBodyFormatMessageProperty)format).Format == WebContentFormat.Json;
                using (XmlDictionaryReader reader = message.GetReaderAtBodyContents())
                {
                    reader.ReadStartElement(json ? "root" : m_body.WrapperName, json ? "" : m_body.WrapperNamespace);
                    while (reader.MoveToContent() == XmlNodeType.Element)
                    {
                        MessagePartDescription part = m_body.Parts.FirstOrDefault(p => p.Name == reader.LocalName);
                        if (part == null)
                        {
                            reader.Skip();
                            continue;
                        }

                        XmlObjectSerializer serializer = json ? new DataContractJsonSerializer(part.Type, part.Name) : (XmlObjectSerializer)new DataContractSerializer(part.Type, part.Name, part.Namespace);
                        parameters[part.Index] = serializer.ReadObject(reader, false);
                    }
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                throw new NotSupportedException("a request formatter");
            }
        }
    }
}
