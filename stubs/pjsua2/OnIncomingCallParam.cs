// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the argument of Account.onIncomingCall.
namespace pjsip
{
    public class OnIncomingCallParam
    {
        public int callId { get; set; }

        /// <summary>The INVITE as received.</summary>
        public SipRxData rdata { get; set; } = new SipRxData();
    }
}
