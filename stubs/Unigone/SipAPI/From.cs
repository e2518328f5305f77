// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sip.Header: the From header.
namespace Unigone.SipAPI.Sip.Header
{
    public class From : AddressParametersHeader
    {
        public From(string value) : base(value)
        {
        }
    }
}
