namespace TWS_Database
{
    /// <summary>SIP settings of a device.</summary>
    public class CSipConfiguration
    {
        /// <summary>The server monitors the SIP device (its calls are logged by the server).</summary>
        public bool IsMonitoredByServer { get; set; }
        /// <summary>The registrar / proxy the device's SIP account registers with: host (or host:port) and port.</summary>
        public string Proxy { get; set; }
        public int ProxyPort { get; set; }
        /// <summary>The SIP account (empty: the device's number) and its password (stored encrypted, CHelps.Uncrypt).</summary>
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
