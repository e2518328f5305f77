using System.Threading;
using Telvirex.TWS.Server.TWS_GenericServices.Lib;
using TWS_Logger;

namespace TWS_Server_Console
{
    public static partial class Program
    {
        /// <summary>The polling manager: service checks and cleaning tasks (002). Its tasks' timers stop with the program.</summary>
        private static CPollingManager s_pollingManager;

#pragma warning disable CS0612 // CPollingManagerSvc is obsolete, but its loop holds the only media purge (DeleteDocuments, each minute)
        /// <summary>The media purge's loop and its thread.</summary>
        private static CPollingManagerSvc s_mediaPurge;
        private static Thread s_mediaPurgeThread;

        static partial void StartCleaning()
        {
            s_pollingManager = new CPollingManager();
            s_pollingManager.Start();
            s_mediaPurge = new CPollingManagerSvc();
            s_mediaPurgeThread = new Thread(s_mediaPurge.Start) { IsBackground = true, Name = "CPollingManagerSvc" };
            s_mediaPurgeThread.Start();
            CLogger.Info("Polling manager started: service checks and cleaning tasks (call log, stats, tokens, mails, presence, chat, media purge)");
        }

        static partial void StopCleaning()
        {
            s_mediaPurge.Stop();
            s_mediaPurgeThread.Interrupt(); // ends its minute's wait
            lock (CTask.Timers) { CTask.Timers.ForEach(t => t.Dispose()); CTask.Timers.Clear(); } // a stopped program's checks queued on the tasks' lock
        }
#pragma warning restore CS0612
    }
}
