// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the argument of Call.onDtmfDigit: one digit the remote party sent.
namespace pjsip
{
    public class OnDtmfDigitParam
    {
        public pjsua_dtmf_method method { get; set; }

        public string digit { get; set; }

        public uint duration { get; set; }
    }
}
