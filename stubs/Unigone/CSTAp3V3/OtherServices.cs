// Stand-in for Unigone's CSTAp3V3 (the generated classes of CSTA phase III, ECMA-285, BER): the monitoring, snapshot, system status,
// device feature and escape services' arguments, results and operation codes; one namespace per ASN.1 module
// (CSTAp3V3.CSTA_monitor_start, CSTAp3V3.CSTA_status_reporting, CSTAp3V3.CSTA_set_forwarding ...).
using CSTAp3V3.CSTA_call_connection_identifiers;
using CSTAp3V3.CSTA_device_identifiers;
using CSTAp3V3.CSTA_extension_types;
using CSTAp3V3.CSTA_status_reporting;
using CSTAp3V3.Remote_Operations_Information_Objects;
using Unigone.Asn1RT.Type;

namespace CSTAp3V3.CSTA_monitor_start
{
    public class MonitorStartArgument : Asn1Type
    {
        public class _monitorObject : Asn1Type
        {
            public DeviceID DeviceObject { get; set; } = new DeviceID();
        }

        public _monitorObject MonitorObject { get; set; } = new _monitorObject();
    }

    public class MonitorStartResult : Asn1Type
    {
        public Asn1OctetStringType CrossRefIdentifier { get; set; } = new Asn1OctetStringType();

        public Asn1OctetStringType crossRefIdentifier() { return CrossRefIdentifier; }
    }

    public static class monitorStart_object
    {
        public static readonly Code operationCode = Code.OfLocal(71);
    }
}

namespace CSTAp3V3.CSTA_monitor_stop
{
    public class MonitorStopArgument : Asn1Type
    {
        public Asn1OctetStringType CrossRefIdentifier { get; set; } = new Asn1OctetStringType();

        public Asn1OctetStringType crossRefIdentifier() { return CrossRefIdentifier; }
    }

    public class MonitorStopResult : Asn1Type
    {
    }

    public static class monitorStop_object
    {
        public static readonly Code operationCode = Code.OfLocal(73);
    }
}

namespace CSTAp3V3.CSTA_status_reporting
{
    public class CallState : Asn1Type
    {
        public int SimpleCallState { get; set; }
    }

    public class SnapshotCallResponseInfo : Asn1Type
    {
        public int LocalConnectionState { get; set; }
    }

    public class SnapshotCallData : Asn1SequenceOf<SnapshotCallResponseInfo>
    {
    }

    public class SnapshotDeviceResponseInfo : Asn1Type
    {
        public ConnectionID ConnectionIdentifier { get; set; } = new ConnectionID();

        public CallState LocalCallState { get; set; } = new CallState();
    }

    public class SnapshotDeviceData : Asn1SequenceOf<SnapshotDeviceData._element_>
    {
        public class _element_ : SnapshotDeviceResponseInfo
        {
        }
    }
}

namespace CSTAp3V3.CSTA_snapshot_call
{
    public class SnapshotCallArgument : Asn1Type
    {
        public ConnectionID SnapshotObject { get; set; } = new ConnectionID();
    }

    public class SnapshotCallResult : Asn1Type
    {
        /// <summary>
        /// Only the snapshotData alternative is here; the ECMA-285 CHOICE this mirrors also has a
        /// service cross reference id alternative.
        /// </summary>
        public class _crossRefIDorSnapshotData : Asn1Type
        {
            public SnapshotCallData SnapshotData { get; set; } = new SnapshotCallData();
        }

        public _crossRefIDorSnapshotData CrossRefIDorSnapshotData { get; set; } = new _crossRefIDorSnapshotData();

        public CallingDeviceID CallingDevice { get; set; } = new CallingDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();
    }

    public static class snapshotCall_object
    {
        public static readonly Code operationCode = Code.OfLocal(75);
    }
}

namespace CSTAp3V3.CSTA_snapshot_device
{
    public class SnapshotDeviceArgument : Asn1Type
    {
        public DeviceID SnapshotObject { get; set; } = new DeviceID();
    }

