// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.PDUS: a CSTA service answer PDU; it carries the one answer that was set (Is<Answer>() tells which).
using CSTAp3XMLEd3.Ed3;

namespace CSTAp3XMLEd3.PDUS
{
    public class ServiceResponsePDU
    {
        private ErrorCode m_cSTAErrorCode;

        public ErrorCode CSTAErrorCode
        {
            get { return m_cSTAErrorCode; }
            set { m_cSTAErrorCode = value; }
        }

        public bool IsCSTAErrorCode()
        {
            return m_cSTAErrorCode != null;
        }

        private MonitorStartResponse m_monitorStartResponse;

        public MonitorStartResponse MonitorStartResponse
        {
            get { return m_monitorStartResponse; }
            set { m_monitorStartResponse = value; }
        }

        public bool IsMonitorStartResponse()
        {
            return m_monitorStartResponse != null;
        }

        private MonitorStopResponse m_monitorStopResponse;

        public MonitorStopResponse MonitorStopResponse
        {
            get { return m_monitorStopResponse; }
            set { m_monitorStopResponse = value; }
        }

        public bool IsMonitorStopResponse()
        {
            return m_monitorStopResponse != null;
        }

        private RequestSystemStatusResponse m_requestSystemStatusResponse;

        public RequestSystemStatusResponse RequestSystemStatusResponse
        {
            get { return m_requestSystemStatusResponse; }
            set { m_requestSystemStatusResponse = value; }
        }

        public bool IsRequestSystemStatusResponse()
        {
            return m_requestSystemStatusResponse != null;
        }

        private MakeCallResponse m_makeCallResponse;

        public MakeCallResponse MakeCallResponse
        {
            get { return m_makeCallResponse; }
            set { m_makeCallResponse = value; }
        }

        public bool IsMakeCallResponse()
        {
            return m_makeCallResponse != null;
        }

        private object m_consultationCallResponse;

        public object ConsultationCallResponse
        {
            get { return m_consultationCallResponse; }
            set { m_consultationCallResponse = value; }
        }

        public bool IsConsultationCallResponse()
        {
            return m_consultationCallResponse != null;
        }

        private SetForwardingResponse m_setForwardingResponse;

        public SetForwardingResponse SetForwardingResponse
        {
            get { return m_setForwardingResponse; }
            set { m_setForwardingResponse = value; }
        }

        public bool IsSetForwardingResponse()
        {
            return m_setForwardingResponse != null;
        }

        private GetForwardingResponse m_getForwardingResponse;

        public GetForwardingResponse GetForwardingResponse
        {
            get { return m_getForwardingResponse; }
            set { m_getForwardingResponse = value; }
        }

        public bool IsGetForwardingResponse()
        {
            return m_getForwardingResponse != null;
        }
    }
}
