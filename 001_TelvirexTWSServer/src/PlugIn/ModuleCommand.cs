namespace PlugIn
{
    /// <summary>A message of the PJSIP command socket, as JSON: {"Module":"SIP","Command":"...", ...}; Command routes it.</summary>
    public class ModuleCommand
    {
        public string Module { get; set; }

        public string Command { get; set; }
    }
}
