// Stand-in for Unigone's CSTAp1V3 (the generated classes of CSTA phase I, ECMA-180), namespaces CSTA_device_identifiers,
// CSTA_call_connection_identifiers, CSTA_connection_states, CSTA_extension_types, CSTA_device_feature_types and CSTA_status_reporting:
// device and connection identifiers, connection lists, private data and device features. A CHOICE's IsX() is true when alternative X is set.
using System.Linq;
using Unigone.Asn1RT.Type;

namespace CSTAp1V3.CSTA_device_identifiers
{
    /// <summary>DeviceID ::= CHOICE { dialingNumber NumberDigits, deviceNumber INTEGER }.</summary>
    public class DeviceID : Asn1Type
    {
        public string DialingNumber { get; set; }

        public Asn1IntegerType DeviceNumber { get; set; } = new Asn1IntegerType();

        public bool IsDialingNumber() { return DialingNumber != null; }

        public bool IsDeviceNumber() { return !DeviceNumber.IsEmpty(); }
    }

    /// <summary>ExtendedDeviceID ::= CHOICE { deviceIdentifier DeviceID, implicitPublic NumberDigits, implicitPrivate NumberDigits, ... }.</summary>
    public class ExtendedDeviceID : Asn1Type
    {
        public DeviceID DeviceIdentifier { get; set; } = new DeviceID();

        public string ImplicitPublic { get; set; }

        public string ImplicitPrivate { get; set; }

        public bool IsDeviceIdentifier() { return !DeviceIdentifier.IsEmpty(); }

        public bool IsImplicitPublic() { return ImplicitPublic != null; }

        public bool IsImplicitPrivate() { return ImplicitPrivate != null; }
    }

    /// <summary>CallingDeviceID ::= CHOICE { deviceIdentifier ExtendedDeviceID, notKnown NULL }.</summary>
    public class CallingDeviceID : Asn1Type
    {
        public ExtendedDeviceID DeviceIdentifier { get; set; } = new ExtendedDeviceID();

        public bool IsDeviceIdentifier() { return !DeviceIdentifier.IsEmpty(); }
    }

    /// <summary>CalledDeviceID ::= CHOICE { deviceIdentifier ExtendedDeviceID, notKnown NULL }.</summary>
    public class CalledDeviceID : Asn1Type
    {
        public ExtendedDeviceID DeviceIdentifier { get; set; } = new ExtendedDeviceID();

        public bool IsDeviceIdentifier() { return !DeviceIdentifier.IsEmpty(); }
    }

    /// <summary>SubjectDeviceID ::= CHOICE { deviceIdentifier ExtendedDeviceID, notKnown NULL }.</summary>
    public class SubjectDeviceID : Asn1Type
    {
        public ExtendedDeviceID DeviceIdentifier { get; set; } = new ExtendedDeviceID();

        public bool IsDeviceIdentifier() { return !DeviceIdentifier.IsEmpty(); }
    }

    /// <summary>RedirectionDeviceID ::= CHOICE { numberdialed ExtendedDeviceID, restricted NULL, notKnown NULL, ... }.</summary>
    public class RedirectionDeviceID : Asn1Type
    {
        public ExtendedDeviceID Numberdialed { get; set; } = new ExtendedDeviceID();

        public bool IsNumberdialed() { return !Numberdialed.IsEmpty(); }
    }
}

namespace CSTAp1V3.CSTA_call_connection_identifiers
{
    using CSTAp1V3.CSTA_device_identifiers;

    /// <summary>ConnectionID ::= SEQUENCE { call CallID OPTIONAL, device CHOICE { staticID DeviceID, dynamicID OCTET STRING } OPTIONAL }.</summary>
    public class ConnectionID : Asn1Type
    {
        /// <summary>CallID ::= OCTET STRING; two call identifiers are equal when their octets are.</summary>
        public class _call : Asn1OctetStringType
        {
            public override bool Equals(object obj)
            {
                return obj is _call other && (ByteArrayValue == null ? other.ByteArrayValue == null
                    : other.ByteArrayValue != null && ByteArrayValue.SequenceEqual(other.ByteArrayValue));
            }

