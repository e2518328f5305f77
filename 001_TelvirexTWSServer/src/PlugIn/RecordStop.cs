namespace PlugIn
{
    /// <summary>Command "RecordStop": ends the recording of the account's call Cid.</summary>
    public class RecordStop : ModuleCommand
    {
        public string AccountId { get; set; }

        public string Cid { get; set; }
    }
}
