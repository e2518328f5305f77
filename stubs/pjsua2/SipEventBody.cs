// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the message a SIP event carries.
namespace pjsip
{
    public class SipEventBody
    {
        public RxMsgEvent rxMsg { get; set; } = new RxMsgEvent();

        public TxMsgEvent txMsg { get; set; } = new TxMsgEvent();
    }
}
