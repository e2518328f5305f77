// Stand-in for Unigone's CSTAp3V3 (the generated classes of CSTA phase III, ECMA-285, BER): the event report argument and the
// events; namespaces CSTAp3V3.CSTA_event_report_definitions and one per event module (CSTAp3V3.CSTA_delivered_event ...).
using CSTAp3V3.CSTA_call_connection_identifiers;
using CSTAp3V3.CSTA_call_control;
using CSTAp3V3.CSTA_connection_states;
using CSTAp3V3.CSTA_device_identifiers;
using Unigone.Asn1RT.Type;

namespace CSTAp3V3.CSTA_conferenced_event
{
    public class ConferencedEvent : Asn1Type
    {
        public ConnectionID PrimaryOldCall { get; set; } = new ConnectionID();

        public ConnectionID SecondaryOldCall { get; set; } = new ConnectionID();

        public bool HasSecondaryOldCall() { return !SecondaryOldCall.IsEmpty(); }

        public SubjectDeviceID ConferencingDevice { get; set; } = new SubjectDeviceID();

        public SubjectDeviceID AddedParty { get; set; } = new SubjectDeviceID();

        public ConnectionList ConferenceConnections { get; set; } = new ConnectionList();

        public int Cause { get; set; }
    }
}

namespace CSTAp3V3.CSTA_connection_cleared_event
{
    public class ConnectionClearedEvent : Asn1Type
    {
        public ConnectionID DroppedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID ReleasingDevice { get; set; } = new SubjectDeviceID();

        public int LocalConnectionInfo { get; set; }

        public int Cause { get; set; }
    }
}

namespace CSTAp3V3.CSTA_delivered_event
{
    public class DeliveredEvent : Asn1Type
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

namespace CSTAp3V3.CSTA_diverted_event
{
    public class DivertedEvent : Asn1Type
    {
        public ConnectionID Connection { get; set; } = new ConnectionID();

        public SubjectDeviceID DivertingDevice { get; set; } = new SubjectDeviceID();

        public SubjectDeviceID NewDestination { get; set; } = new SubjectDeviceID();

        public int Cause { get; set; }
    }
}

namespace CSTAp3V3.CSTA_established_event
{
    public class EstablishedEvent : Asn1Type
    {
        public ConnectionID EstablishedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID AnsweringDevice { get; set; } = new SubjectDeviceID();

        public CallingDeviceID CallingDevice { get; set; } = new CallingDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public RedirectionDeviceID LastRedirectionDevice { get; set; } = new RedirectionDeviceID();

        public int Cause { get; set; }
    }
}

namespace CSTAp3V3.CSTA_failed_event
{
    public class FailedEvent : Asn1Type
    {
        public ConnectionID FailedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID FailingDevice { get; set; } = new SubjectDeviceID();

        public CallingDeviceID CallingDevice { get; set; } = new CallingDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public int Cause { get; set; }
    }
}

namespace CSTAp3V3.CSTA_forwarding_event
{
    public class ForwardingEvent : Asn1Type
    {
        public SubjectDeviceID Device { get; set; } = new SubjectDeviceID();

        public int ForwardingType { get; set; }

        public bool ForwardStatus { get; set; }

        public DeviceID ForwardTo { get; set; } = new DeviceID();
    }
}

namespace CSTAp3V3.CSTA_held_event
{
    public class HeldEvent : Asn1Type
    {
        public ConnectionID HeldConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID HoldingDevice { get; set; } = new SubjectDeviceID();

        public int LocalConnectionInfo { get; set; }

        public int Cause { get; set; }
    }
}

namespace CSTAp3V3.CSTA_message_waiting_event
{
    public class MessageWaitingEvent : Asn1Type
    {
        public SubjectDeviceID TargetDevice { get; set; } = new SubjectDeviceID();

        public bool MessageWaitingOn { get; set; }
    }
}

namespace CSTAp3V3.CSTA_originated_event
{
    public class OriginatedEvent : Asn1Type
    {
        public ConnectionID OriginatedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID CallingDevice { get; set; } = new SubjectDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public int LocalConnectionInfo { get; set; }

        public int Cause { get; set; }
    }
}

namespace CSTAp3V3.CSTA_queued_event
{
    public class QueuedEvent : Asn1Type
    {
        public ConnectionID QueuedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID Queue { get; set; } = new SubjectDeviceID();

        public CallingDeviceID CallingDevice { get; set; } = new CallingDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public RedirectionDeviceID LastRedirectionDevice { get; set; } = new RedirectionDeviceID();

        public int Cause { get; set; }
    }
}

namespace CSTAp3V3.CSTA_retrieved_event
{
    public class RetrievedEvent : Asn1Type
    {
        public ConnectionID RetrievedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID RetrievingDevice { get; set; } = new SubjectDeviceID();

        public int Cause { get; set; }
    }
}

namespace CSTAp3V3.CSTA_service_initiated_event
{
    public class ServiceInitiatedEvent : Asn1Type
    {
        public ConnectionID InitiatedConnection { get; set; } = new ConnectionID();

        public int Cause { get; set; }

        public CallLinkageData CallLinkageData { get; set; } = new CallLinkageData();

        public bool HasCallLinkageData() { return !CallLinkageData.IsEmpty(); }
    }
}

namespace CSTAp3V3.CSTA_transferred_event
{
    public class TransferredEvent : Asn1Type
    {
        public ConnectionID PrimaryOldCall { get; set; } = new ConnectionID();

        public ConnectionID SecondaryOldCall { get; set; } = new ConnectionID();

        public bool HasSecondaryOldCall() { return !SecondaryOldCall.IsEmpty(); }

