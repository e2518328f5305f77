// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: one forwarding of a device: its type (ESCFW value), whether it is on, and where it goes.
namespace CSTAp3XMLEd3.Ed3
{
    public class ForwardListItem
    {
        public long ForwardingType { get; set; }

        public bool ForwardStatus { get; set; }

        public DeviceID ForwardDN { get; set; } = new DeviceID();
    }
}
