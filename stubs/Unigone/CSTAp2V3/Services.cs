// Stand-in for Unigone's CSTAp2V3 (the generated classes of CSTA phase II, ECMA-218): the service modules (CSTA_make_call,
// CSTA_hold_call, CSTA_monitor_start, CSTA_system_status ...): each one's argument and result classes and its xxx_object, whose
// operationCode is the operation's local value in ECMA-218.
using CSTAp2V3.CSTA_call_connection_identifiers;
using CSTAp2V3.CSTA_device_feature_types;
using CSTAp2V3.CSTA_device_identifiers;
using CSTAp2V3.CSTA_extension_types;
using CSTAp2V3.Remote_Operations_Information_Objects;
using Unigone.Asn1RT.Type;

namespace CSTAp2V3.CSTA_alternate_call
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

namespace CSTAp2V3.CSTA_answer_call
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

namespace CSTAp2V3.CSTA_clear_connection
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

namespace CSTAp2V3.CSTA_conference_call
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

namespace CSTAp2V3.CSTA_consultation_call
{
    public class ConsultationCallArgument : Asn1Type
    {
        public ConnectionID ExistingCall { get; set; } = new ConnectionID();

        public CalledDeviceID ConsultedDevice { get; set; } = new CalledDeviceID();

        public byte[] CorrelatorData { get; set; }
    }

    public class ConsultationCallResult : Asn1Type
    {
        public ConnectionID InitiatedCall { get; set; } = new ConnectionID();
    }

    public class consultationCall_object
    {
        public static readonly Code operationCode = new Code { Local = 7 };
    }
}

namespace CSTAp2V3.CSTA_divert_call
{
    public class DivertCallArgument : Asn1Type
    {
        public DivertInfo DivertInfo { get; set; } = new DivertInfo();

        public byte[] CorrelatorData { get; set; }
    }

    public class divertCall_object
    {
        public static readonly Code operationCode = new Code { Local = 8 };
    }
}

namespace CSTAp2V3.CSTA_hold_call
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

namespace CSTAp2V3.CSTA_make_call
{
    public class MakeCallArgument : Asn1Type
    {
        public DeviceID CallingDevice { get; set; } = new DeviceID();

        public CalledDeviceID CalledDirectoryNumber { get; set; } = new CalledDeviceID();

        public CSTACommonArguments Extensions { get; set; } = new CSTACommonArguments();
    }

    /// <summary>MakeCallResult ::= CHOICE { initiatedCall ConnectionID, SEQUENCE { initiatedCall ConnectionID, extensions } }.</summary>
    public class MakeCallResult : Asn1Type
    {
        public class _initiatedCall_ext : Asn1Type
        {
            public ConnectionID InitiatedCall { get; set; } = new ConnectionID();
        }

        public ConnectionID InitiatedCall { get; set; } = new ConnectionID();

        public _initiatedCall_ext InitiatedCall_ext { get; set; } = new _initiatedCall_ext();

        public bool IsInitiatedCall() { return !InitiatedCall.IsEmpty(); }

        public bool IsInitiatedCall_ext() { return !InitiatedCall_ext.IsEmpty(); }
    }

    public class makeCall_object
    {
        public static readonly Code operationCode = new Code { Local = 10 };
    }
}

namespace CSTAp2V3.CSTA_query_device
{
    public class QueryDeviceArgument : Asn1Type
    {
        public DeviceID Device { get; set; } = new DeviceID();

        public long Feature { get; set; }

        public CSTACommonArguments Extensions { get; set; } = new CSTACommonArguments();
    }

    /// <summary>QueryDeviceResult ::= CHOICE { deviceInformation, SEQUENCE { deviceInformation, extensions CSTACommonArguments } }.</summary>
    public class QueryDeviceResult : Asn1Type
    {
        public class _deviceInformation_ext : Asn1Type
        {
            public QueryDeviceInformation DeviceInformation { get; set; } = new QueryDeviceInformation();

            public CSTACommonArguments Extensions { get; set; } = new CSTACommonArguments();
        }

        public QueryDeviceInformation DeviceInformation { get; set; } = new QueryDeviceInformation();

        public _deviceInformation_ext DeviceInformation_ext { get; set; } = new _deviceInformation_ext();
    }

    public class queryDevice_object
    {
        public static readonly Code operationCode = new Code { Local = 12 };
    }
}

namespace CSTAp2V3.CSTA_reconnect_call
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

namespace CSTAp2V3.CSTA_retrieve_call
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

namespace CSTAp2V3.CSTA_set_feature
{
    public class SetFeatureArgument : Asn1Type
    {
        public DeviceID Device { get; set; } = new DeviceID();

        public SetDeviceFeature Feature { get; set; } = new SetDeviceFeature();
    }

    public class SetFeatureResult : Asn1Type
    {
    }

    public class setFeature_object
    {
        public static readonly Code operationCode = new Code { Local = 15 };
    }
}

namespace CSTAp2V3.CSTA_transfer_call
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

namespace CSTAp2V3.CSTA_park_call
{
    public class ParkCallArgument : Asn1Type
    {
        public ConnectionID CallToPark { get; set; } = new ConnectionID();

        public CalledDeviceID ParkTo { get; set; } = new CalledDeviceID();
    }

    public class parkCall_object
    {
        public static readonly Code operationCode = new Code { Local = 18 };
    }
}

namespace CSTAp2V3.CSTA_single_step_transfer
{
    public class SingleStepTransArgument : Asn1Type
    {
        public ConnectionID ActiveCall { get; set; } = new ConnectionID();

        public DeviceID DeviceToTransferTo { get; set; } = new DeviceID();

        public byte[] CorrelatorData { get; set; }
    }

    public class singleStepTrans_object
    {
        public static readonly Code operationCode = new Code { Local = 50 };
    }
}

namespace CSTAp2V3.CSTA_escape_service
{
    public class EscapeServiceArgument : Asn1Type
    {
        public class _privateData : Asn1SequenceOf<_privateData._element_>
        {
            public class _element_ : CSTAPrivateData
            {
            }
        }

        public _privateData PrivateData { get; set; } = new _privateData();
    }

    public class escapeService_object
    {
        public static readonly Code operationCode = new Code { Local = 51 };
    }
}

namespace CSTAp2V3.CSTA_system_status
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
        public Asn1NullType NoData { get; set; } = new Asn1NullType();
    }

    public class systemStatus_object
    {
        public static readonly Code operationCode = new Code { Local = 52 };
    }
}

namespace CSTAp2V3.CSTA_monitor_start
{
    /// <summary>MonitorObject ::= CHOICE { device DeviceID, call ConnectionID }.</summary>
    public class MonitorObject : Asn1Type
    {
        /// <summary>
        /// This stub has only the device alternative. The ECMA-218 choice that the summary above
        /// cites also has a call alternative carrying a ConnectionID, so a monitor on a call cannot
        /// be built with this class.
        /// </summary>
        public DeviceID Device { get; set; } = new DeviceID();
    }

    public class MonitorStartArgument : Asn1Type
    {
        public MonitorObject MonitorObject { get; set; } = new MonitorObject();

        public CSTACommonArguments Extensions { get; set; } = new CSTACommonArguments();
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

namespace CSTAp2V3.CSTA_monitor_stop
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
