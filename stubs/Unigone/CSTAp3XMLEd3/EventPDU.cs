// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.PDUS: a CSTA event PDU; each event it can carry is there to fill.
using CSTAp3XMLEd3.Ed3;

namespace CSTAp3XMLEd3.PDUS
{
    public class EventPDU
    {
        public DeliveredEvent DeliveredEvent { get; set; } = new DeliveredEvent();

        public ConnectionClearedEvent ConnectionClearedEvent { get; set; } = new ConnectionClearedEvent();
    }
}
