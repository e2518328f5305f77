// Stand-in for Unigone's CSTAp2V3 (the generated classes of CSTA phase II, ECMA-218): the event report (CSTA_event_report_definitions)
// and the event modules (CSTA_delivered_event, CSTA_established_event, the agent state events ...). An event's Cause is its EventCause
// number. The event report's CallEvent holds the call or feature event (connection cleared, forwarding ...) that was reported.
using CSTAp2V3.CSTA_agent_busy_event;
using CSTAp2V3.CSTA_call_connection_identifiers;
using CSTAp2V3.CSTA_connection_states;
using CSTAp2V3.CSTA_device_feature_types;
using CSTAp2V3.CSTA_device_identifiers;
using CSTAp2V3.CSTA_logged_off_event;
using CSTAp2V3.CSTA_logged_on_event;
using CSTAp2V3.CSTA_not_ready_event;
using CSTAp2V3.CSTA_ready_event;
using CSTAp2V3.CSTA_working_after_call_event;
using Unigone.Asn1RT.Type;

namespace CSTAp2V3.CSTA_event_report_definitions
{
    /// <summary>AgentStateEvent ::= CHOICE { loggedOnEvent, loggedOffEvent, notReadyEvent, readyEvent, agentBusyEvent, workingAfterCallEvent }.</summary>
    public class AgentStateEvent : Asn1Type
    {
        public LoggedOnEvent LoggedOnEvent { get; set; } = new LoggedOnEvent();

        public LoggedOffEvent LoggedOffEvent { get; set; } = new LoggedOffEvent();

        public NotReadyEvent NotReadyEvent { get; set; } = new NotReadyEvent();

        public ReadyEvent ReadyEvent { get; set; } = new ReadyEvent();

        public AgentBusyEvent AgentBusyEvent { get; set; } = new AgentBusyEvent();

        public WorkingAfterCallEvent WorkingAfterCallEvent { get; set; } = new WorkingAfterCallEvent();

        public bool IsLoggedOnEvent() { return !LoggedOnEvent.IsEmpty(); }

        public bool IsLoggedOffEvent() { return !LoggedOffEvent.IsEmpty(); }

        public bool IsNotReadyEvent() { return !NotReadyEvent.IsEmpty(); }

        public bool IsReadyEvent() { return !ReadyEvent.IsEmpty(); }

        public bool IsAgentBusyEvent() { return !AgentBusyEvent.IsEmpty(); }

        public bool IsWorkingAfterCallEvent() { return !WorkingAfterCallEvent.IsEmpty(); }
    }

    /// <summary>EventSpecificInfo ::= CHOICE { callControlEvents, agentStateEvents, maintenanceEvents, ... }: CallEvent holds a call
    /// control event object, MaintenanceEvent a maintenance event object.</summary>
    public class EventSpecificInfo : Asn1Type
    {
        public Asn1Type CallEvent { get; set; }

        public AgentStateEvent AgentStateEvent { get; set; } = new AgentStateEvent();

        public Asn1Type MaintenanceEvent { get; set; }

        public CSTAp2V3.CSTA_private_event.PrivateEvent PrivateEvent { get; set; } = new CSTAp2V3.CSTA_private_event.PrivateEvent();

        public bool IsMaintenanceEvent() { return MaintenanceEvent != null; }

        public bool IsPrivateEvent() { return !PrivateEvent.IsEmpty(); }
    }

    /// <summary>CSTAEventReportArgument ::= SEQUENCE { crossRefIdentifier MonitorCrossRefID, eventSpecificInfo EventSpecificInfo }.</summary>
    public class CSTAEventReportArgument : Asn1Type
    {
        public Asn1OctetStringType CrossRefIdentifier { get; set; } = new Asn1OctetStringType();

        public EventSpecificInfo EventSpecificInfo { get; set; } = new EventSpecificInfo();

        public Asn1OctetStringType crossRefIdentifier() { return CrossRefIdentifier; }
    }
}

namespace CSTAp2V3.CSTA_agent_busy_event
{
    public class AgentBusyEvent : Asn1Type
    {
        public byte[] AgentID { get; set; }

        public DeviceID AgentGroup { get; set; } = new DeviceID();

        public Asn1EnumeratedType Cause { get; set; } = new Asn1EnumeratedType();

        public bool HasAgentID() { return AgentID != null; }

        public bool HasAgentGroup() { return !AgentGroup.IsEmpty(); }

