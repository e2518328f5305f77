// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3:
// the requests, answers, events and their parts. A member is present when it is not empty; a CHOICE's IsX() tells which alternative
// holds a value. Cause, LocalConnectionInfo and TypeOfNumber take and give plain numbers.
using Unigone.Asn1RT.Type;

namespace CSTAp3XMLEd3.Ed3
{
    // ---- numbers, devices, connections ----

    public enum EnumNumberType
    {
        unknown = 0,
        international = 1
    }

    /// <summary>ECMA-269 forwarding types, as a Set Forwarding request names them.</summary>
    public enum ForwardingEnum
    {
        _immediate = 0,
        busy = 1,
        noReply = 2,
        busyIntern = 3,
        busyExtern = 4,
        noReplyIntern = 5,
        noReplyExtern = 6,
        _immediateIntern = 7,
        _immediateExtern = 8
    }

    /// <summary>ECMA-269 forwarding types, as a Forwarding event names them.</summary>
    public enum EnumFwdType
    {
        fwdImmediateExtended = 0,
        fwdBusy = 1,
        fwdNoAnswer = 2,
        fwdBusyInternal = 3,
        fwdBusyExternal = 4,
        fwdNoAnswerInternal = 5,
        fwdNoAnswerExternal = 6,
        fwdImmediateInternal = 7,
        fwdImmediateExternal = 8
    }

    /// <summary>A device number's type (Q.931 values); takes an int or an EnumNumberType.</summary>
    public class TypeOfNumber : Asn1EnumeratedType
    {
        public const int unknown = (int)EnumNumberType.unknown;

        public static implicit operator TypeOfNumber(long value) => new TypeOfNumber { Value = value };

        public static implicit operator TypeOfNumber(EnumNumberType value) => (long)value;

        public static bool operator ==(TypeOfNumber a, EnumNumberType b) => a is object && !a.IsEmpty() && a.Value == (long)b;

        public static bool operator !=(TypeOfNumber a, EnumNumberType b) => !(a == b);

        public override bool Equals(object obj) => ReferenceEquals(this, obj);

        public override int GetHashCode() => base.GetHashCode();
    }

    /// <summary>An event's cause (ECMA-269 / Q.850 numbers); reads and writes as an int.</summary>
    public class EventCause : Asn1EnumeratedType
    {
        public static implicit operator EventCause(long value) => new EventCause { Value = value };

        public static implicit operator int(EventCause cause) => (int)cause.Value;
    }

    public static class BackInServiceCause
    {
        public const int NewCall = 22;
    }

    public static class OutOfServiceCause
    {
        public const int ServiceBusy = 57;
        public const int Network = 99;
    }

    public static class Cause
    {
        public const int normalCallClearing = 78;
        public const int requestTimeout = 102;
    }

    /// <summary>The state of a connection at the event's device (ECMA-269 LocalConnectionState); reads and writes as an int.</summary>
    public class LocalConnectionInfo : Asn1EnumeratedType
    {
        public const int alerting = 2;
        public const int generalE = 6;

        public static implicit operator LocalConnectionInfo(long value) => new LocalConnectionInfo { Value = value };

        public static implicit operator int(LocalConnectionInfo info) => (int)info.Value;
    }

    /// <summary>A CSTA boolean; reads as a bool.</summary>
    public class CSTABoolean : Asn1BooleanType
    {
        public static implicit operator bool(CSTABoolean value) => value.Value;
    }

    public class DeviceID : Asn1Type
    {
        public TypeOfNumber TypeOfNumber { get; set; } = new TypeOfNumber();

        public string Number { get; set; }
    }

    /// <summary>A device as the switch numbers it locally.</summary>
    public class LocalDeviceID : Asn1Type
    {
        public TypeOfNumber TypeOfNumber { get; set; } = new TypeOfNumber();

        public string Number { get; set; }

        /// <summary>The number as a string value, or null when there is none.</summary>
        public Asn1StringType number() => Number == null ? null : new Asn1StringType { StringValue = Number };
    }

