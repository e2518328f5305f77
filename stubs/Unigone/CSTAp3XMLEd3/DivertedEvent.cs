// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: the Diverted event (a call leaves a device for another).
namespace CSTAp3XMLEd3.Ed3
{
    public class DivertedEvent
    {
        public string MonitorCrossRefID { get; set; }
    }
}
