namespace TWS_Database
{
    /// <summary>A directory server of the A5000 kind (its link is the Browser service).</summary>
    public class CDirectoryServerA5000
    {
        public string Guid { get; set; }
    }
}
