using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.SIP;
using TWS_Context;
using TWS_Logger;

namespace TWS_Server_Console
{
    public static partial class Program
    {
        /// <summary>The program's one event hub: every service hands it its events, which go to the clients of the event port (Port.JSON).</summary>
        public static CGenericEventProvider EventProvider { get; private set; }

        /// <summary>Starts the event hub, then the PJSIP service (001): its JSON command socket (Port.TWS_PJSIPServices) and the SIP engine (LocalSIPPort).</summary>
        static partial void StartPjSip()
        {
            EventProvider = new CGenericEventProvider();
            EventProvider.Start();
            PJSIPService.Instance.Start(EventProvider);
            CLogger.Info("PJSIP service started: commands on port {0}", CContext.Ports["TWS_PJSIPServices"]);
        }

        static partial void StopPjSip()
        {
            PJSIPService.Instance.Stop();
            EventProvider?.Stop();
            EventProvider = null;
        }
    }
}
