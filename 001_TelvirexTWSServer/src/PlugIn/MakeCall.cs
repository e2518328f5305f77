namespace PlugIn
{
    /// <summary>Command "MakeCall": the account calls Number; resa_id names the call in its events.</summary>
    public class MakeCall : ModuleCommand
    {
        public string AccountId { get; set; }

        public string Number { get; set; }

        public string resa_id { get; set; }
    }
}
