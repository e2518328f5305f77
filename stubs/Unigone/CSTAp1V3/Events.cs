// Stand-in for Unigone's CSTAp1V3 (the generated classes of CSTA phase I, ECMA-180): the event report (CSTA_event_report_definitions)
// and the event modules (CSTA_delivered_event, CSTA_established_event ...). The report's EventInfo holds the event object; an
// event's Cause is its EventCause number.
using CSTAp1V3.CSTA_call_connection_identifiers;
using CSTAp1V3.CSTA_connection_states;
using CSTAp1V3.CSTA_device_feature_types;
using CSTAp1V3.CSTA_device_identifiers;
using Unigone.Asn1RT.Type;

namespace CSTAp1V3.CSTA_event_report_definitions
{
    /// <summary>CSTAEventReportArgument ::= SEQUENCE { crossRefIdentifier MonitorCrossRefID, eventInfo (the event) }.</summary>
    public class CSTAEventReportArgument : Asn1Type
    {
        public Asn1OctetStringType CrossRefIdentifier { get; set; } = new Asn1OctetStringType();

        public Asn1Type EventInfo { get; set; }

        public Asn1OctetStringType crossRefIdentifier() { return CrossRefIdentifier; }
    }
}

namespace CSTAp1V3.CSTA_conferenced_event
{
    public class ConferencedEventInfo : Asn1Type
    {
        public ConnectionID PrimaryOldCall { get; set; } = new ConnectionID();

        public ConnectionID SecondaryOldCall { get; set; } = new ConnectionID();

        public SubjectDeviceID ConfController { get; set; } = new SubjectDeviceID();

        public SubjectDeviceID AddedParty { get; set; } = new SubjectDeviceID();

        public ConnectionList ConferenceConnections { get; set; } = new ConnectionList();

        public int Cause { get; set; }

        public bool HasSecondaryOldCall() { return !SecondaryOldCall.IsEmpty(); }
    }
}

namespace CSTAp1V3.CSTA_connection_cleared_event
{
    public class ConnectionClearedEventInfo : Asn1Type
    {
        public ConnectionID DroppedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID ReleasingDevice { get; set; } = new SubjectDeviceID();

        public int LocalConnectionInfo { get; set; }

        public int Cause { get; set; }
    }
}

namespace CSTAp1V3.CSTA_delivered_event
{
    public class DeliveredEventInfo : Asn1Type
    {
        public ConnectionID Connection { get; set; } = new ConnectionID();

        public SubjectDeviceID AlertingDevice { get; set; } = new SubjectDeviceID();

        public CallingDeviceID CallingDevice { get; set; } = new CallingDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public RedirectionDeviceID LastRedirectionDevice { get; set; } = new RedirectionDeviceID();

        public int LocalConnectionInfo { get; set; }

        public int Cause { get; set; }
    }
}

namespace CSTAp1V3.CSTA_diverted_event
{
    public class DivertedEventInfo : Asn1Type
    {
        public ConnectionID Connection { get; set; } = new ConnectionID();

        public SubjectDeviceID DivertingDevice { get; set; } = new SubjectDeviceID();

        public CalledDeviceID NewDestination { get; set; } = new CalledDeviceID();

        public int Cause { get; set; }
    }
}

namespace CSTAp1V3.CSTA_established_event
{
    public class EstablishedEventInfo : Asn1Type
    {
        public ConnectionID EstablishedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID AnsweringDevice { get; set; } = new SubjectDeviceID();

        public CallingDeviceID CallingDevice { get; set; } = new CallingDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public RedirectionDeviceID LastRedirectionDevice { get; set; } = new RedirectionDeviceID();

        public int Cause { get; set; }
    }
}

namespace CSTAp1V3.CSTA_failed_event
{
    public class FailedEventInfo : Asn1Type
    {
        public ConnectionID FailedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID FailingDevice { get; set; } = new SubjectDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public int Cause { get; set; }
    }
}

namespace CSTAp1V3.CSTA_forwarding_event
{
    public class ForwardingEventInfo : Asn1Type
    {
        public SubjectDeviceID Device { get; set; } = new SubjectDeviceID();

        public ForwardParameter ForwardingInformation { get; set; } = new ForwardParameter();
    }
}

namespace CSTAp1V3.CSTA_held_event
{
    public class HeldEventInfo : Asn1Type
    {
        public ConnectionID HeldConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID HoldingDevice { get; set; } = new SubjectDeviceID();

        public int LocalConnectionInfo { get; set; }

        public int Cause { get; set; }
    }
}

namespace CSTAp1V3.CSTA_message_waiting_event
{
    public class MessageWaitingEventInfo : Asn1Type
    {
        public bool MessageWaitingOn { get; set; }
    }
}

namespace CSTAp1V3.CSTA_originated_event
{
    public class OriginatedEventInfo : Asn1Type
    {
        public ConnectionID OriginatedConnection { get; set; } = new ConnectionID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public int Cause { get; set; }
    }
}

namespace CSTAp1V3.CSTA_queued_event
{
    public class QueuedEventInfo : Asn1Type
    {
        public ConnectionID QueuedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID Queue { get; set; } = new SubjectDeviceID();

        public CallingDeviceID CallingDevice { get; set; } = new CallingDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public RedirectionDeviceID LastRedirectionDevice { get; set; } = new RedirectionDeviceID();

        public int Cause { get; set; }
    }
}

namespace CSTAp1V3.CSTA_retrieved_event
{
    public class RetrievedEventInfo : Asn1Type
    {
        public ConnectionID RetrievedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID RetrievingDevice { get; set; } = new SubjectDeviceID();

        public int Cause { get; set; }
    }
}

namespace CSTAp1V3.CSTA_service_initiated_event
{
    public class ServiceInitiatedEventInfo : Asn1Type
    {
        public ConnectionID InitiatedConnection { get; set; } = new ConnectionID();

        public int Cause { get; set; }
    }
}

namespace CSTAp1V3.CSTA_transferred_event
{
    public class TransferedEventInfo : Asn1Type
    {
        public ConnectionID PrimaryOldCall { get; set; } = new ConnectionID();

        public ConnectionID SecondaryOldCall { get; set; } = new ConnectionID();

        public SubjectDeviceID TransferringDevice { get; set; } = new SubjectDeviceID();

        public SubjectDeviceID TransferredDevice { get; set; } = new SubjectDeviceID();

        public ConnectionList TransferredConnections { get; set; } = new ConnectionList();

        public int Cause { get; set; }

        public bool HasSecondaryOldCall() { return !SecondaryOldCall.IsEmpty(); }
    }
}