        public bool HasCause() { return !Cause.IsEmpty(); }
    }
}

namespace CSTAp2V3.CSTA_conferenced_event
{
    public class ConferencedEvent : Asn1Type
    {
        public ConnectionID PrimaryOldCall { get; set; } = new ConnectionID();

        public ConnectionID SecondaryOldCall { get; set; } = new ConnectionID();

        public SubjectDeviceID ConfController { get; set; } = new SubjectDeviceID();

        public SubjectDeviceID AddedParty { get; set; } = new SubjectDeviceID();

        public ConnectionList ConferenceConnections { get; set; } = new ConnectionList();

        public int Cause { get; set; }

        public byte[] CorrelatorData { get; set; }

        public bool HasSecondaryOldCall() { return !SecondaryOldCall.IsEmpty(); }

        public bool HasCorrelatorData() { return CorrelatorData != null; }
    }
}

namespace CSTAp2V3.CSTA_connection_cleared_event
{
    public class ConnectionClearedEvent : Asn1Type
    {
        public ConnectionID DroppedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID ReleasingDevice { get; set; } = new SubjectDeviceID();

        public int Cause { get; set; }
    }
}

namespace CSTAp2V3.CSTA_delivered_event
{
    public class DeliveredEvent : Asn1Type
    {
        public ConnectionID Connection { get; set; } = new ConnectionID();

        public SubjectDeviceID AlertingDevice { get; set; } = new SubjectDeviceID();

        public CallingDeviceID CallingDevice { get; set; } = new CallingDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public RedirectionDeviceID LastRedirectionDevice { get; set; } = new RedirectionDeviceID();

        public int Cause { get; set; }

        public byte[] CorrelatorData { get; set; }

        public bool HasCorrelatorData() { return CorrelatorData != null; }
    }
}

namespace CSTAp2V3.CSTA_diverted_event
{
    public class DivertedEvent : Asn1Type
    {
        public ConnectionID Connection { get; set; } = new ConnectionID();

        public SubjectDeviceID DivertingDevice { get; set; } = new SubjectDeviceID();

        public SubjectDeviceID NewDestination { get; set; } = new SubjectDeviceID();

        public int Cause { get; set; }

        public byte[] CorrelatorData { get; set; }

        public bool HasCorrelatorData() { return CorrelatorData != null; }
    }
}

namespace CSTAp2V3.CSTA_established_event
{
    public class EstablishedEvent : Asn1Type
    {
        public ConnectionID EstablishedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID AnsweringDevice { get; set; } = new SubjectDeviceID();

        public CallingDeviceID CallingDevice { get; set; } = new CallingDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public RedirectionDeviceID LastRedirectionDevice { get; set; } = new RedirectionDeviceID();

        public int Cause { get; set; }

        public byte[] CorrelatorData { get; set; }

        public bool HasCorrelatorData() { return CorrelatorData != null; }
    }
}

namespace CSTAp2V3.CSTA_failed_event
{
    public class FailedEvent : Asn1Type
    {
        public ConnectionID FailedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID FailingDevice { get; set; } = new SubjectDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public int Cause { get; set; }
    }
}

namespace CSTAp2V3.CSTA_forwarding_event
{
    public class ForwardingEvent : Asn1Type
    {
        public SubjectDeviceID Device { get; set; } = new SubjectDeviceID();

        public ForwardParameter ForwardingInformation { get; set; } = new ForwardParameter();
    }
}

namespace CSTAp2V3.CSTA_held_event
{
    public class HeldEvent : Asn1Type
    {
        public ConnectionID HeldConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID HoldingDevice { get; set; } = new SubjectDeviceID();

        public int LocalConnectionInfo { get; set; }

        public int Cause { get; set; }
    }
}

namespace CSTAp2V3.CSTA_logged_off_event
{
    public class LoggedOffEvent : Asn1Type
    {
        public byte[] AgentID { get; set; }

        public DeviceID AgentGroup { get; set; } = new DeviceID();

        public Asn1EnumeratedType Cause { get; set; } = new Asn1EnumeratedType();

        public bool HasAgentID() { return AgentID != null; }

        public bool HasAgentGroup() { return !AgentGroup.IsEmpty(); }

        public bool HasCause() { return !Cause.IsEmpty(); }
    }
}

namespace CSTAp2V3.CSTA_logged_on_event
{
    public class LoggedOnEvent : Asn1Type
    {
        public byte[] AgentID { get; set; }

