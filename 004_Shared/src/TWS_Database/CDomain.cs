namespace TWS_Database
{
    /// <summary>A domain (a site or a customer) of the server.</summary>
    public class CDomain
    {
        public string Guid { get; set; }
        public string Name { get; set; }
    }
}
