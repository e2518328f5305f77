// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: an account's NAT settings.
namespace pjsip
{
    public class AccountNatConfig
    {
        public int sdpNatRewriteUse { get; set; }
    }
}
