// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: the Forwarding event (a device's forwarding changed).
namespace CSTAp3XMLEd3.Ed3
{
    public class ForwardingEvent
    {
        public string MonitorCrossRefID { get; set; }
    }
}
