namespace PlugIn
{
    /// <summary>The answer to a command (Init on connect, then one per command): Result "0" and Message "OK", or "KO".</summary>
    public class ModuleCommandResp : ModuleCommand
    {
        public string AccountId { get; set; }

        public string Result { get; set; }

        public string Message { get; set; }
    }
}
