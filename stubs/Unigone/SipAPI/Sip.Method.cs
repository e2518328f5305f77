// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sip.Method: the names of the SIP methods.
namespace Unigone.SipAPI.Sip.Method
{
    public class SIPMethod
    {
        public const string ACK = "ACK";
        public const string BYE = "BYE";
        public const string INFO = "INFO";
        public const string INVITE = "INVITE";
        public const string NOTIFY = "NOTIFY";
        public const string SUBSCRIBE = "SUBSCRIBE";

        protected SIPMethod()
        {
        }
    }
}
