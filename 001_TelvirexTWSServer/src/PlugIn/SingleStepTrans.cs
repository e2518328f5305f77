namespace PlugIn
{
    /// <summary>Command "SingleStepTrans": transfers the account's call cid to the number szto.</summary>
    public class SingleStepTrans : ModuleCommand
    {
        public string AccountId { get; set; }

        public string cid { get; set; }

        public string szto { get; set; }
    }
}
