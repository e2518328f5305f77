namespace PlugIn
{
    /// <summary>Command "DivertCall": moves the account's call Cid to the number szTo.</summary>
    public class DivertCall : ModuleCommand
    {
        public string AccountId { get; set; }

        public string Cid { get; set; }

        public string szTo { get; set; }
    }
}
