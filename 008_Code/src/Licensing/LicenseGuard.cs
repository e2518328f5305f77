using TWS_Context;
using YjX67mq3cCbr4SC9UV;

namespace Licensing
{
    internal static partial class LicenseGuard
    {
        /// <summary>
        /// The guard's start, safe to call again: the first call (and one after the monitor thread ended) starts the guard and
        /// its one monitor thread; a later call re-reads the licence file of the current config folder and rebuilds the licences.
        /// </summary>
        public static void ariteo2K5()
        {
            lock (SyncRoot)
            {
                if (monitorThread == null || !monitorThread.IsAlive)
                {
                    Start();
                    return;
                }
                configFilePath = CContext.ConfigPath + System.IO.Path.DirectorySeparatorChar + Literals.mPL1auOhl4(912);
                config = null;
                Reload();
            }
        }
    }
}
