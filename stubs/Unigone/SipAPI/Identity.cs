// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sip.Header: the Identity header, read as an address.
namespace Unigone.SipAPI.Sip.Header
{
    public class Identity : AddressParametersHeader
    {
        public Identity(string value) : base(value)
        {
        }
    }
}
