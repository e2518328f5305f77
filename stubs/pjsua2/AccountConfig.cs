// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the configuration an account is created with.
namespace pjsip
{
    public class AccountConfig
    {
        /// <summary>The account's address, sip:user@domain; calls to that user reach the account once it is registered.</summary>
        public string idUri { get; set; } = "";

        public AccountRegConfig regConfig { get; set; } = new AccountRegConfig();

        public AccountSipConfig sipConfig { get; set; } = new AccountSipConfig();

        public AccountNatConfig natConfig { get; set; } = new AccountNatConfig();
    }
}
