namespace PlugIn
{
    /// <summary>Command "InitAccount": the SIP account (UserName@Proxy, Password) that AccountId names from now on.</summary>
    public class InitAccount : ModuleCommand
    {
        public string AccountId { get; set; }

        public string userGuid { get; set; }

        public string UserName { get; set; }

        public string Proxy { get; set; }

        public string Password { get; set; }
    }
}
