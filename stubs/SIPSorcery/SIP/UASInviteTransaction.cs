// Stand-in for the SIPSorcery library (namespace SIPSorcery.SIP): the server transaction of an incoming INVITE. All its
// responses carry one To tag; a repeated INVITE gets the last response again; a CANCEL before the final response is
// answered 200 and the INVITE 487 (then Cancelled is raised); the ACK of a non-2xx final response ends it.
using System;
using System.Threading.Tasks;

namespace SIPSorcery.SIP
{
    public class UASInviteTransaction
    {
        private readonly SIPTransport m_transport;
        private readonly SIPEndPoint m_outboundProxy;
        private readonly object m_sync = new object();
        private SIPResponse m_lastResponse;

        /// <summary>outboundProxy: when set, responses go to it instead of to the INVITE's source.</summary>
        public UASInviteTransaction(SIPTransport sipTransport, SIPRequest sipRequest, SIPEndPoint outboundProxy)
        {
            m_transport = sipTransport;
            m_outboundProxy = outboundProxy;
            Request = sipRequest;
            LocalTag = sipRequest.Header.To?.ToTag ?? CallProperties.NewId();
            m_transport.m_inviteTransactions[Branch] = this;
        }

        internal SIPRequest Request { get; }

        internal string LocalTag { get; }

        internal bool IsFinal { get; private set; }

        internal event Action Cancelled;

        private string Branch => Request.Header.Branch;

        internal void SendProvisionalResponse(SIPResponse sipResponse)
        {
            lock (m_sync)
            {
                if (!IsFinal)
                {
                    Send(sipResponse);
                }
            }
        }

        /// <summary>Sends the final response (a second one is ignored). After a 2xx the transaction ends (the ACK of a 2xx
        /// is a request of its own); after any other it waits for the ACK, 32 s at most.</summary>
        public void SendFinalResponse(SIPResponse sipResponse)
        {
            TrySendFinalResponse(sipResponse);
        }

        internal bool TrySendFinalResponse(SIPResponse sipResponse)
        {
            lock (m_sync)
            {
                if (IsFinal)
                {
                    return false;
                }

                IsFinal = true;
                Send(sipResponse);
            }

            if (sipResponse.IsSuccess)
            {
                End();
            }
            else
            {
                Task.Delay(TimeSpan.FromSeconds(32)).ContinueWith(t => End());
            }

            return true;
        }

        /// <summary>An ACK, CANCEL or repeated INVITE with this transaction's branch.</summary>
        internal void OnRequest(SIPRequest request)
        {
            switch (request.Method)
            {
                case SIPMethodsEnum.ACK:
                    End();
                    break;
                case SIPMethodsEnum.INVITE:
                    lock (m_sync)
                    {
                        if (m_lastResponse != null)
                        {
                            m_transport.SendResponseAsync(m_lastResponse);
                        }
                    }

                    break;
                case SIPMethodsEnum.CANCEL:
                    m_transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null));
                    if (TrySendFinalResponse(SIPResponse.GetResponse(Request, SIPResponseStatusCodesEnum.RequestTerminated, null)))
                    {
                        Cancelled?.Invoke();
                    }

                    break;
            }
        }

        private void Send(SIPResponse sipResponse)
        {
            if (sipResponse.StatusCode > 100 && sipResponse.Header.To != null)
            {
                sipResponse.Header.To.ToTag = LocalTag;
            }

            if (m_outboundProxy != null)
            {
                sipResponse.RemoteEndPoint = m_outboundProxy.EndPoint;
            }

            m_lastResponse = sipResponse;
            m_transport.SendResponseAsync(sipResponse);
        }

        private void End()
        {
            m_transport.m_inviteTransactions.TryRemove(Branch, out _);
        }
    }
}
