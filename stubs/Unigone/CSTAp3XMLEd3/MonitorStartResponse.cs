// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: the answer to a Monitor Start: the monitor's cross reference id.
namespace CSTAp3XMLEd3.Ed3
{
    public class MonitorStartResponse
    {
        public Unigone.Asn1RT.Type.Asn1Type MonitorCrossRefID { get; set; } = new Unigone.Asn1RT.Type.Asn1Type();

        public Unigone.Asn1RT.Type.Asn1Type monitorCrossRefID()
        {
            return MonitorCrossRefID;
        }
    }
}
