// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sip.Header: the Diversion header (RFC 5806), the call's last redirection.
namespace Unigone.SipAPI.Sip.Header
{
    public class Diversion : AddressParametersHeader
    {
        public Diversion(string value) : base(value)
        {
        }
    }
}
