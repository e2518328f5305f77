// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: a connection (a call at a device): the call's id and the device.
namespace CSTAp3XMLEd3.Ed3
{
    public class ConnectionID
    {
        public ChoiceType Choice { get; set; } = new ChoiceType();

        public class ChoiceType
        {
            public SequenceType Sequence { get; set; } = new SequenceType();

            public LocalDeviceID DeviceID { get; set; } = new LocalDeviceID();
        }

        public class SequenceType
        {
            public string CallID { get; set; }

            /// <summary>The device of the connection (the form the SIP Device reads).</summary>
            public LocalDeviceID DeviceID { get; set; } = new LocalDeviceID();
        }
    }
}
