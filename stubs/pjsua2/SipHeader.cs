// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: one SIP header added to the requests of an account.
namespace pjsip
{
    public class SipHeader
    {
        public string hName { get; set; }

        public string hValue { get; set; }
    }
}
