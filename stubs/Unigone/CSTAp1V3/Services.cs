// Stand-in for Unigone's CSTAp1V3 (the generated classes of CSTA phase I, ECMA-180): the service modules (CSTA_make_call,
// CSTA_hold_call, CSTA_monitor_start, CSTA_system_status ...): each one's argument and result classes and its xxx_object, whose
// operationCode is the operation's local value in ECMA-180.
using CSTAp1V3.CSTA_call_connection_identifiers;
using CSTAp1V3.CSTA_device_feature_types;
using CSTAp1V3.CSTA_device_identifiers;
using CSTAp1V3.CSTA_extension_types;
using CSTAp1V3.Remote_Operations_Information_Objects;
using Unigone.Asn1RT.Type;

namespace CSTAp1V3.CSTA_alternate_call
{
    public class AlternateCallArgument : Asn1Type
    {
        public ConnectionDetails CallsInvolved { get; set; } = new ConnectionDetails();
    }

    public class alternateCall_object
    {
        public static readonly Code operationCode = new Code { Local = 1 };
    }
}

namespace CSTAp1V3.CSTA_answer_call
{
    public class AnswerCallArgument : Asn1Type
    {
        public ConnectionID CallToBeAnswered { get; set; } = new ConnectionID();
    }

    public class answerCall_object
    {
        public static readonly Code operationCode = new Code { Local = 2 };
    }
}

namespace CSTAp1V3.CSTA_clear_connection
{
    public class ClearConnectionArgument : Asn1Type
    {
        public ConnectionID ConnectionToBeCleared { get; set; } = new ConnectionID();
    }

    public class clearConnection_object
    {
        public static readonly Code operationCode = new Code { Local = 5 };
    }
}

namespace CSTAp1V3.CSTA_conference_call
{
    public class ConferenceCallArgument : Asn1Type
    {
        public ConnectionDetails CallsInvolved { get; set; } = new ConnectionDetails();
    }

    public class conferenceCall_object
    {
        public static readonly Code operationCode = new Code { Local = 6 };
    }
}

namespace CSTAp1V3.CSTA_consultation_call
{
    public class ConsultationCallArgument : Asn1Type
    {
        public ConnectionID ExistingCall { get; set; } = new ConnectionID();

        public CalledDeviceID CalledDirectoryNumber { get; set; } = new CalledDeviceID();
    }

    public class ConsultationCallResult : Asn1Type
    {
    }

    public class consultationCall_object
    {
        public static readonly Code operationCode = new Code { Local = 7 };
    }
}

namespace CSTAp1V3.CSTA_divert_call
{
    public class DivertCallArgument : Asn1Type
    {
        public DivertInfo DivertInfo { get; set; } = new DivertInfo();
    }

    public class divertCall_object
    {
        public static readonly Code operationCode = new Code { Local = 8 };
    }
}

namespace CSTAp1V3.CSTA_hold_call
{
    public class HoldCallArgument : Asn1Type
    {
        public ConnectionID CallToBeHeld { get; set; } = new ConnectionID();
    }

    public class holdCall_object
    {
        public static readonly Code operationCode = new Code { Local = 9 };
    }
}

namespace CSTAp1V3.CSTA_make_call
{
    public class MakeCallArgument : Asn1Type
    {
        public DeviceID CallingDevice { get; set; } = new DeviceID();

        public CalledDeviceID CalledDirectoryNumber { get; set; } = new CalledDeviceID();

        public CSTACommonArguments Extensions { get; set; } = new CSTACommonArguments();
    }

    /// <summary>
    /// This stub has no members. The ECMA-180 make call result carries the ConnectionID of the new
    /// call, which cannot be read here.
    /// </summary>
    public class MakeCallResult : Asn1Type
    {
    }

    public class makeCall_object
    {
        public static readonly Code operationCode = new Code { Local = 10 };
    }
}

namespace CSTAp1V3.CSTA_query_device
{
    public class QueryDeviceArgument : Asn1Type
    {
        public DeviceID Device { get; set; } = new DeviceID();

        public long Feature { get; set; }
    }

    /// <summary>QueryDeviceResult ::= CHOICE { deviceInformation, SEQUENCE { deviceInformation, extensions CSTAPrivateData OPTIONAL } }.</summary>
    public class QueryDeviceResult : Asn1Type
    {
        public class _sequence : Asn1Type
        {
            public QueryDeviceInformation DeviceInformation { get; set; } = new QueryDeviceInformation();

            public CSTAPrivateData Extensions { get; set; } = new CSTAPrivateData();

            public bool HasExtensions() { return !Extensions.IsEmpty(); }
        }

        public QueryDeviceInformation DeviceInformation { get; set; } = new QueryDeviceInformation();

        public _sequence Sequence_ { get; set; } = new _sequence();

        public bool IsDeviceInformation() { return !DeviceInformation.IsEmpty(); }

        public bool IsSequence_() { return !Sequence_.IsEmpty(); }
    }

    public class queryDevice_object
    {
        public static readonly Code operationCode = new Code { Local = 12 };
    }
}

