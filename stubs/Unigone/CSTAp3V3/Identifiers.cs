// Stand-in for Unigone's CSTAp3V3 (the generated classes of CSTA phase III, ECMA-285, BER): connection and device identifiers, call
// linkage, connection lists, event causes, extensions and private data; namespaces CSTAp3V3.CSTA_call_connection_identifiers,
// CSTAp3V3.CSTA_device_identifiers, CSTAp3V3.CSTA_call_control, CSTAp3V3.CSTA_connection_states, CSTAp3V3.CSTA_extension_types.
using System.Linq;
using Unigone.Asn1RT.Type;

namespace CSTAp3V3.CSTA_call_connection_identifiers
{
    using CSTAp3V3.CSTA_device_identifiers;

    /// <summary>CallID ::= OCTET STRING; two call ids are equal when their bytes are.</summary>
    public class CallID : Asn1OctetStringType
    {
        public override bool Equals(object obj)
        {
            return obj is CallID other && (ByteArrayValue == null ? other.ByteArrayValue == null
                : other.ByteArrayValue != null && ByteArrayValue.SequenceEqual(other.ByteArrayValue));
        }

        public override int GetHashCode()
        {
            return HexStringValue?.GetHashCode() ?? 0;
        }

        internal static CallID Of(byte[] bytes)
        {
            return bytes == null ? null : new CallID { ByteArrayValue = bytes };
        }
    }

    /// <summary>LocalDeviceID ::= CHOICE { staticID DeviceID, dynamicID OCTET STRING }.</summary>
    public class LocalDeviceID : Asn1Type
    {
        public DeviceID StaticID { get; set; } = new DeviceID();

        public bool IsStaticID() { return !StaticID.IsEmpty(); }
    }

    /// <summary>ConnectionID ::= CHOICE { callID, deviceID, both SEQUENCE { callID, deviceID } }; the byte[] CallID is the call id,
    /// callID() its octet-string view.</summary>
    public class ConnectionID : Asn1Type
    {
        public class _both : Asn1Type
        {
            public byte[] CallID { get; set; }

            public LocalDeviceID DeviceID { get; set; } = new LocalDeviceID();

            public CallID callID() { return CSTA_call_connection_identifiers.CallID.Of(CallID); }
        }

        public byte[] CallID { get; set; }

        public LocalDeviceID DeviceID { get; set; } = new LocalDeviceID();

        public _both Both { get; set; } = new _both();

        public CallID callID() { return CSTA_call_connection_identifiers.CallID.Of(CallID); }

        /// <summary>
        /// This stub finds the chosen alternative by null and IsEmpty checks. A value that fills
        /// more than one member reports true for each of them.
        /// </summary>
        public bool IsCallID() { return CallID != null; }

        public bool IsDeviceID() { return !DeviceID.IsEmpty(); }

        public bool IsBoth() { return !Both.IsEmpty(); }
    }
}

namespace CSTAp3V3.CSTA_device_identifiers
{
    /// <summary>DeviceID ::= SEQUENCE { deviceIdentifier CHOICE { dialingNumber, ... }, ... }.</summary>
    public class DeviceID : Asn1Type
    {
        /// <summary>PublicTON ::= CHOICE { unknown, international, national, networkspecific, subscriber, abbreviated }.</summary>
        public class _explicitPublic : Asn1Type
        {
            public string Unknown { get; set; }

            public string International { get; set; }

            public string National { get; set; }

            public string Networkspecific { get; set; }

            public string Subscriber { get; set; }

            public string Abbreviated { get; set; }

            public bool IsUnknown() { return Unknown != null; }

            public bool IsInternational() { return International != null; }

            public bool IsNational() { return National != null; }

            public bool IsNetworkspecific() { return Networkspecific != null; }

            public bool IsSubscriber() { return Subscriber != null; }

            public bool IsAbbreviated() { return Abbreviated != null; }
        }

        /// <summary>PrivateTON ::= CHOICE { unknown, level3RegionalNumber, level2RegionalNumber, level1RegionalNumber,
        /// pTNSpecificNumber, localNumber, abbreviated }.</summary>
        public class _explicitPrivate : Asn1Type
        {
            public string Unknown { get; set; }

            public string Level3RegionalNumber { get; set; }

            public string Level2RegionalNumber { get; set; }

            public string Level1RegionalNumber { get; set; }

            public string PTNSpecificNumber { get; set; }

            public string LocalNumber { get; set; }

            public string Abbreviated { get; set; }

            public bool IsUnknown() { return Unknown != null; }

            public bool IsLevel3RegionalNumber() { return Level3RegionalNumber != null; }

            public bool IsLevel2RegionalNumber() { return Level2RegionalNumber != null; }

            public bool IsLevel1RegionalNumber() { return Level1RegionalNumber != null; }

            public bool IsPTNSpecificNumber() { return PTNSpecificNumber != null; }

            public bool IsLocalNumber() { return LocalNumber != null; }

            public bool IsAbbreviated() { return Abbreviated != null; }
        }

        /// <summary>CHOICE { dialingNumber, deviceNumber, implicitPublic, explicitPublic, implicitPrivate, explicitPrivate, ... }.</summary>
        public class _deviceIdentifier : Asn1Type
        {
            public string DialingNumber { get; set; }

            public long? DeviceNumber { get; set; }

            public string ImplicitPublic { get; set; }

