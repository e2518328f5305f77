namespace TWS_Database
{
    /// <summary>A link to the Telenor operator (the Telenor service).</summary>
    public class CTelenorLink
    {
        public string Guid { get; set; }
    }
}
