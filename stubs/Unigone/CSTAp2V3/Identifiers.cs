// Stand-in for Unigone's CSTAp2V3 (the generated classes of CSTA phase II, ECMA-218), namespaces CSTA_device_identifiers,
// CSTA_call_connection_identifiers, CSTA_connection_states, CSTA_extension_types, CSTA_device_feature_types:
// device and connection identifiers, connection lists, private data and device features. A CHOICE's IsX() is true when alternative X is set.
using System.Linq;
using Unigone.Asn1RT.Type;

namespace CSTAp2V3.CSTA_device_identifiers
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

namespace CSTAp2V3.CSTA_call_connection_identifiers
{
    using CSTAp2V3.CSTA_device_identifiers;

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

        public _device device() { return Device; }

        public bool HasCall() { return Call != null; }

        public bool HasDevice() { return !Device.IsEmpty(); }
    }
}

namespace CSTAp2V3.CSTA_connection_states
{
    using CSTAp2V3.CSTA_call_connection_identifiers;
    using CSTAp2V3.CSTA_device_identifiers;

    /// <summary>ConnectionList ::= SEQUENCE OF CHOICE { newConnectionOnly, deviceIDOnly, newConnectionAndDeviceID, newAndOldConnections,
    /// deviceIDAndOldConnection, allInformation }.</summary>
    public class ConnectionList : Asn1SequenceOf<ConnectionList._element_>
    {
        public class _element_ : Asn1Type
        {
            public class _newConnectionAndDeviceID : Asn1Type
            {
                public ConnectionID NewConnection { get; set; } = new ConnectionID();

                public DeviceID DeviceID { get; set; } = new DeviceID();
            }

            public class _newAndOldConnections : Asn1Type
            {
                public ConnectionID NewConnection { get; set; } = new ConnectionID();
            }

            public class _deviceIDAndOldConnection : Asn1Type
            {
                public DeviceID DeviceID { get; set; } = new DeviceID();
            }

            public class _allInformation : Asn1Type
            {
                public ConnectionID NewConnection { get; set; } = new ConnectionID();

                public DeviceID DeviceID { get; set; } = new DeviceID();
            }

            public ConnectionID NewConnectionOnly { get; set; } = new ConnectionID();

            public DeviceID DeviceIDOnly { get; set; } = new DeviceID();

            public _newConnectionAndDeviceID NewConnectionAndDeviceID { get; set; } = new _newConnectionAndDeviceID();

            public _newAndOldConnections NewAndOldConnections { get; set; } = new _newAndOldConnections();

            public _deviceIDAndOldConnection DeviceIDAndOldConnection { get; set; } = new _deviceIDAndOldConnection();

            public _allInformation AllInformation { get; set; } = new _allInformation();

            public bool IsNewConnectionOnly() { return !NewConnectionOnly.IsEmpty(); }

            public bool IsDeviceIDOnly() { return !DeviceIDOnly.IsEmpty(); }

            public bool IsNewConnectionAndDeviceID() { return !NewConnectionAndDeviceID.IsEmpty(); }

            public bool IsNewAndOldConnections() { return !NewAndOldConnections.IsEmpty(); }

            public bool IsDeviceIDAndOldConnection() { return !DeviceIDAndOldConnection.IsEmpty(); }

            public bool IsAllInformation() { return !AllInformation.IsEmpty(); }
        }
    }

    /// <summary>EventCause ::= ENUMERATED: the numbers that the events' Cause holds.</summary>
    public enum EventCause
    {
    }
}

namespace CSTAp2V3.CSTA_extension_types
{
    using CSTAp2V3.CSTA_device_identifiers;

    /// <summary>CSTAPrivateData ::= CHOICE { open (the vendor's octets), alcatel SEQUENCE { id OBJECT IDENTIFIER, type (the object that id names) } }.</summary>
    public class CSTAPrivateData : Asn1Type
    {
        public class _alcatel : Asn1Type
        {
            public Asn1ObjectIdentifierType IdValue { get; set; } = new Asn1ObjectIdentifierType();

