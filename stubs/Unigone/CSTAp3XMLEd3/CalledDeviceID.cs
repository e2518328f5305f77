// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: the called device of a call.
namespace CSTAp3XMLEd3.Ed3
{
    public class CalledDeviceID
    {
        public ChoiceType Choice { get; set; } = new ChoiceType();

        public class ChoiceType
        {
            public DeviceID DeviceIdentifier { get; set; } = new DeviceID();
        }
    }
}
