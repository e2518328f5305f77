namespace PlugIn
{
    /// <summary>Command "ClearCall": hangs up the account's call Cid.</summary>
    public class ClearCall : ModuleCommand
    {
        public string AccountId { get; set; }

        public string Cid { get; set; }
    }
}
