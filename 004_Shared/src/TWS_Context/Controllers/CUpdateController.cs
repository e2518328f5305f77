using System;
using TWS_Constants;
using TWS_Logger;

namespace TWS_Context
{
    public static partial class CContext
    {
        public static partial class Controllers
        {
            public static CUpdateController Update { get; } = new CUpdateController();
        }
    }

    /// <summary>Signals to the services that something they use was updated (they reload it).</summary>
    public class CUpdateController
    {
        /// <summary>Raised for each signal: what, the guid of what changed, and whether it is forced.</summary>
        public event Action<EUpdateWhat, string, bool> Signaled;

        public void SignalUpdate(EUpdateWhat what, string guid = null, bool force = false)
        {
            CLogger.Info("Update signalled: {0} {1} (force {2})", what, guid, force);
            Signaled?.Invoke(what, guid, force);
        }
    }
}
