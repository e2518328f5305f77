// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the argument of Call.onCallRxOffer (an SDP offer in a re-INVITE; the stand-in's calls send none).
namespace pjsip
{
    public class OnCallRxOfferParam
    {
        public SdpSession offer { get; set; } = new SdpSession();

        public pjsip_status_code statusCode { get; set; }
    }
}
