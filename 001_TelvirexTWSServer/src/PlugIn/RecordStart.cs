namespace PlugIn
{
    /// <summary>Command "RecordStart": records the account's call Cid into the WAV file FileName.</summary>
    public class RecordStart : ModuleCommand
    {
        public string AccountId { get; set; }

        public string Cid { get; set; }

        public string FileName { get; set; }
    }
}
