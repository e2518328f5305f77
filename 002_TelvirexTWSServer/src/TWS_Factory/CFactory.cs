using System.Collections.Generic;
using System.Configuration;
using TWS_Context;

namespace TWS_Factory
{
    /// <summary>Makes the server's context for code that may run before the program's start: reads App.config as the start does.</summary>
    public static class CFactory
    {
        public static void Init()
        {
            if (CContext.Database != null) return;
            var settings = ConfigurationManager.AppSettings;
            var ports = new Dictionary<string, int>();
            foreach (string key in settings.AllKeys)
                if (key.StartsWith("Port.")) ports[key.Substring(5)] = int.Parse(settings[key]);
            CContext.Init(settings["DataPath"] ?? "TWS_Data", settings["ConfigPath"] ?? "TWS_Config", ports);
        }
    }
}