            public Asn1Type Type_ { get; set; }

            [NotEncoded]
            public int[] Id { get { return IdValue.IntArrayValue; } set { IdValue.IntArrayValue = value; } }
        }

        public Asn1OctetStringType Open { get; set; } = new Asn1OctetStringType();

        public _alcatel Alcatel { get; set; } = new _alcatel();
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

        public bool HasPrivateData() { return !PrivateData.IsEmpty(); }
    }

    /// <summary>The Alcatel private operation that sets a device's message waiting lamp, sent in an escape service's private data.</summary>
    public class SetMessageWaitingIndicator : Asn1Type
    {
        public class _setMessageWaitingIndicatorArgument : Asn1Type
        {
            public DeviceID Device { get; set; } = new DeviceID();

            public bool MessageWaitingOn { get; set; }
        }

        public _setMessageWaitingIndicatorArgument SetMessageWaitingIndicatorArgument { get; set; } = new _setMessageWaitingIndicatorArgument();
    }

    public class setMessageWaitingIndicator_object
    {
        /// <summary>The object identifier that names the operation in the private data.</summary>
        public static readonly Asn1ObjectIdentifierType id = new Asn1ObjectIdentifierType { IntArrayValue = new[] { 1, 3, 12, 2, 1006, 53, 1 } };
    }
}

namespace CSTAp2V3.CSTA_device_feature_types
{
    using CSTAp2V3.CSTA_call_connection_identifiers;
    using CSTAp2V3.CSTA_device_identifiers;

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

    /// <summary>ForwardParameter ::= SEQUENCE { forwardingType ForwardingType (an enumerated value), forwardDN NumberDigits OPTIONAL }.</summary>
    public class ForwardParameter : Asn1Type
    {
        public long ForwardingType { get; set; }

        public string ForwardDN { get; set; }
    }

    /// <summary>SetDeviceFeature ::= CHOICE { msgWaitingOn BOOLEAN, forward ForwardParameter, requestedAgentState, ... }.</summary>
    public class SetDeviceFeature : Asn1Type
    {
        /// <summary>AgentParameter ::= CHOICE { agentLoggedIn, agentLoggedOut, agentNotReady, agentReady, agentBusy, agentWorkingAfterCall }.</summary>
        public class _requestedAgentState : Asn1Type
        {
            public class _agentLoggedIn : Asn1Type
            {
                public byte[] AgentID { get; set; }

                public DeviceID Group { get; set; } = new DeviceID();

                public byte[] Password { get; set; }
            }

            public class _agentLoggedOut : Asn1Type
            {
                public byte[] AgentID { get; set; }

                public byte[] Password { get; set; }
            }

            public _agentLoggedIn AgentLoggedIn { get; set; } = new _agentLoggedIn();

            public _agentLoggedOut AgentLoggedOut { get; set; } = new _agentLoggedOut();

            private Asn1NullType m_notReady = new Asn1NullType(), m_ready = new Asn1NullType(), m_busy = new Asn1NullType(), m_workingAfterCall = new Asn1NullType();

            /// <summary>A NULL alternative is chosen by setting it, to null too, as the generated classes let the CTI part write it
            /// (RequestedAgentState.AgentReady = null).</summary>
            public Asn1NullType AgentNotReady { get { return m_notReady; } set { m_notReady = value ?? Chosen(); } }

            public Asn1NullType AgentReady { get { return m_ready; } set { m_ready = value ?? Chosen(); } }

            public Asn1NullType AgentBusy { get { return m_busy; } set { m_busy = value ?? Chosen(); } }

            public Asn1NullType AgentWorkingAfterCall { get { return m_workingAfterCall; } set { m_workingAfterCall = value ?? Chosen(); } }

            private static Asn1NullType Chosen()
            {
                var chosen = new Asn1NullType();
                chosen.SetValue();
                return chosen;
            }
        }

        public bool MsgWaitingOn { get; set; }

        public ForwardParameter Forward { get; set; } = new ForwardParameter();

        public _requestedAgentState RequestedAgentState { get; set; } = new _requestedAgentState();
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