            public override int GetHashCode()
            {
                return HexStringValue?.GetHashCode() ?? 0;
            }
        }

        public class _device : Asn1Type
        {
            public DeviceID StaticID { get; set; } = new DeviceID();

            public byte[] DynamicID { get; set; }

            public bool IsStaticID() { return !StaticID.IsEmpty(); }
        }

        /// <summary>The octets of the call identifier (null when absent).</summary>
        public byte[] Call { get; set; }

        public _device Device { get; set; } = new _device();

        public _call call() { return new _call { ByteArrayValue = Call }; }

        public bool HasDevice() { return !Device.IsEmpty(); }
    }
}

namespace CSTAp1V3.CSTA_connection_states
{
    using CSTAp1V3.CSTA_call_connection_identifiers;
    using CSTAp1V3.CSTA_device_identifiers;

    /// <summary>ConnectionIDList ::= SEQUENCE OF ConnectionID.</summary>
    public class ConnectionIDList : Asn1SequenceOf<ConnectionIDList._element_>
    {
        public class _element_ : ConnectionID
        {
        }
    }

    /// <summary>CallInfo ::= SEQUENCE OF SEQUENCE { endpoint ConnectionID, staticEndpoint DeviceID OPTIONAL }.</summary>
    public class CallInfo : Asn1SequenceOf<CallInfo._element_>
    {
        public class _element_ : Asn1Type
        {
            public ConnectionID Endpoint { get; set; } = new ConnectionID();

            public DeviceID StaticEndpoint { get; set; } = new DeviceID();

            public bool HasStaticEndpoint() { return !StaticEndpoint.IsEmpty(); }
        }
    }

    /// <summary>ConnectionList ::= CHOICE { connections ConnectionIDList, callinformation CallInfo }.</summary>
    public class ConnectionList : Asn1Type
    {
        public ConnectionIDList Connections { get; set; } = new ConnectionIDList();

        public CallInfo Callinformation { get; set; } = new CallInfo();

        public bool IsConnections() { return !Connections.IsEmpty(); }

        public bool IsCallinformation() { return !Callinformation.IsEmpty(); }
    }

    /// <summary>EventCause ::= ENUMERATED: the numbers that the events' Cause holds.</summary>
    public enum EventCause
    {
    }
}

namespace CSTAp1V3.CSTA_extension_types
{
    /// <summary>CSTAPrivateData ::= SEQUENCE { manufacturer OBJECT IDENTIFIER, data CHOICE { string OCTET STRING, private ANY } }.</summary>
    public class CSTAPrivateData : Asn1Type
    {
        /// <summary>data ::= an open type: the vendor's encoded octets, also written as a byte array.</summary>
        public class _data : Asn1OpenType
        {
            [NotEncoded]
            public byte[] ByteArrayValue { get { return Data; } set { SetValue(value); } }
        }

        public Asn1ObjectIdentifierType ManufacturerValue { get; set; } = new Asn1ObjectIdentifierType();

        public _data Data { get; set; } = new _data();

        [NotEncoded]
        public int[] Manufacturer { get { return ManufacturerValue.IntArrayValue; } set { ManufacturerValue.IntArrayValue = value; } }
    }

    /// <summary>CSTACommonArguments ::= SEQUENCE { privateData SEQUENCE OF CSTAPrivateData OPTIONAL }.</summary>
    public class CSTACommonArguments : Asn1Type
    {
        public class _privateData : Asn1SequenceOf<_privateData._element_>
        {
            public class _element_ : CSTAPrivateData
            {
            }
        }

        public _privateData PrivateData { get; set; } = new _privateData();
    }
}

