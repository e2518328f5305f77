// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: a device's number and its type.
namespace CSTAp3XMLEd3.Ed3
{
    public class DeviceID
    {
        public int TypeOfNumber { get; set; }

        public string Number { get; set; }
    }
}