    /// <summary>An empty CSTA element (a choice that carries no value).</summary>
    public class Empty_derivations : Asn1Type
    {
        public Asn1NullType Empty { get; set; } = new Asn1NullType();
    }

    /// <summary>A connection (a call at a device): the call's id and the device.</summary>
    public class ConnectionID : Asn1Type
    {
        public ChoiceType Choice { get; set; } = new ChoiceType();

        public class ChoiceType : Asn1Type
        {
            public SequenceType Sequence { get; set; } = new SequenceType();

            /// <summary>The connection's device: the device of Sequence (callers write it here and read it there).</summary>
            [NotEncoded]
            public LocalDeviceID DeviceID
            {
                get { return Sequence.DeviceID; }
                set { Sequence.DeviceID = value; }
            }

            public LocalDeviceID deviceID() => DeviceID;
        }

        public ChoiceType choice() => Choice;

        public class SequenceType : Asn1Type
        {
            public string CallID { get; set; }

            public LocalDeviceID DeviceID { get; set; } = new LocalDeviceID();
        }
    }

    public class SubjectDeviceID : Asn1Type
    {
        public ChoiceType Choice { get; set; } = new ChoiceType();

        public class ChoiceType : Asn1Type
        {
            public DeviceID DeviceIdentifier { get; set; } = new DeviceID();
        }
    }

    public class CallingDeviceID : Asn1Type
    {
        public ChoiceType Choice { get; set; } = new ChoiceType();

        public class ChoiceType : Asn1Type
        {
            public DeviceID DeviceIdentifier { get; set; } = new DeviceID();
        }
    }

    public class CalledDeviceID : Asn1Type
    {
        public ChoiceType Choice { get; set; } = new ChoiceType();

        public class ChoiceType : Asn1Type
        {
            public DeviceID DeviceIdentifier { get; set; } = new DeviceID();
        }
    }

    /// <summary>The device a call was last redirected from, or not known.</summary>
    public class RedirectionDeviceID : Asn1Type
    {
        public ChoiceType Choice { get; set; } = new ChoiceType();

        public class ChoiceType : Asn1Type
        {
            public Empty_derivations NotKnown { get; set; } = new Empty_derivations();

            public DeviceID NumberDialed { get; set; } = new DeviceID();

            public bool IsNumberDialed() => !NumberDialed.IsEmpty();
        }
    }

    // ---- private data and common arguments ----

    public class CSTAPrivateData : Asn1Type
    {
        public _choice Choice { get; set; } = new _choice();

        public class _choice : Asn1Type
        {
            public _private_ Private { get; set; } = new _private_();

            public class _private_ : Asn1Type
            {
                public _elem_list Elem_list { get; set; } = new _elem_list();

                public class _elem_list : Asn1SequenceOf<_elem_list._elem>
                {
                    public class _elem : Asn1StringType
                    {
                    }
                }
            }
        }
    }

    public class CSTACommonArguments : Asn1Type
    {
        public CSTAPrivateData PrivateData { get; set; } = new CSTAPrivateData();
    }

    // ---- requests ----

    public class MonitorStart : Asn1Type
    {
        public MonitorObjectType MonitorObject { get; set; } = new MonitorObjectType();

        public int MonitorType { get; set; }

        public class MonitorObjectType : Asn1Type
        {
            public ChoiceType Choice { get; set; } = new ChoiceType();
        }

        public class ChoiceType : Asn1Type
        {
            public DeviceID DeviceObject { get; set; } = new DeviceID();
        }
    }

