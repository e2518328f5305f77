namespace PlugIn
{
    /// <summary>Command "PlayFileSendStart": plays the WAV file FileName on the account's call cid, once or in a loop.</summary>
    public class PlayFileSendStart : ModuleCommand
    {
        public string AccountId { get; set; }

        public string cid { get; set; }

        public string FileName { get; set; }

        public bool Loop { get; set; }
    }
}
