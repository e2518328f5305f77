namespace TWS_Constants
{
    /// <summary>The product's helpers (HTTP calls, server name, password decoding). A member that needs an assembly
    /// the shared files do not reference sits in a slice in the part that calls it (CHelps.&lt;Member&gt;.cs).</summary>
    public static partial class CHelps
    {
        private static string s_serverName;

        /// <summary>This server's host name, read once.</summary>
        public static string GetServerNameCached()
        {
            return s_serverName ?? (s_serverName = System.Net.Dns.GetHostName());
        }
    }
}
