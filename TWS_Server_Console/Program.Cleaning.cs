using Telvirex.TWS.Server.TWS_GenericServices.Lib;
using TWS_Logger;

namespace TWS_Server_Console
{
    public static partial class Program
    {
        /// <summary>The polling manager: service checks and cleaning tasks (002). Its timers cannot be stopped.</summary>
        private static CPollingManager s_pollingManager;

        static partial void StartCleaning()
        {
            s_pollingManager = new CPollingManager();
            s_pollingManager.Start();
            CLogger.Info("Polling manager started: service checks and cleaning tasks (call log, stats, tokens, mails, presence, chat)");
        }
    }
}
