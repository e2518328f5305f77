namespace PlugIn
{
    /// <summary>Command "AnswerCall": answers the account's call Cid.</summary>
    public class AnswerCall : ModuleCommand
    {
        public string AccountId { get; set; }

        public string Cid { get; set; }
    }
}
