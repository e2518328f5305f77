using System.Collections.Generic;
using System.IO;

namespace TWS_Context
{
    /// <summary>The server's context: data and config folders, ports, the database and the controllers.</summary>
    public static partial class CContext
    {
        public static string DataPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static Dictionary<string, int> Ports { get; } = new Dictionary<string, int>();
        public static CDatabase Database { get; private set; }

        /// <summary>Taken by each opening of the program's HTTP hosts: Mono's WCF keeps its HTTP listeners in one table that two opens
        /// at the same time break.</summary>
        public static readonly object HttpHostsLock = new object();

        public static void Init(string dataPath, string configPath, IDictionary<string, int> ports)
        {
            DataPath = Path.GetFullPath(dataPath);
            ConfigPath = Path.GetFullPath(configPath);
            Directory.CreateDirectory(DataPath);
            Directory.CreateDirectory(ConfigPath);
            Ports.Clear();
            foreach (var port in ports) Ports[port.Key] = port.Value;
            Database?.Dispose();
            Database = new CDatabase(Path.Combine(DataPath, "TWS.db"));
        }

        /// <summary>The product's controllers; each controller file adds its member to this class.</summary>
        public static partial class Controllers
        {
        }
    }
}
