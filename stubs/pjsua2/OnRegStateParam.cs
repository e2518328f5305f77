// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the argument of Account.onRegState.
namespace pjsip
{
    public class OnRegStateParam
    {
        public pjsip_status_code code { get; set; }
    }
}
