// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.PDUS: a CSTA event PDU.
// It carries the event that was set or filled: reading an event's property creates that event, and Is<Event>() tells whether it is there.
using CSTAp3XMLEd3.Ed3;

namespace CSTAp3XMLEd3.PDUS
{
    public class EventPDU
    {
        private DeliveredEvent m_deliveredEvent;

        public DeliveredEvent DeliveredEvent
        {
            get { return m_deliveredEvent ?? (m_deliveredEvent = new DeliveredEvent()); }
            set { m_deliveredEvent = value; }
        }

        public bool IsDeliveredEvent()
        {
            return m_deliveredEvent != null;
        }

        private ConnectionClearedEvent m_connectionClearedEvent;

        public ConnectionClearedEvent ConnectionClearedEvent
        {
            get { return m_connectionClearedEvent ?? (m_connectionClearedEvent = new ConnectionClearedEvent()); }
            set { m_connectionClearedEvent = value; }
        }

        public bool IsConnectionClearedEvent()
        {
            return m_connectionClearedEvent != null;
        }

        private BackInServiceEvent m_backInServiceEvent;

        public BackInServiceEvent BackInServiceEvent
        {
            get { return m_backInServiceEvent ?? (m_backInServiceEvent = new BackInServiceEvent()); }
            set { m_backInServiceEvent = value; }
        }

        public bool IsBackInServiceEvent()
        {
            return m_backInServiceEvent != null;
        }

        private ServiceInitiatedEvent m_serviceInitiatedEvent;

        public ServiceInitiatedEvent ServiceInitiatedEvent
        {
            get { return m_serviceInitiatedEvent ?? (m_serviceInitiatedEvent = new ServiceInitiatedEvent()); }
            set { m_serviceInitiatedEvent = value; }
        }

        public bool IsServiceInitiatedEvent()
        {
            return m_serviceInitiatedEvent != null;
        }

        private OriginatedEvent m_originatedEvent;

        public OriginatedEvent OriginatedEvent
        {
            get { return m_originatedEvent ?? (m_originatedEvent = new OriginatedEvent()); }
            set { m_originatedEvent = value; }
        }

        public bool IsOriginatedEvent()
        {
            return m_originatedEvent != null;
        }

        private EstablishedEvent m_establishedEvent;

        public EstablishedEvent EstablishedEvent
        {
            get { return m_establishedEvent ?? (m_establishedEvent = new EstablishedEvent()); }
            set { m_establishedEvent = value; }
        }

        public bool IsEstablishedEvent()
        {
            return m_establishedEvent != null;
        }

        private CallClearedEvent m_callClearedEvent;

        public CallClearedEvent CallClearedEvent
        {
            get { return m_callClearedEvent ?? (m_callClearedEvent = new CallClearedEvent()); }
            set { m_callClearedEvent = value; }
        }

        public bool IsCallClearedEvent()
        {
            return m_callClearedEvent != null;
        }

        private HeldEvent m_heldEvent;

        public HeldEvent HeldEvent
        {
            get { return m_heldEvent ?? (m_heldEvent = new HeldEvent()); }
            set { m_heldEvent = value; }
        }

        public bool IsHeldEvent()
        {
            return m_heldEvent != null;
        }

        private ConferencedEvent m_conferencedEvent;

        public ConferencedEvent ConferencedEvent
        {
            get { return m_conferencedEvent ?? (m_conferencedEvent = new ConferencedEvent()); }
            set { m_conferencedEvent = value; }
        }

        public bool IsConferencedEvent()
        {
            return m_conferencedEvent != null;
        }

        private DivertedEvent m_divertedEvent;

        public DivertedEvent DivertedEvent
        {
            get { return m_divertedEvent ?? (m_divertedEvent = new DivertedEvent()); }
            set { m_divertedEvent = value; }
        }

        public bool IsDivertedEvent()
        {
            return m_divertedEvent != null;
        }

        private FailedEvent m_failedEvent;

        public FailedEvent FailedEvent
        {
            get { return m_failedEvent ?? (m_failedEvent = new FailedEvent()); }
            set { m_failedEvent = value; }
        }

        public bool IsFailedEvent()
        {
            return m_failedEvent != null;
        }

        private OfferedEvent m_offeredEvent;

        public OfferedEvent OfferedEvent
        {
            get { return m_offeredEvent ?? (m_offeredEvent = new OfferedEvent()); }
            set { m_offeredEvent = value; }
        }

        public bool IsOfferedEvent()
        {
            return m_offeredEvent != null;
        }

        private OutOfServiceEvent m_outOfServiceEvent;

        public OutOfServiceEvent OutOfServiceEvent
        {
            get { return m_outOfServiceEvent ?? (m_outOfServiceEvent = new OutOfServiceEvent()); }
            set { m_outOfServiceEvent = value; }
        }

        public bool IsOutOfServiceEvent()
        {
            return m_outOfServiceEvent != null;
        }

        private QueuedEvent m_queuedEvent;

        public QueuedEvent QueuedEvent
        {
            get { return m_queuedEvent ?? (m_queuedEvent = new QueuedEvent()); }
            set { m_queuedEvent = value; }
        }

        public bool IsQueuedEvent()
        {
            return m_queuedEvent != null;
        }

        private RetrievedEvent m_retrievedEvent;

        public RetrievedEvent RetrievedEvent
        {
            get { return m_retrievedEvent ?? (m_retrievedEvent = new RetrievedEvent()); }
            set { m_retrievedEvent = value; }
        }

        public bool IsRetrievedEvent()
        {
            return m_retrievedEvent != null;
        }

        private TransferedEvent m_transferedEvent;

        public TransferedEvent TransferedEvent
        {
            get { return m_transferedEvent ?? (m_transferedEvent = new TransferedEvent()); }
            set { m_transferedEvent = value; }
        }

        public bool IsTransferedEvent()
        {
            return m_transferedEvent != null;
        }

        private ForwardingEvent m_forwardingEvent;

        public ForwardingEvent ForwardingEvent
        {
            get { return m_forwardingEvent ?? (m_forwardingEvent = new ForwardingEvent()); }
            set { m_forwardingEvent = value; }
        }

        public bool IsForwardingEvent()
        {
            return m_forwardingEvent != null;
        }

        private MessageWaitingEvent m_messageWaitingEvent;

        public MessageWaitingEvent MessageWaitingEvent
        {
            get { return m_messageWaitingEvent ?? (m_messageWaitingEvent = new MessageWaitingEvent()); }
            set { m_messageWaitingEvent = value; }
        }

        public bool IsMessageWaitingEvent()
        {
            return m_messageWaitingEvent != null;
        }
    }
}
