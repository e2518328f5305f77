namespace PlugIn
{
    /// <summary>In-process query: is a file playing on the account's call cid.</summary>
    public class GetPlayState : ModuleCommand
    {
        public string AccountId { get; set; }

        public string cid { get; set; }
    }
}
