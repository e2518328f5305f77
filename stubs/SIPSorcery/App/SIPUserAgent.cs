// Stand-in for the SIPSorcery library (namespace SIPSorcery.SIP.App): a SIP user agent (one phone line) over a
// SIPTransport. It places calls (Call: INVITE, its provisional and final answers, ACK, digest authentication when
// challenged), takes incoming ones (AcceptCall), hangs up (BYE), cancels, transfers (REFER) and sends DTMF (INFO,
// application/dtmf-relay). Requests inside its dialogues (BYE, NOTIFY, re-INVITE) are not taken from the transport: they
// reach the transport's SIPTransportRequestReceived handler, which answers them; so OnCallHungup, OnTransferNotify and
// OnDtmfTone are never raised by the stand-in, and the line is never put on hold (IsOnLocalHold / IsOnRemoteHold false).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SIPSorcery.SIP.App
{
    public interface ISIPClientUserAgent
    {
    }

    public class SIPUserAgent : ISIPClientUserAgent
    {
        private static readonly TimeSpan s_inviteTimeout = TimeSpan.FromSeconds(32);

        private readonly SIPTransport m_transport;
        private readonly SIPEndPoint m_outboundProxy;
        private SIPRequest m_pendingInvite;

        /// <summary>outboundProxy: when set, every request and response of this agent goes to it.</summary>
        public SIPUserAgent(SIPTransport transport, SIPEndPoint outboundProxy)
        {
            m_transport = transport;
            m_outboundProxy = outboundProxy;
        }

        /// <summary>The agent itself as the client side of its call.</summary>
        public event Action<ISIPClientUserAgent, SIPResponse> ClientCallTrying;

        public event Action<ISIPClientUserAgent, SIPResponse> ClientCallRinging;

        public event Action<ISIPClientUserAgent, SIPResponse> ClientCallAnswered;

        public event Action<ISIPClientUserAgent, string, SIPResponse> ClientCallFailed;

        /// <summary>Never raised here (see the top of the file): whoever answers the BYE ends the call.</summary>
        public event Action<SIPDialogue> OnCallHungup { add { } remove { } }

        /// <summary>The caller cancelled the call taken with AcceptCall before it was answered.</summary>
        public event Action<ISIPServerUserAgent> ServerCallCancelled;

        /// <summary>Never raised here (see the top of the file): whoever answers the NOTIFY reads its sipfrag.</summary>
        public event Action<string> OnTransferNotify { add { } remove { } }

        /// <summary>Never raised here: no RTP is received.</summary>
        public event Action<byte, int> OnDtmfTone { add { } remove { } }

        /// <summary>The dialogue of the current call (placed and answered, or taken and answered).</summary>
        public SIPDialogue Dialogue { get; private set; }

        public bool IsCallActive => Dialogue != null && !Dialogue.IsHungup;

        public bool IsOnLocalHold => false;

        public bool IsOnRemoteHold => false;

        public SIPCallDescriptor CallDescriptor { get; private set; }

        /// <summary>This line's contact: its user at the transport's address as seen by the other party of the current call
        /// (sip:0.0.0.0:0 before any call).</summary>
        public SIPURI ContactURI { get; private set; } = new SIPURI(null, SIPContactHeader.UnknownHost, null);

        /// <summary>Takes an incoming INVITE: returns its answering agent, which has sent 100 Trying and 180 Ringing.</summary>
        public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest)
        {
            var transaction = new UASInviteTransaction(m_transport, inviteRequest, m_outboundProxy);
            var uas = new SIPServerUserAgent(transaction);
            transaction.Cancelled += () => ServerCallCancelled?.Invoke(uas);
            uas.OnDialogueCreated += dialogue => Dialogue = dialogue;
            ContactURI = new SIPURI(inviteRequest.Header.To?.ToURI?.User, m_transport.GetLocalEndPoint(inviteRequest.RemoteEndPoint.Address).ToString(), null);
            return uas;
        }

        /// <summary>Places a call: INVITE to the descriptor's URI with the media session's offer; true once answered 2xx
        /// (ACK sent, Dialogue set), false on a failure answer, a timeout (32 s) or Cancel.</summary>
        public async Task<bool> Call(SIPCallDescriptor sipCallDescriptor, VoIPMediaSession mediaSession)
        {
            CallDescriptor = sipCallDescriptor;
            SIPURI target = SIPURI.ParseSIPURIRelaxed(sipCallDescriptor.Uri);
            SIPURI from = SIPURI.ParseSIPURIRelaxed(sipCallDescriptor.From);
            string callId = sipCallDescriptor.CallId ?? CallProperties.NewId();
            string fromTag = CallProperties.NewId();
            string body = sipCallDescriptor.Content ?? mediaSession?.CreateOffer().ToString();
            var destination = m_outboundProxy?.EndPoint ?? SIPURI.ToEndPoint(sipCallDescriptor.OutboundProxy ?? target.Host);
            ContactURI = new SIPURI(sipCallDescriptor.Username, m_transport.GetLocalEndPoint(destination.Address).ToString(), null);

            SIPRequest invite = null;
            SIPResponse response = null;
            for (int cseq = 1; cseq <= 2; cseq++)
            {
                var next = SIPRequest.Create(SIPMethodsEnum.INVITE, target, new SIPFromHeader(null, from, fromTag), new SIPToHeader(null, SIPURI.ParseSIPURIRelaxed(sipCallDescriptor.To), null), callId, cseq);
                next.Header.Contact.Add(new SIPContactHeader(new SIPURI(sipCallDescriptor.Username, SIPContactHeader.UnknownHost, null), null));
                next.Header.UnknownHeaders.AddRange(sipCallDescriptor.CustomHeaders);
                next.Header.ContentType = sipCallDescriptor.ContentType;
                next.Body = body;
                next.RemoteEndPoint = destination;
                if (response != null && !SIPDigest.Authorize(next, response, sipCallDescriptor.AuthUsername ?? sipCallDescriptor.Username, sipCallDescriptor.Password, null))
                {
                    break;
                }

                invite = next;
                m_pendingInvite = invite;
                response = await m_transport.SendRequestAsync(invite, s_inviteTimeout, CancellationToken.None, OnProvisional).ConfigureAwait(false);
                m_pendingInvite = null;
                if (response != null && !response.IsSuccess)
                {
                    await SendAck(invite, response).ConfigureAwait(false);
                }

                if (!SIPDigest.IsChallenge(response) || sipCallDescriptor.Password == null)
                {
                    break;
                }
            }

            if (response == null || !response.IsSuccess)
            {
                ClientCallFailed?.Invoke(this, response == null ? "Timeout, no final response" : response.StatusCode + " " + response.ReasonPhrase, response);
                return false;
            }

            Dialogue = new SIPDialogue(callId, fromTag, response.Header.To?.ToTag, from, invite.Header.To.ToURI,
                response.Header.Contact.FirstOrDefault()?.ContactURI, invite.Header.CSeq, response.RemoteEndPoint);
            SIPRequest ack = Dialogue.CreateRequest(SIPMethodsEnum.ACK, invite.Header.CSeq);
            if (m_outboundProxy != null)
            {
                ack.RemoteEndPoint = m_outboundProxy.EndPoint;
            }

            await m_transport.SendRequest(ack).ConfigureAwait(false);
            ClientCallAnswered?.Invoke(this, response);
            return true;
        }

        private void OnProvisional(SIPResponse response)
        {
            if (response.StatusCode == 100)
            {
                ClientCallTrying?.Invoke(this, response);
            }
            else
            {
                ClientCallRinging?.Invoke(this, response);
            }
        }

        /// <summary>The ACK of a non-2xx final answer: same branch and Request-URI as the INVITE, the answer's To.</summary>
        private Task SendAck(SIPRequest invite, SIPResponse response)
        {
            var ack = new SIPRequest(SIPMethodsEnum.ACK, invite.URI) { Header = invite.Header.Copy(), RemoteEndPoint = invite.RemoteEndPoint };
            ack.Header.Vias = new List<string> { invite.Header.Vias[0] };
            ack.Header.To = response.Header.To;
            ack.Header.CSeqMethod = "ACK";
            ack.Header.Contact = new List<SIPContactHeader>();
            ack.Header.ContentType = null;
            return m_transport.SendRequest(ack);
        }

        /// <summary>Cancels the call being placed (CANCEL of its INVITE); the INVITE then ends with 487 and Call returns false.</summary>
        public void Cancel()
        {
            SIPRequest invite = m_pendingInvite;
            if (invite != null)
            {
                var cancel = new SIPRequest(SIPMethodsEnum.CANCEL, invite.URI) { Header = invite.Header.Copy(), RemoteEndPoint = invite.RemoteEndPoint };
                cancel.Header.Vias = new List<string> { invite.Header.Vias[0] };
                cancel.Header.CSeqMethod = "CANCEL";
                cancel.Header.Contact = new List<SIPContactHeader>();
                cancel.Header.UnknownHeaders = new List<string>();
                cancel.Header.ContentType = null;
                _ = m_transport.SendRequestAsync(cancel, s_inviteTimeout, CancellationToken.None, null);
            }
        }

        /// <summary>Ends the current call with a BYE; nothing when there is none.</summary>
        public void Hangup()
        {
            if (IsCallActive)
            {
                Dialogue.Hangup(m_transport, m_outboundProxy, null);
            }
        }

        /// <summary>Sends the REFER (built by the caller) and returns whether it was accepted (2xx) within the timeout;
        /// a 401/407 is answered once with authUsername / authPassword when given. waitForAnswer false: returns true once
        /// sent.</summary>
        public async Task<bool> Transfer(SIPRequest referRequest, TimeSpan timeout, CancellationToken ct, string authUsername, string authPassword, bool waitForAnswer)
        {
            if (m_outboundProxy != null)
            {
                referRequest.RemoteEndPoint = m_outboundProxy.EndPoint;
            }

            if (!waitForAnswer)
            {
                await m_transport.SendRequest(referRequest).ConfigureAwait(false);
                return true;
            }

            SIPResponse response = await m_transport.SendRequestAsync(referRequest, timeout, ct, null).ConfigureAwait(false);
            if (SIPDigest.IsChallenge(response) && !string.IsNullOrEmpty(authUsername) && Dialogue != null)
            {
                SIPRequest retry = Dialogue.GetInDialogRequest(SIPMethodsEnum.REFER, m_outboundProxy);
                retry.Header.ReferTo = referRequest.Header.ReferTo;
                retry.Header.Supported = referRequest.Header.Supported;
                retry.Header.Contact = referRequest.Header.Contact;
                retry.Header.UnknownHeaders.AddRange(referRequest.Header.UnknownHeaders);
                if (SIPDigest.Authorize(retry, response, authUsername, authPassword, null))
                {
                    response = await m_transport.SendRequestAsync(retry, timeout, ct, null).ConfigureAwait(false);
                }
            }

            return response != null && response.IsSuccess;
        }

        /// <summary>Blind transfer of the current call: REFER to the destination with the custom headers ("Name: value").</summary>
        public Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct, string[] customHeaders, string authUsername, string authPassword)
        {
            if (!IsCallActive)
            {
                return Task.FromResult(false);
            }

            SIPRequest refer = Dialogue.GetInDialogRequest(SIPMethodsEnum.REFER, m_outboundProxy);
            refer.Header.ReferTo = "<" + destination + ">";
            if (customHeaders != null)
            {
                refer.Header.UnknownHeaders.AddRange(customHeaders);
            }

            return Transfer(refer, timeout, ct, authUsername, authPassword, true);
        }

        /// <summary>Attended transfer: REFER of the current call's party to the transferee's party, replacing that call.</summary>
        public Task<bool> AttendedTransfer(SIPDialogue transferee, TimeSpan timeout, CancellationToken ct, string[] customHeaders, string authUsername, string authPassword)
        {
            if (!IsCallActive || transferee == null)
            {
                return Task.FromResult(false);
            }

            SIPRequest refer = Dialogue.GetInDialogRequest(SIPMethodsEnum.REFER, m_outboundProxy);
            string replaces = Uri.EscapeDataString(transferee.CallId + ";to-tag=" + transferee.RemoteTag + ";from-tag=" + transferee.LocalTag);
            refer.Header.ReferTo = "<" + transferee.RemoteTarget + "?Replaces=" + replaces + ">";
            if (customHeaders != null)
            {
                refer.Header.UnknownHeaders.AddRange(customHeaders);
            }

            return Transfer(refer, timeout, ct, authUsername, authPassword, true);
        }

        /// <summary>Sends the DTMF key (0-9, 10 = *, 11 = #, 12-15 = A-D) in an INFO of the current call.</summary>
        public Task SendDtmf(byte tone)
        {
            if (!IsCallActive)
            {
                return Task.FromResult(0);
            }

            SIPRequest info = Dialogue.GetInDialogRequest(SIPMethodsEnum.INFO, m_outboundProxy);
            info.Header.ContentType = "application/dtmf-relay";
            info.Body = "Signal=" + "0123456789*#ABCD"[tone & 15] + "\r\nDuration=160\r\n";
            return m_transport.SendRequestAsync(info, TimeSpan.FromSeconds(32), CancellationToken.None, null);
        }
    }
}
