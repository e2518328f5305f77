// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: the device a call was last redirected from, or not known.
namespace CSTAp3XMLEd3.Ed3
{
    public class RedirectionDeviceID
    {
        public ChoiceType Choice { get; set; } = new ChoiceType();

        public class ChoiceType
        {
            public Empty_derivations NotKnown { get; set; } = new Empty_derivations();

            /// <summary>The number the call was redirected from, when known (the choice then is NumberDialed).</summary>
            public DeviceID NumberDialed { get; set; }

            public bool IsNumberDialed()
            {
                return NumberDialed != null;
            }
        }
    }
}
