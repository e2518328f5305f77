// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: the Held event (a call is put on hold).
namespace CSTAp3XMLEd3.Ed3
{
    public class HeldEvent
    {
        public string MonitorCrossRefID { get; set; }
    }
}