namespace CSTAp1V3.CSTA_device_feature_types
{
    using CSTAp1V3.CSTA_call_connection_identifiers;
    using CSTAp1V3.CSTA_device_identifiers;

    /// <summary>ConnectionDetails ::= CHOICE { activeCall ConnectionID, bothCalls SEQUENCE { activeCall, heldCall } }.</summary>
    public class ConnectionDetails : Asn1Type
    {
        public class _bothCalls : Asn1Type
        {
            public ConnectionID ActiveCall { get; set; } = new ConnectionID();

            public ConnectionID HeldCall { get; set; } = new ConnectionID();
        }

        public ConnectionID ActiveCall { get; set; } = new ConnectionID();

        public _bothCalls BothCalls { get; set; } = new _bothCalls();
    }

    /// <summary>DivertInfo ::= CHOICE { deflect SEQUENCE { callToBeDiverted, newDestination }, pickup SEQUENCE { callToBePickedUp, requestingDevice } }.</summary>
    public class DivertInfo : Asn1Type
    {
        public class _deflect : Asn1Type
        {
            public ConnectionID CallToBeDiverted { get; set; } = new ConnectionID();

            public CalledDeviceID NewDestination { get; set; } = new CalledDeviceID();
        }

        public class _pickup : Asn1Type
        {
            public ConnectionID CallToBePickedUp { get; set; } = new ConnectionID();

            public DeviceID RequestingDevice { get; set; } = new DeviceID();
        }

        public _deflect Deflect { get; set; } = new _deflect();

        public _pickup Pickup { get; set; } = new _pickup();
    }

    public enum ForwardingType
    {
        callForwardingImmediate = 0, callForwardingBusy = 2, callForwardingNoAnswer = 4, callForwardingBusyInternal = 6,
        callForwardingBusyExtended = 8, callForwardingNoAnswerInternal = 10, callForwardingNoAnswerExtended = 12,
        callForwardingImmediateInternal = 14, callForwardingImmediateExtended = 16,
    }

    /// <summary>ForwardParameter ::= SEQUENCE { forwardingType ForwardingType (an enumerated value), forwardDN NumberDigits OPTIONAL }.</summary>
    public class ForwardParameter : Asn1Type
    {
        public long ForwardingType { get; set; }

        public string ForwardDN { get; set; }
    }

    /// <summary>SetDeviceFeature ::= CHOICE { msgWaitingOn BOOLEAN, forward ForwardParameter, ... }.</summary>
    public class SetDeviceFeature : Asn1Type
    {
        public bool MsgWaitingOn { get; set; }

        public ForwardParameter Forward { get; set; } = new ForwardParameter();
    }

    /// <summary>QueryDeviceInformation ::= CHOICE { forward SEQUENCE OF ForwardParameter, agentState ENUMERATED, ... }.</summary>
    public class QueryDeviceInformation : Asn1Type
    {
        public class _forward : Asn1SequenceOf<ForwardParameter>
        {
        }

        public _forward Forward { get; set; } = new _forward();

        public Asn1EnumeratedType AgentStateValue { get; set; } = new Asn1EnumeratedType();

        [NotEncoded]
        public long AgentState { get { return AgentStateValue.Value; } set { AgentStateValue.Value = value; } }

        public bool IsForward() { return !Forward.IsEmpty(); }

        public bool IsAgentState() { return !AgentStateValue.IsEmpty(); }
    }
}

namespace CSTAp1V3.CSTA_status_reporting
{
    using CSTAp1V3.CSTA_call_connection_identifiers;

    /// <summary>SnapshotDeviceData ::= SEQUENCE OF SEQUENCE { callIdentifier ConnectionID, ... }.</summary>
    public class SnapshotDeviceData : Asn1SequenceOf<SnapshotDeviceData._element_>
    {
        public class _element_ : Asn1Type
        {
            public ConnectionID CallIdentifier { get; set; } = new ConnectionID();
        }
    }
}
