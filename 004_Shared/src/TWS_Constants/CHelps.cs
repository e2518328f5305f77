namespace TWS_Constants
{
    /// <summary>The product's helpers (HTTP calls, server name, password decoding). A member that needs an assembly
    /// the shared files do not reference sits in a slice in the part that calls it (CHelps.&lt;Member&gt;.cs).</summary>
    public static partial class CHelps
    {
        private static string s_serverName;

        /// <summary>A password as stored (UTF-8 text in Base64) in clear; null or empty stays so.</summary>
        public static string Uncrypt(this string crypted)
        {
            return string.IsNullOrEmpty(crypted) ? crypted : System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(crypted));
        }

        /// <summary>This server's host name, read once.</summary>
        public static string GetServerNameCached()
        {
            return s_serverName ?? (s_serverName = System.Net.Dns.GetHostName());
        }
    }
}