namespace CSTAp1V3.CSTA_reconnect_call
{
    public class ReconnectCallArgument : Asn1Type
    {
        public ConnectionDetails ReconnectInfo { get; set; } = new ConnectionDetails();
    }

    public class reconnectCall_object
    {
        public static readonly Code operationCode = new Code { Local = 13 };
    }
}

namespace CSTAp1V3.CSTA_retrieve_call
{
    public class RetrieveCallArgument : Asn1Type
    {
        public ConnectionID CallToBeRetrieved { get; set; } = new ConnectionID();
    }

    public class retrieveCall_object
    {
        public static readonly Code operationCode = new Code { Local = 14 };
    }
}

namespace CSTAp1V3.CSTA_set_feature
{
    public class SetFeatureArgument : Asn1Type
    {
        public DeviceID Device { get; set; } = new DeviceID();

        public SetDeviceFeature Feature { get; set; } = new SetDeviceFeature();

        public CSTACommonArguments Extensions { get; set; } = new CSTACommonArguments();
    }

    public class setFeature_object
    {
        public static readonly Code operationCode = new Code { Local = 15 };
    }
}

namespace CSTAp1V3.CSTA_transfer_call
{
    public class TransferCallArgument : Asn1Type
    {
        public ConnectionDetails TransferInfo { get; set; } = new ConnectionDetails();
    }

    public class transferCall_object
    {
        public static readonly Code operationCode = new Code { Local = 16 };
    }
}

namespace CSTAp1V3.CSTA_system_status
{
    /// <summary>SystemStatus ::= ENUMERATED.</summary>
    public enum SystemStatus
    {
        initializing = 0, enabled = 1, normal = 2, messagesLost = 3, disabled = 4, overloadImminent = 5, overloadReached = 6, overloadRelieved = 7,
    }

    public class SystemStatusArgument : Asn1Type
    {
        public Asn1EnumeratedType SystemStatusValue { get; set; } = new Asn1EnumeratedType();

        [NotEncoded]
        public long SystemStatus { get { return SystemStatusValue.Value; } set { SystemStatusValue.Value = value; } }

        public Asn1EnumeratedType systemStatus() { return SystemStatusValue; }
    }

    public class SystemStatusResult : Asn1Type
    {
        /// <summary>
        /// This stub has only the noData alternative. ECMA-180 also lets this result be CSTA
        /// private-data extensions.
        /// </summary>
        public Asn1NullType NoData { get; set; } = new Asn1NullType();
    }

    public class systemStatus_object
    {
        public static readonly Code operationCode = new Code { Local = 52 };
    }
}

namespace CSTAp1V3.CSTA_monitor_start
{
    /// <summary>MonitorObject ::= CHOICE { device DeviceID, call ConnectionID }.</summary>
    public class MonitorObject : Asn1Type
    {
        /// <summary>
        /// This stub has only the device alternative, so a call cannot be chosen as the monitored
        /// object.
        /// </summary>
        public DeviceID Device { get; set; } = new DeviceID();
    }

    public class MonitorStartArgument : Asn1Type
    {
        public MonitorObject MonitorObject { get; set; } = new MonitorObject();
    }

    public class MonitorStartResult : Asn1Type
    {
        public Asn1OctetStringType CrossRefIdentifier { get; set; } = new Asn1OctetStringType();

        public Asn1OctetStringType crossRefIdentifier() { return CrossRefIdentifier; }
    }

    public class monitorStart_object
    {
        public static readonly Code operationCode = new Code { Local = 71 };
    }
}

namespace CSTAp1V3.CSTA_monitor_stop
{
    public class MonitorStopArgument : Asn1Type
    {
        public Asn1OctetStringType CrossRefIdentifier { get; set; } = new Asn1OctetStringType();

        public Asn1OctetStringType crossRefIdentifier() { return CrossRefIdentifier; }
    }

    public class MonitorStopResult : Asn1Type
    {
    }

    public class monitorStop_object
    {
        public static readonly Code operationCode = new Code { Local = 73 };
    }
}

namespace CSTAp1V3.CSTA_snapshot_device
{
    public class SnapshotDeviceArgument : Asn1Type
    {
        public DeviceID SnapshotObject { get; set; } = new DeviceID();
    }

    /// <summary>SnapshotDeviceResult ::= CHOICE { snapshotData, SEQUENCE { snapshotData, extensions } }.</summary>
    public class SnapshotDeviceResult : Asn1Type
    {
        public class _sequence : Asn1Type
        {
            public CSTAp1V3.CSTA_status_reporting.SnapshotDeviceData SnapshotData { get; set; } = new CSTAp1V3.CSTA_status_reporting.SnapshotDeviceData();
        }

        /// <summary>
        /// This stub has only the sequence form, which holds just the snapshot data. Neither the
        /// plain snapshotData alternative nor the extensions can be read here.
        /// </summary>
        public _sequence Sequence_ { get; set; } = new _sequence();
    }

    public class snapshotDevice_object
    {
        public static readonly Code operationCode = new Code { Local = 74 };
    }
}
