namespace PlugIn
{
    /// <summary>Command "Register": registers the account at its proxy.</summary>
    public class Register : ModuleCommand
    {
        public string AccountId { get; set; }
    }
}