            public _explicitPublic ExplicitPublic { get; set; } = new _explicitPublic();

            public string ImplicitPrivate { get; set; }

            public _explicitPrivate ExplicitPrivate { get; set; } = new _explicitPrivate();

            public bool IsDialingNumber() { return DialingNumber != null; }

            public bool IsDeviceNumber() { return DeviceNumber != null; }

            public bool IsImplicitPublic() { return ImplicitPublic != null; }

            public bool IsExplicitPublic() { return !ExplicitPublic.IsEmpty(); }

            public bool IsImplicitPrivate() { return ImplicitPrivate != null; }

            public bool IsExplicitPrivate() { return !ExplicitPrivate.IsEmpty(); }
        }

        public _deviceIdentifier DeviceIdentifier { get; set; } = new _deviceIdentifier();
    }

    /// <summary>CallingDeviceID ::= CHOICE { deviceIdentifier DeviceID, notKnown NULL }.</summary>
    public class CallingDeviceID : Asn1Type
    {
        public DeviceID DeviceIdentifier { get; set; } = new DeviceID();

        /// <summary>
        /// notKnown has no member in this stub. So false here cannot tell a notKnown calling device
        /// from one that was never set.
        /// </summary>
        public bool IsDeviceIdentifier() { return !DeviceIdentifier.IsEmpty(); }
    }

    /// <summary>CalledDeviceID ::= CHOICE { deviceIdentifier DeviceID, notKnown NULL }.</summary>
    public class CalledDeviceID : Asn1Type
    {
        public DeviceID DeviceIdentifier { get; set; } = new DeviceID();

        public bool IsDeviceIdentifier() { return !DeviceIdentifier.IsEmpty(); }
    }

    /// <summary>SubjectDeviceID ::= CHOICE { deviceIdentifier DeviceID, notKnown NULL }.</summary>
    public class SubjectDeviceID : Asn1Type
    {
        public DeviceID DeviceIdentifier { get; set; } = new DeviceID();

        public bool IsDeviceIdentifier() { return !DeviceIdentifier.IsEmpty(); }
    }

    /// <summary>RedirectionDeviceID ::= CHOICE { numberdialed DeviceID, notKnown, notRequired, notSpecified }.</summary>
    public class RedirectionDeviceID : Asn1Type
    {
        public DeviceID Numberdialed { get; set; } = new DeviceID();

        public bool IsNumberdialed() { return !Numberdialed.IsEmpty(); }
    }
}

namespace CSTAp3V3.CSTA_call_control
{
    /// <summary>ThreadLinkageID ::= CHOICE { subDomainThreadID OCTET STRING, globallyUniqueThreadID OCTET STRING }.</summary>
    public class ThreadLinkageID : Asn1Type
    {
        public Asn1OctetStringType GloballyUniqueThreadID { get; set; } = new Asn1OctetStringType();
    }

    public class ThreadData : Asn1Type
    {
        public ThreadLinkageID ThreadLinkageID { get; set; } = new ThreadLinkageID();
    }

    /// <summary>CallLinkageData ::= SEQUENCE { globalCallData, threadData OPTIONAL }.</summary>
    public class CallLinkageData : Asn1Type
    {
        public ThreadData ThreadData { get; set; } = new ThreadData();

        public bool HasThreadData() { return !ThreadData.IsEmpty(); }
    }
}

namespace CSTAp3V3.CSTA_connection_states
{
    using CSTAp3V3.CSTA_call_connection_identifiers;
    using CSTAp3V3.CSTA_device_identifiers;

    /// <summary>ConnectionList ::= SEQUENCE OF SEQUENCE { newConnection ConnectionID OPTIONAL, ... }.</summary>
    public class ConnectionList : Asn1SequenceOf<ConnectionList._element_>
    {
        public class _element_ : Asn1Type
        {
            public class _endpoint : Asn1Type
            {
                public DeviceID DeviceID { get; set; } = new DeviceID();
            }

            public ConnectionID NewConnection { get; set; } = new ConnectionID();

            public _endpoint Endpoint { get; set; } = new _endpoint();

            public bool HasNewConnection() { return !NewConnection.IsEmpty(); }

            public bool HasEndpoint() { return !Endpoint.IsEmpty(); }
        }
    }

    /// <summary>EventCause ::= ENUMERATED (the events carry it as an int).</summary>
    public class EventCause : Asn1EnumeratedType
    {
        public static explicit operator EventCause(int cause)
        {
            return new EventCause { Value = cause };
        }

        public static implicit operator int(EventCause cause)
        {
            return (int)cause.Value;
        }
    }
}

namespace CSTAp3V3.CSTA_extension_types
{
    /// <summary>CSTAPrivateData ::= CHOICE { string OCTET STRING, private ... }.</summary>
    public class CSTAPrivateData : Asn1Type
    {
        public byte[] String { get; set; }
    }

    /// <summary>CSTACommonArguments ::= SEQUENCE { security OPTIONAL, privateData SEQUENCE OF CSTAPrivateData OPTIONAL }.</summary>
    public class CSTACommonArguments : Asn1Type
    {
        public Asn1SequenceOf<CSTAPrivateData> PrivateData { get; set; } = new Asn1SequenceOf<CSTAPrivateData>();

        public bool HasPrivateData() { return !PrivateData.IsEmpty(); }
    }
}
