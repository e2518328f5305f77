using System.IO;
using TWS_Context;
using TWS_Logger;

namespace TWS_Server_Console
{
    public static partial class Program
    {
        // The shared part (004_Shared, 005_TWSGenericClass) runs no service of its own: its classes serve the other parts' calls.
        static partial void StartShared()
        {
            CLogger.Info("Shared classes ready: call-log export templates read from {0}", Path.Combine(CContext.ConfigPath, "ExportTemplate"));
        }
    }
}