        public SubjectDeviceID TransferringDevice { get; set; } = new SubjectDeviceID();

        public SubjectDeviceID TransferredToDevice { get; set; } = new SubjectDeviceID();

        public ConnectionList TransferredConnections { get; set; } = new ConnectionList();

        public int Cause { get; set; }
    }
}

namespace CSTAp3V3.CSTA_event_report_definitions
{
    using System.Linq;
    using System.Reflection;
    using CSTAp3V3.CSTA_conferenced_event;
    using CSTAp3V3.CSTA_connection_cleared_event;
    using CSTAp3V3.CSTA_delivered_event;
    using CSTAp3V3.CSTA_diverted_event;
    using CSTAp3V3.CSTA_established_event;
    using CSTAp3V3.CSTA_failed_event;
    using CSTAp3V3.CSTA_forwarding_event;
    using CSTAp3V3.CSTA_held_event;
    using CSTAp3V3.CSTA_message_waiting_event;
    using CSTAp3V3.CSTA_originated_event;
    using CSTAp3V3.CSTA_queued_event;
    using CSTAp3V3.CSTA_retrieved_event;
    using CSTAp3V3.CSTA_service_initiated_event;
    using CSTAp3V3.CSTA_transferred_event;

    /// <summary>CallControlEvents ::= CHOICE { conferenced, connectionCleared, delivered, ..., held, originated, queued, ... }. SetValue of an event selects the
    /// alternative of its class.</summary>
    public class CallControlEvents : Asn1Type
    {
        /// <summary>
        /// This stub declares twelve call control alternatives, the members below. ECMA-285's
        /// CallControlEvents choice also has others, such as callCleared, digitsDialed and
        /// networkReached. Those have no member here, so the member lookup in SetValue below never
        /// finds them.
        /// </summary>
        public ConferencedEvent Conferenced { get; set; } = new ConferencedEvent();

        public ConnectionClearedEvent ConnectionCleared { get; set; } = new ConnectionClearedEvent();

        public DeliveredEvent Delivered { get; set; } = new DeliveredEvent();

        public DivertedEvent Diverted { get; set; } = new DivertedEvent();

        public EstablishedEvent Established { get; set; } = new EstablishedEvent();

        public FailedEvent Failed { get; set; } = new FailedEvent();

        public HeldEvent Held { get; set; } = new HeldEvent();

        public OriginatedEvent Originated { get; set; } = new OriginatedEvent();

        public QueuedEvent Queued { get; set; } = new QueuedEvent();

        public RetrievedEvent Retrieved { get; set; } = new RetrievedEvent();

        public ServiceInitiatedEvent ServiceInitiated { get; set; } = new ServiceInitiatedEvent();

        public TransferredEvent Transferred { get; set; } = new TransferredEvent();

        public override void SetValue(object value)
        {
            PropertyInfo alternative = Members().FirstOrDefault(p => value != null && p.PropertyType == value.GetType());
            if (alternative == null)
            {
                base.SetValue(value);
                return;
            }

            ((Asn1Type)alternative.GetValue(this)).SetValue(value);
        }
    }

    /// <summary>PhysicalDeviceFeatureEvents ::= CHOICE { ..., messageWaiting, ... }.</summary>
    public class PhysicalDeviceFeatureEvents : Asn1Type
    {
        public MessageWaitingEvent MessageWaiting { get; set; } = new MessageWaitingEvent();
    }

    /// <summary>LogicalDeviceFeatureEvents ::= CHOICE { ..., forwarding, ... }.</summary>
    public class LogicalDeviceFeatureEvents : Asn1Type
    {
        public ForwardingEvent Forwarding { get; set; } = new ForwardingEvent();
    }

    /// <summary>VendorSpecEvents ::= SEQUENCE { privateEvent ... }: the private event of the PBX (its security challenge).</summary>
    public class VendorSpecEvents : Asn1Type
    {
        public class _privateEvent : Asn1Type
        {
            public class _security : Asn1Type
            {
                public class _securityInfo : Asn1Type
                {
                    public byte[] String { get; set; }
                }

                public _securityInfo SecurityInfo { get; set; } = new _securityInfo();
            }

            public _security Security { get; set; } = new _security();

            public bool HasSecurity() { return !Security.IsEmpty(); }
        }

        public _privateEvent PrivateEvent { get; set; } = new _privateEvent();
    }

    /// <summary>CSTAEventReportArgument ::= SEQUENCE { crossRefIdentifier MonitorCrossRefID, eventSpecificInfo CHOICE { callControlEvents,
    /// ..., maintenanceEvents, vendorSpecEvents } }.</summary>
    public class CSTAEventReportArgument : Asn1Type
    {
        public class _eventSpecificInfo : Asn1Type
        {
            public CallControlEvents CallControlEvents { get; set; } = new CallControlEvents();

            public PhysicalDeviceFeatureEvents PhysicalDeviceFeatureEvents { get; set; } = new PhysicalDeviceFeatureEvents();

            public LogicalDeviceFeatureEvents LogicalDeviceFeatureEvents { get; set; } = new LogicalDeviceFeatureEvents();

            public VendorSpecEvents VendorSpecEvents { get; set; } = new VendorSpecEvents();

            public bool IsVendorSpecEvents() { return !VendorSpecEvents.IsEmpty(); }
        }

        public Asn1OctetStringType CrossRefIdentifier { get; set; } = new Asn1OctetStringType();

        public _eventSpecificInfo EventSpecificInfo { get; set; } = new _eventSpecificInfo();

        public Asn1OctetStringType crossRefIdentifier() { return CrossRefIdentifier; }
    }
}
