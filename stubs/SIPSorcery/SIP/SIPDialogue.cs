// Stand-in for the SIPSorcery library (namespace SIPSorcery.SIP): a SIP dialogue (call leg) once a call is answered:
// its Call-ID, tags, URIs, the remote target and the local CSeq, from which in-dialogue requests are built.
using System.Net;

namespace SIPSorcery.SIP
{
    public class SIPDialogue
    {
        private readonly object m_sync = new object();
        private int m_cseq;

        internal SIPDialogue(string callId, string localTag, string remoteTag, SIPURI localURI, SIPURI remoteURI, SIPURI remoteTarget, int cseq, IPEndPoint remoteEndPoint)
        {
            CallId = callId;
            LocalTag = localTag;
            RemoteTag = remoteTag;
            LocalURI = localURI;
            RemoteURI = remoteURI;
            RemoteTarget = remoteTarget ?? remoteURI;
            m_cseq = cseq;
            RemoteEndPoint = remoteEndPoint;
        }

        internal string CallId { get; }

        internal string LocalTag { get; }

        internal string RemoteTag { get; }

        internal SIPURI LocalURI { get; }

        internal SIPURI RemoteURI { get; }

        /// <summary>The remote party's Contact: in-dialogue requests are addressed and sent to it.</summary>
        internal SIPURI RemoteTarget { get; }

        /// <summary>Where the dialogue's first message came from: in-dialogue requests go there when the remote target
        /// cannot be resolved.</summary>
        internal IPEndPoint RemoteEndPoint { get; }

        internal bool IsHungup { get; private set; }

        /// <summary>A new request in this dialogue (next CSeq); outboundProxy: when set, the request is sent to it
        /// instead of to the remote target.</summary>
        public SIPRequest GetInDialogRequest(SIPMethodsEnum method, SIPEndPoint outboundProxy)
        {
            int cseq;
            lock (m_sync)
            {
                cseq = ++m_cseq;
            }

            SIPRequest request = CreateRequest(method, cseq);
            if (outboundProxy != null)
            {
                request.RemoteEndPoint = outboundProxy.EndPoint;
            }

            return request;
        }

        /// <summary>Sends a BYE (with the custom headers, "Name: value") and marks the dialogue as ended.</summary>
        public void Hangup(SIPTransport sipTransport, SIPEndPoint outboundProxy, string[] customHeaders)
        {
            IsHungup = true;
            SIPRequest bye = GetInDialogRequest(SIPMethodsEnum.BYE, outboundProxy);
            if (customHeaders != null)
            {
                bye.Header.UnknownHeaders.AddRange(customHeaders);
            }

            _ = sipTransport.SendRequestAsync(bye, System.TimeSpan.FromSeconds(32), System.Threading.CancellationToken.None, null);
        }

        internal SIPRequest CreateRequest(SIPMethodsEnum method, int cseq)
        {
            SIPRequest request = SIPRequest.Create(method, RemoteTarget, new SIPFromHeader(null, LocalURI, LocalTag), new SIPToHeader(null, RemoteURI, RemoteTag), CallId, cseq);
            try
            {
                request.RemoteEndPoint = RemoteTarget.ToEndPoint();
            }
            catch (System.Exception)
            {
                request.RemoteEndPoint = RemoteEndPoint;
            }

            return request;
        }
    }
}
