// Stand-in for Unigone's Asn1RT (the ASN.1 runtime), namespace Unigone.Asn1RT.Type: an ASN.1 value; PrintableValue is its text.
namespace Unigone.Asn1RT.Type
{
    public class Asn1Type
    {
        public string PrintableValue { get; set; }
    }
}
