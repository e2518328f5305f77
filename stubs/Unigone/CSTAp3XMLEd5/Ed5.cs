// Stand-in for Unigone's CSTAp3XMLEd5 (the generated classes of CSTA phase III XML, ECMA-323 edition 5): the few classes that the CTI
// part uses (namespaces CSTAp3XMLEd5.Ed5 and CSTAp3XMLEd5.PDUS) and the factory of their XML encoder (namespace CSTAp3XMLEd5).
using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;

namespace CSTAp3XMLEd5
{
    public static class CSTAp3XMLEd5Factory
    {
        public static IEncoder CreateEncoder() => new ExtendedXerEncoder();
    }
}

namespace CSTAp3XMLEd5.Ed5
{
    public class DeviceID : Asn1Type
    {
        public string Number { get; set; }
    }

    /// <summary>A device as the switch numbers it locally.</summary>
    public class LocalDeviceID : Asn1Type
    {
        public string Number { get; set; }
    }

    /// <summary>A connection (a call at a device): the call's id and the device.</summary>
    public class ConnectionID : Asn1Type
    {
        public ChoiceType Choice { get; set; } = new ChoiceType();

        public class ChoiceType : Asn1Type
        {
            public SequenceType Sequence { get; set; } = new SequenceType();
        }

        public class SequenceType : Asn1Type
        {
            public string CallID { get; set; }

            public LocalDeviceID DeviceID { get; set; } = new LocalDeviceID();
        }
    }

    public class DeviceIDList : Asn1Type
    {
        public _device_list Device_list { get; set; } = new _device_list();

        public class _device_list : Asn1SequenceOf<DeviceID>
        {
        }
    }

    public class DeflectCall : Asn1Type
    {
        public ConnectionID CallToBeDiverted { get; set; } = new ConnectionID();

        public DeviceIDList NewDestination { get; set; } = new DeviceIDList();
    }
}

namespace CSTAp3XMLEd5.PDUS
{
    /// <summary>
    /// Empty in this stub; the library's PDU is a CHOICE over the CSTA messages.
    /// </summary>
    public class PDU : Asn1Type
    {
    }
}