    public class SnapshotDeviceResult : Asn1Type
    {
        /// <summary>
        /// Only the snapshotData alternative is here; the ECMA-285 CHOICE this mirrors also has a
        /// service cross reference id alternative.
        /// </summary>
        public class _crossRefIDorSnapshotData : Asn1Type
        {
            public SnapshotDeviceData SnapshotData { get; set; } = new SnapshotDeviceData();
        }

        public _crossRefIDorSnapshotData CrossRefIDorSnapshotData { get; set; } = new _crossRefIDorSnapshotData();
    }

    public static class snapshotDevice_object
    {
        public static readonly Code operationCode = Code.OfLocal(74);
    }
}

namespace CSTAp3V3.CSTA_system_status
{
    public class SystemStatus : Asn1EnumeratedType
    {
        public const long disabled = 4;

        public static implicit operator long(SystemStatus status) { return status.Value; }
    }

    public class SystemStatusArg : Asn1Type
    {
        public SystemStatus SystemStatus { get; set; } = new SystemStatus();

        public SystemStatus systemStatus() { return SystemStatus; }
    }

    public class SystemStatusRes : Asn1Type
    {
        public Asn1NullType NoData { get; set; } = new Asn1NullType();
    }

    public static class systemStatus_object
    {
        public static readonly Code operationCode = Code.OfLocal(211);
    }
}

namespace CSTAp3V3.CSTA_escape_service
{
    public class EscapeArgument : Asn1Type
    {
        public CSTAPrivateData PrivateData { get; set; } = new CSTAPrivateData();
    }

    public class EscapeResult : Asn1Type
    {
        public CSTACommonArguments Extensions { get; set; } = new CSTACommonArguments();
    }

    public static class escape_object
    {
        public static readonly Code operationCode = Code.OfLocal(51);
    }
}

namespace CSTAp3V3.CSTA_get_agent_state
{
    public class GetAgentStateArgument : Asn1Type
    {
        public DeviceID Device { get; set; } = new DeviceID();
    }

    public static class getAgentState_object
    {
        public static readonly Code operationCode = Code.OfLocal(305);
    }
}

namespace CSTAp3V3.CSTA_get_forwarding
{
    public class GetForwardingArgument : Asn1Type
    {
        public DeviceID Device { get; set; } = new DeviceID();
    }

    public class GetForwardingResult : Asn1Type
    {
        public class _forwardingList : Asn1SequenceOf<_forwardingList._element_>
        {
            public class _element_ : Asn1Type
            {
                public int ForwardingType { get; set; }

                public bool ForwardStatus { get; set; }

                public DeviceID ForwardDN { get; set; } = new DeviceID();
            }
        }

        public _forwardingList ForwardingList { get; set; } = new _forwardingList();
    }

    public static class getForwarding_object
    {
        public static readonly Code operationCode = Code.OfLocal(307);
    }
}

namespace CSTAp3V3.CSTA_set_forwarding
{
    public class SetForwardingArgument : Asn1Type
    {
        public DeviceID Device { get; set; } = new DeviceID();

        public int ForwardingType { get; set; }

        public bool ActivateForward { get; set; }

        public DeviceID ForwardDN { get; set; } = new DeviceID();
    }

    public static class setForwarding_object
    {
        public static readonly Code operationCode = Code.OfLocal(311);
    }
}

namespace CSTAp3V3.CSTA_get_message_waiting_indicator
{
    public class GetMessageWaitingIndicatorArgument : Asn1Type
    {
        public DeviceID Device { get; set; } = new DeviceID();
    }

    public class GetMessageWaitingIndicatorResult : Asn1Type
    {
        public bool MessageWaitingOn { get; set; }
    }

    public static class getMessageWaitingIndicator_object
    {
        public static readonly Code operationCode = Code.OfLocal(267);
    }
}

namespace CSTAp3V3.CSTA_set_message_waiting_indicator
{
    public class SetMessageWaitingIndicatorArgument : Asn1Type
    {
        public DeviceID Device { get; set; } = new DeviceID();

        public bool MessageWaitingOn { get; set; }

        public DeviceID DeviceForMessage { get; set; } = new DeviceID();
    }

    public static class setMessageWaitingIndicator_object
    {
        public static readonly Code operationCode = Code.OfLocal(275);
    }
}

