// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.PDUS: a CSTA PDU, a service answer or an event.
namespace CSTAp3XMLEd3.PDUS
{
    public class PDU
    {
        public ServiceResponsePDU Response { get; set; }

        public EventPDU Event { get; set; }

        public bool IsResponse()
        {
            return Response != null;
        }

        public bool IsEvent()
        {
            return Event != null;
        }
    }
}
