namespace TWS_Database
{
    /// <summary>SIP settings of a device.</summary>
    public class CSipConfiguration
    {
        /// <summary>The server monitors the SIP device (its calls are logged by the server).</summary>
        public bool IsMonitoredByServer { get; set; }
    }
}
