namespace TWS_Database
{
    /// <summary>The configuration of a call recorder (its link is the Recorder service).</summary>
    public class CRecorderConfig
    {
        public string Guid { get; set; }
    }
}
