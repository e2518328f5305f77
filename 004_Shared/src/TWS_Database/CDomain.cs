namespace TWS_Database
{
    /// <summary>A domain (a site or a customer) of the server.</summary>
    public class CDomain
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        /// <summary>How the domain's CSTA phase I links read the PBX's values.</summary>
        public CProviderMonitor ProviderCSTA1_Monitor { get; set; } = new CProviderMonitor();
    }
}
