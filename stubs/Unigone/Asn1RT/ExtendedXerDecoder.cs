// Stand-in for Unigone's Asn1RT (the ASN.1 runtime), namespace Unigone.Asn1RT: the decoder of ASN.1 values in extended XER (XML)
// form. The SIP monitor only declares one; the stand-in has no member.
namespace Unigone.Asn1RT
{
    public class ExtendedXerDecoder
    {
    }
}
