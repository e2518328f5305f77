// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.PDUS:
// the CSTA XML messages (a service request, its answer or an event), and the factory of their XML encoder and decoder (namespace
// CSTAp3XMLEd3). Each PDU is a CHOICE: IsX() tells which alternative holds a value.
using CSTAp3XMLEd3.Ed3;
using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;

namespace CSTAp3XMLEd3
{
    public static class CSTAp3XMLEd3Factory
    {
        public static IEncoder CreateEncoder() => new ExtendedXerEncoder();

        public static IDecoder CreateDecoder() => new ExtendedXerDecoder();
    }
}

namespace CSTAp3XMLEd3.PDUS
{
    public class PDU : Asn1Type
    {
        public ServiceResponsePDU Response { get; set; } = new ServiceResponsePDU();

        public bool IsResponse() => !Response.IsEmpty();

        public EventPDU Event { get; set; } = new EventPDU();

        public bool IsEvent() => !Event.IsEmpty();

        public ServicePDU Service { get; set; } = new ServicePDU();

        public bool IsService() => !Service.IsEmpty();
    }

    /// <summary>
    /// Only these answers appear in this stub; the library's ServiceResponsePDU has an alternative
    /// for each CSTA service answer.
    /// </summary>
    public class ServiceResponsePDU : Asn1Type
    {
        public CSTAErrorCode CSTAErrorCode { get; set; } = new CSTAErrorCode();

        public bool IsCSTAErrorCode() => !CSTAErrorCode.IsEmpty();

        public MonitorStartResponse MonitorStartResponse { get; set; } = new MonitorStartResponse();

        public bool IsMonitorStartResponse() => !MonitorStartResponse.IsEmpty();

        public MonitorStopResponse MonitorStopResponse { get; set; } = new MonitorStopResponse();

        public bool IsMonitorStopResponse() => !MonitorStopResponse.IsEmpty();

        public RequestSystemStatusResponse RequestSystemStatusResponse { get; set; } = new RequestSystemStatusResponse();

        public bool IsRequestSystemStatusResponse() => !RequestSystemStatusResponse.IsEmpty();

        public MakeCallResponse MakeCallResponse { get; set; } = new MakeCallResponse();

        public bool IsMakeCallResponse() => !MakeCallResponse.IsEmpty();

        public ConsultationCallResponse ConsultationCallResponse { get; set; } = new ConsultationCallResponse();

        public bool IsConsultationCallResponse() => !ConsultationCallResponse.IsEmpty();

        public SystemStatusResponse SystemStatusResponse { get; set; } = new SystemStatusResponse();

        public bool IsSystemStatusResponse() => !SystemStatusResponse.IsEmpty();

        public SetForwardingResponse SetForwardingResponse { get; set; } = new SetForwardingResponse();

        public bool IsSetForwardingResponse() => !SetForwardingResponse.IsEmpty();

        public GetForwardingResponse GetForwardingResponse { get; set; } = new GetForwardingResponse();

        public bool IsGetForwardingResponse() => !GetForwardingResponse.IsEmpty();
    }

    /// <summary>
    /// Holds only SystemStatus in this stub; the library's ServicePDU is a CHOICE over the CSTA
    /// service requests.
    /// </summary>
    public class ServicePDU : Asn1Type
    {
        public SystemStatus SystemStatus { get; set; } = new SystemStatus();

        public bool IsSystemStatus() => !SystemStatus.IsEmpty();
    }

    public class EventPDU : Asn1Type
    {
        public DeliveredEvent DeliveredEvent { get; set; } = new DeliveredEvent();

        public bool IsDeliveredEvent() => !DeliveredEvent.IsEmpty();

        public ConnectionClearedEvent ConnectionClearedEvent { get; set; } = new ConnectionClearedEvent();

        public bool IsConnectionClearedEvent() => !ConnectionClearedEvent.IsEmpty();

        public BackInServiceEvent BackInServiceEvent { get; set; } = new BackInServiceEvent();

        public bool IsBackInServiceEvent() => !BackInServiceEvent.IsEmpty();

        public ServiceInitiatedEvent ServiceInitiatedEvent { get; set; } = new ServiceInitiatedEvent();

        public bool IsServiceInitiatedEvent() => !ServiceInitiatedEvent.IsEmpty();

        public OriginatedEvent OriginatedEvent { get; set; } = new OriginatedEvent();

        public bool IsOriginatedEvent() => !OriginatedEvent.IsEmpty();

        public EstablishedEvent EstablishedEvent { get; set; } = new EstablishedEvent();

        public bool IsEstablishedEvent() => !EstablishedEvent.IsEmpty();

        public CallClearedEvent CallClearedEvent { get; set; } = new CallClearedEvent();

        public bool IsCallClearedEvent() => !CallClearedEvent.IsEmpty();

        public HeldEvent HeldEvent { get; set; } = new HeldEvent();

        public bool IsHeldEvent() => !HeldEvent.IsEmpty();

        public ConferencedEvent ConferencedEvent { get; set; } = new ConferencedEvent();

        public bool IsConferencedEvent() => !ConferencedEvent.IsEmpty();

        public DivertedEvent DivertedEvent { get; set; } = new DivertedEvent();

        public bool IsDivertedEvent() => !DivertedEvent.IsEmpty();

        public FailedEvent FailedEvent { get; set; } = new FailedEvent();

        public bool IsFailedEvent() => !FailedEvent.IsEmpty();

        public OfferedEvent OfferedEvent { get; set; } = new OfferedEvent();

        public bool IsOfferedEvent() => !OfferedEvent.IsEmpty();

        public OutOfServiceEvent OutOfServiceEvent { get; set; } = new OutOfServiceEvent();

        public bool IsOutOfServiceEvent() => !OutOfServiceEvent.IsEmpty();

        public QueuedEvent QueuedEvent { get; set; } = new QueuedEvent();

        public bool IsQueuedEvent() => !QueuedEvent.IsEmpty();

        public RetrievedEvent RetrievedEvent { get; set; } = new RetrievedEvent();

        public bool IsRetrievedEvent() => !RetrievedEvent.IsEmpty();

        public TransferedEvent TransferedEvent { get; set; } = new TransferedEvent();

        public bool IsTransferedEvent() => !TransferedEvent.IsEmpty();

        public ForwardingEvent ForwardingEvent { get; set; } = new ForwardingEvent();

        public bool IsForwardingEvent() => !ForwardingEvent.IsEmpty();

        public MessageWaitingEvent MessageWaitingEvent { get; set; } = new MessageWaitingEvent();

        public bool IsMessageWaitingEvent() => !MessageWaitingEvent.IsEmpty();
    }
}
