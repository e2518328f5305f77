using System;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceModel;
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
        /// each operation a GET with its parameters in the query string (TWS_SetAllForwards: POST, its parameters wrapped in the body).</summary>
        static partial void StartToolkit()
        {
            Toolkit = new CToolkitWebSvc(EventProvider);
            var address = new Uri($"http://localhost:{CContext.Ports["Toolkit"]}/Toolkit/");
            s_toolkitHost = new WebServiceHost(Toolkit, address);
            s_toolkitHost.AddServiceEndpoint(typeof(IToolkitWebSvc), new WebHttpBinding(), "")
                .Behaviors.Add(new WebHttpBehavior { DefaultBodyStyle = WebMessageBodyStyle.WrappedRequest });
            s_toolkitHost.Open();
            CLogger.Info("Toolkit web service started: {0}", address);
        }

        static partial void StopToolkit()
        {
            s_toolkitHost?.Close();
            s_toolkitHost = null;
            Toolkit = null;
        }
    }
}
