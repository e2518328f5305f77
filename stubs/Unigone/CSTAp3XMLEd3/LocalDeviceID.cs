// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: a device as the switch numbers it locally.
namespace CSTAp3XMLEd3.Ed3
{
    public class LocalDeviceID
    {
        public int TypeOfNumber { get; set; }

        public string Number { get; set; }
    }
}
