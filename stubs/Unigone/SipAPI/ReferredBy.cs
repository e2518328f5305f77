// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sip.Header: the Referred-By header of a transferred call.
namespace Unigone.SipAPI.Sip.Header
{
    public class ReferredBy : AddressParametersHeader
    {
        public ReferredBy(string value) : base(value)
        {
        }
    }
}
