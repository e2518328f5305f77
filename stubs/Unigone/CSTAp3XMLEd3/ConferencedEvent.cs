// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: the Conferenced event (calls are joined).
namespace CSTAp3XMLEd3.Ed3
{
    public class ConferencedEvent
    {
        public string MonitorCrossRefID { get; set; }
    }
}