        public DeviceID AgentGroup { get; set; } = new DeviceID();

        public Asn1EnumeratedType Cause { get; set; } = new Asn1EnumeratedType();

        public bool HasAgentID() { return AgentID != null; }

        public bool HasAgentGroup() { return !AgentGroup.IsEmpty(); }

        public bool HasCause() { return !Cause.IsEmpty(); }
    }
}

namespace CSTAp2V3.CSTA_message_waiting_event
{
    public class MessageWaitingEvent : Asn1Type
    {
        public bool MessageWaitingOn { get; set; }
    }
}

namespace CSTAp2V3.CSTA_not_ready_event
{
    public class NotReadyEvent : Asn1Type
    {
        public byte[] AgentID { get; set; }

        public Asn1EnumeratedType Cause { get; set; } = new Asn1EnumeratedType();

        public bool HasAgentID() { return AgentID != null; }

        public bool HasCause() { return !Cause.IsEmpty(); }
    }
}

namespace CSTAp2V3.CSTA_originated_event
{
    public class OriginatedEvent : Asn1Type
    {
        public ConnectionID OriginatedConnection { get; set; } = new ConnectionID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public int Cause { get; set; }

        public byte[] CorrelatorData { get; set; }

        public bool HasCorrelatorData() { return CorrelatorData != null; }
    }
}

namespace CSTAp2V3.CSTA_queued_event
{
    public class QueuedEvent : Asn1Type
    {
        public ConnectionID QueuedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID Queue { get; set; } = new SubjectDeviceID();

        public CallingDeviceID CallingDevice { get; set; } = new CallingDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public RedirectionDeviceID LastRedirectionDevice { get; set; } = new RedirectionDeviceID();

        public int Cause { get; set; }

        public byte[] CorrelatorData { get; set; }

        public bool HasCorrelatorData() { return CorrelatorData != null; }
    }
}

namespace CSTAp2V3.CSTA_ready_event
{
    public class ReadyEvent : Asn1Type
    {
        public byte[] AgentID { get; set; }

        public Asn1EnumeratedType Cause { get; set; } = new Asn1EnumeratedType();

        public bool HasAgentID() { return AgentID != null; }

        public bool HasCause() { return !Cause.IsEmpty(); }
    }
}

namespace CSTAp2V3.CSTA_retrieved_event
{
    public class RetrievedEvent : Asn1Type
    {
        public ConnectionID RetrievedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID RetrievingDevice { get; set; } = new SubjectDeviceID();

        public int Cause { get; set; }
    }
}

namespace CSTAp2V3.CSTA_service_initiated_event
{
    public class ServiceInitiatedEvent : Asn1Type
    {
        public ConnectionID InitiatedConnection { get; set; } = new ConnectionID();

        public int Cause { get; set; }
    }
}

namespace CSTAp2V3.CSTA_transferred_event
{
    public class TransferedEvent : Asn1Type
    {
        public ConnectionID PrimaryOldCall { get; set; } = new ConnectionID();

        public ConnectionID SecondaryOldCall { get; set; } = new ConnectionID();

        public SubjectDeviceID TransferringDevice { get; set; } = new SubjectDeviceID();

        public SubjectDeviceID TransferredDevice { get; set; } = new SubjectDeviceID();

        public ConnectionList TransferredConnections { get; set; } = new ConnectionList();

        public int Cause { get; set; }

        public byte[] CorrelatorData { get; set; }

        public bool HasSecondaryOldCall() { return !SecondaryOldCall.IsEmpty(); }

        public bool HasCorrelatorData() { return CorrelatorData != null; }
    }
}

namespace CSTAp2V3.CSTA_working_after_call_event
{
    public class WorkingAfterCallEvent : Asn1Type
    {
        public byte[] AgentID { get; set; }

        public DeviceID AgentGroup { get; set; } = new DeviceID();

        public Asn1EnumeratedType Cause { get; set; } = new Asn1EnumeratedType();

        public bool HasAgentID() { return AgentID != null; }

        public bool HasAgentGroup() { return !AgentGroup.IsEmpty(); }

        public bool HasCause() { return !Cause.IsEmpty(); }
    }
}

namespace CSTAp2V3.CSTA_private_event
{
    /// <summary>PrivateEvent ::= OCTET STRING (the vendor's octets).</summary>
    public class PrivateEvent : Asn1OctetStringType
    {
    }
}
