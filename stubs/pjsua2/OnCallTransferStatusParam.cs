// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the argument of Call.onCallTransferStatus: how the call the transferee made on this call's REFER goes.
namespace pjsip
{
    public class OnCallTransferStatusParam
    {
        public pjsip_status_code statusCode { get; set; }

        public bool finalNotify { get; set; }
    }
}
