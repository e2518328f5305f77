namespace PlugIn
{
    /// <summary>In-process query of an account's calls.</summary>
    public class GetCCo : ModuleCommand
    {
        public string AccountId { get; set; }
    }
}
