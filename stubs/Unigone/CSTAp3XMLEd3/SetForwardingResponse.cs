// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: the answer to a Set Forwarding; the stand-in gives it the device's forwardings as set, as the SIP monitor reads them.
namespace CSTAp3XMLEd3.Ed3
{
    public class SetForwardingResponse : GetForwardingResponse
    {
    }
}
