// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the body of a SIP event caused by a sent message.
namespace pjsip
{
    public class TxMsgEvent
    {
        public SipTxData tdata { get; set; } = new SipTxData();
    }
}
