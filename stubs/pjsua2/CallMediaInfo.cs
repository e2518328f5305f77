// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: one media of a call, in its CallInfo.
namespace pjsip
{
    public class CallMediaInfo
    {
        public pjmedia_type type { get; set; }

        public pjsua_call_media_status status { get; set; }
    }
}
