// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: the Out Of Service event (a device stops working; Cause tells why).
namespace CSTAp3XMLEd3.Ed3
{
    public class OutOfServiceEvent
    {
        public string MonitorCrossRefID { get; set; }

        public int Cause { get; set; }
    }
}
