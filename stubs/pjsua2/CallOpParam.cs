// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the options of a call operation (answer, hangup, xfer, makeCall).
namespace pjsip
{
    public class CallOpParam
    {
        public CallOpParam(bool useDefaultCallSetting = false)
        {
        }

        public pjsip_status_code statusCode { get; set; }
    }
}