    public class MonitorStop : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }
    }

    public class RequestSystemStatus : Asn1Type
    {
        public CSTACommonArguments Extensions { get; set; } = new CSTACommonArguments();
    }

    /// <summary>A system status (ECMA-269 values, e.g. normal = 2); reads as its number's text.</summary>
    public class EnumSystemStatus : Asn1EnumeratedType
    {
        public static implicit operator EnumSystemStatus(long value) => new EnumSystemStatus { Value = value };

        public static implicit operator string(EnumSystemStatus status) => status.PrintableValue;
    }

    public class SystemStatus : Asn1Type
    {
        public EnumSystemStatus SystemStatus_ { get; set; } = new EnumSystemStatus();
    }

    public class SystemStatusResponse : Asn1Type
    {
    }

    public class MakeCall : Asn1Type
    {
        public DeviceID CallingDevice { get; set; } = new DeviceID();

        public DeviceID CalledDirectoryNumber { get; set; } = new DeviceID();

        public int AutoOriginate { get; set; }
    }

    public class ClearConnection : Asn1Type
    {
        public ConnectionID ConnectionToBeCleared { get; set; } = new ConnectionID();
    }

    public class AnswerCall : Asn1Type
    {
        public ConnectionID CallToBeAnswered { get; set; } = new ConnectionID();
    }

    public class HoldCall : Asn1Type
    {
        public ConnectionID CallToBeHeld { get; set; } = new ConnectionID();
    }

    public class RetrieveCall : Asn1Type
    {
        public ConnectionID CallToBeRetrieved { get; set; } = new ConnectionID();
    }

    public class ConsultationCall : Asn1Type
    {
        public ConnectionID ExistingCall { get; set; } = new ConnectionID();

        public DeviceID ConsultedDevice { get; set; } = new DeviceID();
    }

    public class TransferCall : Asn1Type
    {
        public ConnectionID HeldCall { get; set; } = new ConnectionID();

        public ConnectionID ActiveCall { get; set; } = new ConnectionID();
    }

    public class ConferenceCall : Asn1Type
    {
        public ConnectionID HeldCall { get; set; } = new ConnectionID();

        public ConnectionID ActiveCall { get; set; } = new ConnectionID();
    }

    public class AlternateCall : Asn1Type
    {
        public ConnectionID HeldCall { get; set; } = new ConnectionID();

        public ConnectionID ActiveCall { get; set; } = new ConnectionID();
    }

    public class ReconnectCall : Asn1Type
    {
        public ConnectionID ActiveCall { get; set; } = new ConnectionID();

        public ConnectionID HeldCall { get; set; } = new ConnectionID();
    }

    public class DeflectCall : Asn1Type
    {
        public ConnectionID CallToBeDiverted { get; set; } = new ConnectionID();

        public DeviceID NewDestination { get; set; } = new DeviceID();
    }

    public class SingleStepTransferCall : Asn1Type
    {
        public ConnectionID ActiveCall { get; set; } = new ConnectionID();

        public DeviceID TransferredTo { get; set; } = new DeviceID();
    }

    public class DirectedPickupCall : Asn1Type
    {
        public ConnectionID CallToBePickedUp { get; set; } = new ConnectionID();

        public DeviceID RequestingDevice { get; set; } = new DeviceID();
    }

    public class SetForwarding : Asn1Type
    {
        public DeviceID Device { get; set; } = new DeviceID();

        public ForwardingEnum ForwardingType { get; set; }

        public bool ActivateForward { get; set; }

        public DeviceID ForwardDN { get; set; } = new DeviceID();
    }

    public class GetForwarding : Asn1Type
    {
        public DeviceID Device { get; set; } = new DeviceID();
    }

    public class GetDoNotDisturb : Asn1Type
    {
        public DeviceID Device { get; set; } = new DeviceID();
    }

    public class GetMessageWaitingIndicator : Asn1Type
    {
        public DeviceID Device { get; set; } = new DeviceID();
    }

    public class ConnectionList : Asn1Type
    {
        public Asn1SequenceOf<ConnectionListItem> ConnectionListItem_list { get; set; } = new Asn1SequenceOf<ConnectionListItem>();
    }

    public class ConnectionListItem : Asn1Type
    {
        public ConnectionID NewConnection { get; set; } = new ConnectionID();

        public EndpointType Endpoint { get; set; } = new EndpointType();

        public bool HasEndpoint() => !Endpoint.IsEmpty();

        public class EndpointType : Asn1Type
        {
            public ChoiceType Choice { get; set; } = new ChoiceType();
        }

        public class ChoiceType : Asn1Type
        {
            public DeviceID DeviceID { get; set; } = new DeviceID();
        }
    }

    // ---- answers ----

    /// <summary>A CSTA error answer.</summary>
    public class ErrorCode : Asn1Type
    {
    }

    /// <summary>The CSTA error answer as ECMA-323 names it (&lt;CSTAErrorCode&gt;).</summary>
    public class CSTAErrorCode : ErrorCode
    {
    }

    public class MonitorStartResponse : Asn1Type
    {
        public Asn1StringType MonitorCrossRefID { get; set; } = new Asn1StringType();

        public Asn1Type monitorCrossRefID() => MonitorCrossRefID;
    }

    public class MonitorStopResponse : Asn1Type
    {
        public CSTACommonArguments Extensions { get; set; } = new CSTACommonArguments();
    }

    public class RequestSystemStatusResponse : Asn1Type
    {
    }

    public class MakeCallResponse : Asn1Type
    {
    }

    public class ConsultationCallResponse : Asn1Type
    {
        public ConnectionID InitiatedCall { get; set; } = new ConnectionID();

        public CSTACommonArguments Extensions { get; set; } = new CSTACommonArguments();

        public ConnectionID initiatedCall() => InitiatedCall;
    }

    public class ForwardListItem : Asn1Type
    {
        /// <summary>The forwarding's type (an ESCFW value).</summary>
        public long ForwardingType { get; set; }

        public bool ForwardStatus { get; set; }

        public DeviceID ForwardDN { get; set; } = new DeviceID();
    }

    public class ForwardList : Asn1Type
    {
        public Asn1SequenceOf<ForwardListItem> ForwardListItem_list { get; set; } = new Asn1SequenceOf<ForwardListItem>();

        public int Length => ForwardListItem_list.Count;
    }

    public class GetForwardingResponse : Asn1Type
    {
        public CSTACommonArguments Extensions { get; set; } = new CSTACommonArguments();

        public ForwardList ForwardingList { get; set; } = new ForwardList();
    }

    /// <summary>The answer to a Set Forwarding; the SIP monitor reads it as the device's forwardings as set.</summary>
    public class SetForwardingResponse : GetForwardingResponse
    {
    }

    // ---- events ----

    public class DeliveredEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }

        public ConnectionID Connection { get; set; } = new ConnectionID();

        public SubjectDeviceID AlertingDevice { get; set; } = new SubjectDeviceID();

        public CallingDeviceID CallingDevice { get; set; } = new CallingDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public RedirectionDeviceID LastRedirectionDevice { get; set; } = new RedirectionDeviceID();

        public LocalConnectionInfo LocalConnectionInfo { get; set; } = new LocalConnectionInfo();

        public EventCause Cause { get; set; } = new EventCause();
    }

    public class ConnectionClearedEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }

        public ConnectionID DroppedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID ReleasingDevice { get; set; } = new SubjectDeviceID();

        public LocalConnectionInfo LocalConnectionInfo { get; set; } = new LocalConnectionInfo();

        public EventCause Cause { get; set; } = new EventCause();
    }

    public class OutOfServiceEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }

        public SubjectDeviceID Device { get; set; } = new SubjectDeviceID();

        public EventCause Cause { get; set; } = new EventCause();
    }

    public class BackInServiceEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }

        public SubjectDeviceID Device { get; set; } = new SubjectDeviceID();

        public EventCause Cause { get; set; } = new EventCause();
    }

    public class CallClearedEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }
    }

    public class ConferencedEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }

        public ConnectionID PrimaryOldCall { get; set; } = new ConnectionID();

        public ConnectionID SecondaryOldCall { get; set; } = new ConnectionID();

        public SubjectDeviceID ConferencingDevice { get; set; } = new SubjectDeviceID();

        public SubjectDeviceID AddedParty { get; set; } = new SubjectDeviceID();

        public ConnectionList ConferenceConnections { get; set; } = new ConnectionList();

        public EventCause Cause { get; set; } = new EventCause();

        public bool HasSecondaryOldCall() => !SecondaryOldCall.IsEmpty();
    }

    public class DivertedEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }

        public ConnectionID Connection { get; set; } = new ConnectionID();

        public SubjectDeviceID DivertingDevice { get; set; } = new SubjectDeviceID();

        public SubjectDeviceID NewDestination { get; set; } = new SubjectDeviceID();

        public EventCause Cause { get; set; } = new EventCause();
    }

    public class EstablishedEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }

        public ConnectionID EstablishedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID AnsweringDevice { get; set; } = new SubjectDeviceID();

        public CallingDeviceID CallingDevice { get; set; } = new CallingDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public RedirectionDeviceID LastRedirectionDevice { get; set; } = new RedirectionDeviceID();

        public LocalConnectionInfo LocalConnectionInfo { get; set; } = new LocalConnectionInfo();

        public EventCause Cause { get; set; } = new EventCause();
    }

    public class FailedEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }

        public ConnectionID FailedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID FailingDevice { get; set; } = new SubjectDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public EventCause Cause { get; set; } = new EventCause();
    }

    public class ForwardingEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }

        public SubjectDeviceID Device { get; set; } = new SubjectDeviceID();

        public EnumFwdType? ForwardingType { get; set; }

        public bool? ForwardStatus { get; set; }

        public DeviceID ForwardTo { get; set; } = new DeviceID();
    }

    public class HeldEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }

        public ConnectionID HeldConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID HoldingDevice { get; set; } = new SubjectDeviceID();

        public LocalConnectionInfo LocalConnectionInfo { get; set; } = new LocalConnectionInfo();

        public EventCause Cause { get; set; } = new EventCause();
    }

    public class MessageWaitingEvent : Asn1Type
    {
        public CSTABoolean MessageWaitingOn { get; set; } = new CSTABoolean();
    }

    public class OfferedEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }
    }

    public class OriginatedEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }

        public ConnectionID OriginatedConnection { get; set; } = new ConnectionID();

        public DeviceID OriginatingDevice { get; set; } = new DeviceID();

        public SubjectDeviceID CallingDevice { get; set; } = new SubjectDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public LocalConnectionInfo LocalConnectionInfo { get; set; } = new LocalConnectionInfo();

        public EventCause Cause { get; set; } = new EventCause();
    }

    public class QueuedEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }

        public ConnectionID QueuedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID Queue { get; set; } = new SubjectDeviceID();

        public CallingDeviceID CallingDevice { get; set; } = new CallingDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public RedirectionDeviceID LastRedirectionDevice { get; set; } = new RedirectionDeviceID();

        public EventCause Cause { get; set; } = new EventCause();
    }

    public class RetrievedEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }

        public ConnectionID RetrievedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID RetrievingDevice { get; set; } = new SubjectDeviceID();

        public LocalConnectionInfo LocalConnectionInfo { get; set; } = new LocalConnectionInfo();

        public EventCause Cause { get; set; } = new EventCause();
    }

    public class ServiceInitiatedEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }

        public ConnectionID InitiatedConnection { get; set; } = new ConnectionID();

        public EventCause Cause { get; set; } = new EventCause();
    }

    public class TransferedEvent : Asn1Type
    {
        public string MonitorCrossRefID { get; set; }

        public ConnectionID PrimaryOldCall { get; set; } = new ConnectionID();

        public ConnectionID SecondaryOldCall { get; set; } = new ConnectionID();

        public SubjectDeviceID TransferringDevice { get; set; } = new SubjectDeviceID();

        public SubjectDeviceID TransferredToDevice { get; set; } = new SubjectDeviceID();

        public ConnectionList TransferredConnections { get; set; } = new ConnectionList();

        public EventCause Cause { get; set; } = new EventCause();

        public bool HasSecondaryOldCall() => !SecondaryOldCall.IsEmpty();
    }
}
