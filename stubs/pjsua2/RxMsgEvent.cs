// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the body of a SIP event caused by a received message.
namespace pjsip
{
    public class RxMsgEvent
    {
        public SipRxData rdata { get; set; } = new SipRxData();
    }
}
