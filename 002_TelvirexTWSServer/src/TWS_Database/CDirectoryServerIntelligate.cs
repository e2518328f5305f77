namespace TWS_Database
{
    /// <summary>A directory server of the Intelligate kind (its link is the Atns service).</summary>
    public class CDirectoryServerIntelligate
    {
        public string Guid { get; set; }
    }
}
