/*
 * Wraps a SIPSorcery SIPUserAgent for one device and mirrors each call into the server's generic
 * CCo, connection and user objects, publishing every change as a "CallEvent". Incoming calls go
 * through Accept, which stores the pending server agent and publishes an INITIATED state; Answer,
 * Redirect, Reject or DivertCall then act on that pending call. When DivertCall caches an
 * AutoDivertCall under "DIVERT" plus the connection id, the dialogue-created handler sends a
 * REFER, and OnTransferNotify later hangs up the stored dialogue. Every end path reaches
 * CallFinished, which publishes CS_NULL/RELEASED and then drops the mirrored call so the next call
 * builds fresh objects.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.SocketsEx;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;
using TWS_Logger;



namespace Telvirex.TWS.Server.SIP.sipsorcery
{
    public class SIPClient
    {
        /// <summary>
        /// Reads straight through to the user agent, so it reflects whatever dialogue that agent
        /// currently holds.
        /// </summary>
        public SIPSorcery.SIP.SIPDialogue Dialogue
        {
            get { return m_userAgent.Dialogue; }
        }

        public VoIPMediaSession MediaSession { get; private set; }
        public bool IsCallActive
        {
            get { return m_userAgent.IsCallActive; }
        }

        public bool IsCallAccepted
        {
            get { return this.isCallAccepted; }
        }

        /// <summary>
        /// True when either side has put the call on hold, as tracked by the user agent.
        /// </summary>
        public bool IsOnHold => m_userAgent.IsOnLocalHold || m_userAgent.IsOnRemoteHold;


        private static string _sdpMimeContentType = SDP.SDP_MIME_CONTENT_TYPE;    // The mime content type of an SDP payload in a SIP request.
        /// <summary>
        /// Converted with TimeSpan.FromSeconds for blind and attended transfers and for the REFER
        /// sent when diverting.
        /// </summary>
        private static int TRANSFER_RESPONSE_TIMEOUT_SECONDS = 10;    // Timeout period when wait for transfer NOTIFY.

        /// <summary>
        /// Carries a SIP request plus the CCo and connection states to publish;
        /// UpdateGenericCCoConnection consumes it, and Request may be null, as CallFinished passes,
        /// in which case ids fall back to existing values or empty.
        /// </summary>
        public class MySIPCall
        {
            private SIPSorcery.SIP.SIPRequest _request;
            public TWS_Constants.ECCoState CCoState { get; set; }
            public TWS_Constants.EConnectionState ConnState { get; set; }
            public TWS_Constants.EConnectionDirection ConnDir { get; set; }
            public SIPSorcery.SIP.SIPRequest Request
            {
                get { return _request; }
            }
            public MySIPCall( SIPSorcery.SIP.SIPRequest request, TWS_Constants.ECCoState ccoState, TWS_Constants.EConnectionState connState ) 
            {
                _request = request;
                this.CCoState = ccoState;
                this.ConnState = connState;
                // Direction is fixed to INBOUND, and nothing in this class sets ConnDir later, so
                // the INITIATED case in UpdateGenericCCoFromCall grants Answer rather than
                // Release.
                this.ConnDir = TWS_Constants.EConnectionDirection.INBOUND;
            }
        }

        // This is the actual user agent (i.e. phone) used by this application to place, received and control calls.
        private ISocketConnection mySocket;
        /// <summary>
        /// Supplies the device number, domain and user GUIDs used in Diversion headers, connection
        /// fields and outgoing events.
        /// </summary>
        private CGenericDevice m_device;
        /// <summary>
        /// Host part appended to divert and redirect destinations, e.g. destination 2001 with proxy
        /// P becomes 2001@P.
        /// </summary>
        private string m_proxySIP;
        private SIPTransport m_sipTransport;
        private SIPUserAgent m_userAgent;
        /// <summary>
        /// Set by Accept; cleared by CallFinished and after the answered dialogue is created.
        /// </summary>
        private SIPServerUserAgent m_pendingIncomingCall;    // Used when an incoming call is ringing and the user has the option to Accept
        public event Action<SIPClient> CallAnswer;
        public event Action<SIPClient> CallEnded;
        public event Action<SIPClient, string> StatusMessage;
        public event Action<SIPClient> RemotePutOnHold;
        public event Action<SIPClient> RemoteTookOffHold;
        /// <summary>
        /// Mirrored call model rebuilt by UpdateGenericCCoFromCall; genericCCo and
        /// genericConnection are dropped by RemoveCall once the call reaches CS_NULL.
        /// </summary>
        public CGenericCCo genericCCo = null;
        public CGenericConnection genericConnection = null;
        public List<CGenericUser> genericUsers = null;
        /// <summary>
        /// True between a successful Accept and the next CallFinished.
        /// </summary>
        private bool isCallAccepted = false;
        /// <summary>
        /// Media ports for SDP offers and RTP sessions are drawn from 40000 to 48000 through
        /// GetNextPort.
        /// </summary>
        private PortRange m_portRange = null;
        /// <summary>
        /// Constructor for a new call session.
        /// </summary>
        /// <param name="sipTransport">A suitably configured SIP transport layer.</param>
        public SIPClient(SIPTransport sipTransport, string proxySIP, CGenericDevice device)
        {
            this.m_sipTransport = sipTransport;
            m_proxySIP = proxySIP;
            m_device = device;
            m_portRange = new PortRange(40000, 48000, true);

            // Initialise the User Agent that will be used to place and receive calls.
            m_userAgent = new SIPUserAgent(m_sipTransport, null);
            // Trying, ringing and answered only report status; failure, remote hangup and caller
            // cancel all end in CallFinished so the mirrored call is released.
            m_userAgent.ClientCallTrying += CallTrying;
            m_userAgent.ClientCallRinging += CallRinging;
            m_userAgent.ClientCallAnswered += CallAnswered;
            m_userAgent.ClientCallFailed += CallFailed;
            m_userAgent.OnCallHungup += CallFinished;
            m_userAgent.ServerCallCancelled += IncomingCallCancelled;
            m_userAgent.OnTransferNotify += OnTransferNotify;
            m_userAgent.OnDtmfTone += OnDtmfTone;
        }


        /// <summary>
        /// Token shared by every transfer call made by this client.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Answers the current call if we are ringing.
        /// </summary>
        public async Task<bool> Answer()
        {
            // Answer needs an earlier successful Accept; otherwise it reports through
            // StatusMessage and returns false.
            if (m_pendingIncomingCall == null)
            {
                if (this.StatusMessage != null)
                    StatusMessage(this, "There was no pending call available to answer.");

                return false;
            }
            else
            {
                // Subscribing before answering lets the divert logic run as soon as the dialogue
                // exists; the handler removes itself afterwards.
                m_pendingIncomingCall.OnDialogueCreated += pendingIncomingCall_OnDialogueCreated;
                // Answers with a fresh SDP offer on the local IPv4 address and the next port;
                // success means a dialogue came back.
                SIPDialogue answerUA = m_pendingIncomingCall.Answer(_sdpMimeContentType, GetSessionDesciption().ToString(), SIPDialogueTransferModesEnum.Default);
                return answerUA != null;
            }
        }

        /// <summary>
        /// If DivertCall cached an AutoDivertCall for this connection, the new dialogue is stored
        /// in it so OnTransferNotify can hang it up later, and a REFER to the divert target is
        /// sent. Errors are only logged, and the pending call is cleared after the try block in
        /// every case.
        /// </summary>
        private void pendingIncomingCall_OnDialogueCreated(SIPDialogue obj)
        {
            try
            {
                object cachedCall = null;
                // Same key DivertCall writes and OnTransferNotify reads; with no genericConnection
                // the key is just "DIVERT".
                cachedCall = Caching.IsObjectFromCache("DIVERT" + this.genericConnection?.m_connectionId);
                if (cachedCall != null && cachedCall is AutoDivertCall)
                {
                    Thread.Sleep(100);
                    (cachedCall as AutoDivertCall).dialogue = obj;
                    SIPURI sipURI;
                    // Example: to = 2001 and m_proxySIP = P give the Refer-To URI sip:2001@P.
                    SIPURI.TryParse("sip:" + (cachedCall as AutoDivertCall).to + "@" + m_proxySIP, out sipURI);
                    // The Diversion header names this device's number at the agent's contact host,
                    // so the divert target sees where the call came from.
                    SIPRequest sipRerefRequest = GetReferRequest(obj, sipURI, new string[] { "Diversion: <sip:" + m_device.m_CDevice.Number + "@" + m_userAgent.ContactURI.HostAddress + ">"});

                    // The transfer task is not awaited here; its outcome arrives later through
                    // OnTransferNotify.
                    Task.FromResult(m_userAgent.Transfer(sipRerefRequest, TimeSpan.FromSeconds(TRANSFER_RESPONSE_TIMEOUT_SECONDS), _cts.Token, "", "", true));
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex, "pendingIncomingCall_OnDialogueCreated");
            }
            // Unsubscribing and clearing keep a later Answer from re-running the divert logic on
            // this dialogue.
            if (m_pendingIncomingCall != null)
            {
                m_pendingIncomingCall.OnDialogueCreated -= pendingIncomingCall_OnDialogueCreated;
            }
            m_pendingIncomingCall = null;
        }

        /// <summary>
        /// Returns the first IPv4 address resolved for the machine's host name, or null when there
        /// is none; DNS exceptions are rethrown to the caller.
        /// </summary>
        public IPAddress GetLocalIPAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return null;
        }

        /// <summary>
        /// Builds the SDP offer used by Answer: one audio stream on the local IPv4 address and the
        /// next free port in m_portRange.
        /// </summary>
        private SDP GetSessionDesciption()
        {
            IPAddress localIP = GetLocalIPAddress();

            // SDP lists formats in preference order, so PCMU is offered ahead of PCMA.
            List<SDPAudioVideoMediaFormat> mediaFormats = new List<SDPAudioVideoMediaFormat>
            {
                new SDPAudioVideoMediaFormat(new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU)),
                new SDPAudioVideoMediaFormat(new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMA))
            };


            SDP offerSDP = new SDP(localIP)
            {
                Connection = new SDPConnectionInformation(localIP),
                AddressOrHost = localIP.ToString(),
                Media = new List<SDPMediaAnnouncement>
                {
                    new SDPMediaAnnouncement(
                        SDPMediaTypesEnum.audio,
                        m_portRange.GetNextPort(),
                        mediaFormats)
                }
            };


            return offerSDP;
        }

        


        /// <summary>
        /// Builds an in-dialogue REFER whose Refer-To is the target, whose Supported header carries
        /// the norefersub option tag and whose Contact is the default for the request's scheme.
        /// </summary>
        private SIPRequest GetReferRequest(SIPDialogue dialogue, SIPURI referToUri, string[] customHeaders)
        {
            SIPRequest referRequest = dialogue.GetInDialogRequest(SIPMethodsEnum.REFER, null);
            referRequest.Header.ReferTo = referToUri.ToString();
            referRequest.Header.Supported = "norefersub";
            referRequest.Header.Contact = new List<SIPContactHeader>() { SIPContactHeader.GetDefaultSIPContactHeader(referRequest.URI.Scheme) };

            // Each custom entry is added as a raw header line; a null or empty array adds nothing.
            if (customHeaders != null && customHeaders.Length > 0)
            {
                foreach (string customHeader in customHeaders)
                {
                    referRequest.Header.UnknownHeaders.Add(customHeader);
                }
            }

            return referRequest;
        }

        /// <summary>
        /// Cancels an in progress call.
        /// </summary>
        public void Cancel()
        {
            // CallDescriptor is null-checked so the message still prints when no outgoing call was
            // described.
            if (this.StatusMessage != null)
                StatusMessage(this, "Cancelling SIP call to " + m_userAgent.CallDescriptor?.Uri + ".");

            m_userAgent.Cancel();
        }

        /// <summary>
        /// Hands the incoming INVITE to the user agent and keeps the returned server agent for
        /// Answer, Redirect, Reject or DivertCall. It then publishes CS_ACTIVE/INITIATED, which
        /// offers the Answer action, whether or not AcceptCall returned an agent.
        /// </summary>
        public void Accept(SIPRequest sipRequest)
        {
            m_pendingIncomingCall = m_userAgent.AcceptCall(sipRequest);
            this.isCallAccepted = m_pendingIncomingCall != null;
            this.UpdateGenericCCoConnection(new MySIPCall(sipRequest, TWS_Constants.ECCoState.CS_ACTIVE, TWS_Constants.EConnectionState.INITIATED));
        }

        /// <summary>
        /// With a pending call, replies 302 Moved Temporarily pointing at destination@proxy with a
        /// Diversion header for this device, then publishes release locally; without one it does
        /// nothing.
        /// </summary>
        public void Redirect(String destination)
        {
            if (m_pendingIncomingCall != null)
            {
                m_pendingIncomingCall.Redirect(SIPResponseStatusCodesEnum.MovedTemporarily, SIPURI.ParseSIPURIRelaxed(destination + "@" + m_proxySIP), new string[] { "Diversion: <sip:" + m_device.m_CDevice.Number + "@" + m_userAgent.ContactURI.HostAddress + ">" });
                CallFinished(null);
            }
        }


        /// <summary>
        /// Replies 486 Busy Here to the pending call, if any; it does not itself publish a release.
        /// </summary>
        public void Reject()
        {
            m_pendingIncomingCall?.Reject(SIPResponseStatusCodesEnum.BusyHere, null, null);
        }

        /// <summary>
        /// A given dialogue is ended with a BYE over the shared transport, as OnTransferNotify does
        /// for a diverted leg; otherwise the agent's own call is hung up. Release is published in
        /// both cases.
        /// </summary>
        public void Hangup(SIPURI target=null, SIPDialogue dialogue =null)
        {

            if (dialogue != null)
            {
                dialogue.Hangup(m_sipTransport, null, null);
            }
            else
                m_userAgent.Hangup();
            this.CallFinished(null);
        }

        /// <summary>
        /// The destination must parse as a full SIP URI; otherwise the result is false and nothing
        /// is sent.
        /// </summary>
        public Task<bool> BlindTransfer(string destination, string[] customHeaders)
        {
            SIPURI transferTargetURI = null;
            if (SIPURI.TryParse(destination, out transferTargetURI))
            {
                return m_userAgent.BlindTransfer(transferTargetURI, TimeSpan.FromSeconds(TRANSFER_RESPONSE_TIMEOUT_SECONDS), _cts.Token, customHeaders, null, null);
            }
            else
            {
                if (this.StatusMessage != null)
                    StatusMessage(this, "The transfer destination was not a valid SIP URI.");

                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Asks the current call's peer to replace this call with the given dialogue, using the
        /// shared timeout and token.
        /// </summary>
        public Task<bool> AttendedTransfer(SIPDialogue transferee)
        {
            return m_userAgent.AttendedTransfer(transferee, TimeSpan.FromSeconds(TRANSFER_RESPONSE_TIMEOUT_SECONDS), _cts.Token, null, null, null);
        }

        /// <summary>
        /// Normalizes the destination through the dialing plan, then picks the method from the
        /// user's "DivertMethod" parameter (default 0). A value of 0 redirects with a 302 and
        /// returns true at once; any other value caches an AutoDivertCall and answers, so the REFER
        /// goes out once the dialogue is created. The cache branch reads genericConnection, which
        /// Accept sets up.
        /// </summary>
        public Task<bool> DivertCall(String destination)
        {
            String destinationNumber = TWS_Context.CContext.Controllers.DialingPlan.NormalizeNumberFromCallerToPbx(m_device.m_domainGuid, destination);
            
            if (TWS_Context.CContext.Controllers.Parameters.GetValue<int>("DivertMethod", 0, m_device.m_UserGuid) == 0)
            {
            Redirect(destinationNumber);
            return Task.FromResult(true);
            }
            else
            {
                // Keyed by connection id so the dialogue-created handler and OnTransferNotify find
                // this entry.
                Caching.AddObjectInCache<AutoDivertCall>("DIVERT" + this.genericConnection.m_connectionId, 10, new AutoDivertCall(this.genericConnection.m_connectionId, destinationNumber, null));
                return Answer();
            }
        }

        public void Shutdown()
        {
            // Ends the agent's own call and publishes release.
            Hangup(null);
        }

        /// <summary>
        /// Places a short outbound call from uri to user `to` on uri's host, blocks until it
        /// completes, hangs up after 500 ms if it was answered, and closes the media session.
        /// Example: uri sip:100@H and to = 200 give the target sip:200@H. All exceptions are
        /// logged, not thrown.
        /// </summary>
        public void CallFacility(SIPURI uri, string to)
        {
            String myTo = new SIPURI(to, uri.HostAddress, null).ToString();

            try
            {
                IPAddress LocalIP = null;

                // Picks the first IPv4 address of the host, as GetLocalIPAddress does; with none
                // the call is skipped and logged.
                foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        LocalIP = ip;
                        break;
                    }
                }


                if (LocalIP != null)
                {
                    // Caller name comes from uri's user, To and target are both the built URI,
                    // From is uri itself, and the Allow header lists the methods this side
                    // accepts.
                    SIPCallDescriptor sipCallDescriptor = new SIPCallDescriptor(
                                    uri.User,   // username
                                    null,   // authUsername
                                    myTo, // to
                                    uri.ToString(), // from
                                    myTo,           // target
                                    null, // outboundProxy
                                    new List<string> { "Allow: INVITE, ACK, CANCEL, OPTIONS, BYE, REFER, NOTIFY, MESSAGE, REGISTER, INFO" }, null, SIPCallDirection.Out,
                                    _sdpMimeContentType, null, null);

                    // RTP binds to the local IPv4 address and the next port, takes audio from the
                    // capture device and uses no secure media.
                    VoIPMediaSession rtpSession =  new VoIPMediaSession(new VoIPMediaSessionConfig
                    {
                        BindAddress = LocalIP,
                        BindPort = m_portRange.GetNextPort(),
                        MediaEndPoint = new MediaEndPoints
                        {
                            AudioSource = new SIPSorcery.Media.AudioExtrasSource( new AudioEncoder(), new SIPSorcery.Media.AudioSourceOptions { AudioSource = AudioSourcesEnum.CaptureDevice }),
                        },
                        RtpSecureMediaOption = RtpSecureMediaOptionEnum.None
                    });

                    Task<bool> retval = m_userAgent.Call(sipCallDescriptor, rtpSession);

                    // Reading Result blocks until the call attempt finishes; only a successful,
                    // still active call is held briefly and then hung up.
                    if (retval.Result && this.IsCallActive)
                    {
                        System.Threading.Thread.Sleep(500);
                        m_userAgent.Hangup();
                    }
                    // The media session is closed whatever the call's outcome.
                    rtpSession.Close("Hangup");
                    CLogger.Info($"result={retval.Result} call (active={this.IsCallActive}) from {uri} to {to}. LocalIP bound {LocalIP}");
                }
                else
                {
                    CLogger.Info("LocalIP null");
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }

        }

        /// <summary>
        /// Trying, ringing and answered callbacks only report the SIP status code and reason phrase
        /// to StatusMessage subscribers.
        /// </summary>
        private void CallTrying(ISIPClientUserAgent uac, SIPResponse sipResponse)
        {
            if (this.StatusMessage != null)
                StatusMessage(this, "Call trying: " + sipResponse.StatusCode + " " + sipResponse.ReasonPhrase + ".");
        }

        private void CallRinging(ISIPClientUserAgent uac, SIPResponse sipResponse)
        {
            if (this.StatusMessage != null)
                StatusMessage(this, "Call ringing: " + sipResponse.StatusCode + " " + sipResponse.ReasonPhrase + ".");
        }

        /// <summary>
        /// A failed outgoing call is also released, so the mirrored call returns to CS_NULL.
        /// </summary>
        private void CallFailed(ISIPClientUserAgent uac, string errorMessage, SIPResponse failureResponse)
        {
            if (this.StatusMessage != null)
            {
                StatusMessage(this, "Call failed: " + errorMessage + ".");
            }

            this.CallFinished(null);
        }

        private void CallAnswered(ISIPClientUserAgent uac, SIPResponse sipResponse)
        {
            if (this.StatusMessage != null)
                StatusMessage(this, "Call answered: " + sipResponse.StatusCode + " " + sipResponse.ReasonPhrase + ".");
        }

            /// <summary>
            /// Reached from hangup, failure, caller cancel, redirect and shutdown. It clears the
            /// accept flag and pending call, then publishes CS_NULL/RELEASED without a request,
            /// which sends the event if ids exist and then drops the mirrored call.
            /// </summary>
            public void CallFinished(SIPDialogue dialogue)
        {
            this.isCallAccepted = false;
            this.m_pendingIncomingCall = null;
            
            this.UpdateGenericCCoConnection(new MySIPCall(null, TWS_Constants.ECCoState.CS_NULL, TWS_Constants.EConnectionState.RELEASED));
        }

        // This handles the case where a remote party cancels an INVITE before the client app answers the call.
        private void IncomingCallCancelled(ISIPServerUserAgent uas)
        {
            CallFinished(null);
        }

        /// <summary>
        /// Handles NOTIFY bodies from a transfer. Any body containing "SIP/2.0 200" hangs up the
        /// cached divert dialogue, or the agent's own call when none is cached. Otherwise only a
        /// final status at the start counts: e.g. "SIP/2.0 486 Busy Here" is reported, followed by
        /// a 1 s wait and a hangup, while "SIP/2.0 180 Ringing" is ignored.
        /// </summary>
        public void OnTransferNotify(string sipFrag)
        {
            SIPDialogue dialogueToRelease = null;
            object cachedCall = null;
            cachedCall = Caching.IsObjectFromCache("DIVERT" + this.genericConnection?.m_connectionId);
            if (cachedCall != null && cachedCall is AutoDivertCall)
            {
                dialogueToRelease = (cachedCall as AutoDivertCall).dialogue;
            }
            if (sipFrag?.Contains("SIP/2.0 200") == true)
            {
                Hangup(null, dialogueToRelease);
            }
            else
            {
                // Need a regex to process NOTIFY messages, to process "SIP/2.0 100" status codes in
                // the body will be received as a request.
                Match statusLineMatch = Regex.Match(sipFrag, @"^SIP/2\.0 (?<statusCode>\d{3})");
                if (statusLineMatch.Success && !statusLineMatch.Result("${statusCode}").StartsWith("1"))
                {
                    SIPResponseStatusCodesEnum transferStatus = (SIPResponseStatusCodesEnum)Int32.Parse(statusLineMatch.Result("${statusCode}"));

                    if (this.StatusMessage != null)
                        StatusMessage(this, $"Transfer failed {transferStatus}");

                    if (transferStatus != SIPResponseStatusCodesEnum.Ok)
                    {
                        System.Threading.Thread.Sleep(1000);
                        Hangup(null, dialogueToRelease);
                        CLogger.Info($"{m_device.m_Device} - Transfer failed {transferStatus} then call hangup");
                    }
                }
            }
        }
        /// <summary>
        /// Reports received DTMF key and duration through StatusMessage.
        /// </summary>
        private void OnDtmfTone(byte dtmfKey, int duration)
        {
            if (this.StatusMessage != null)
                StatusMessage(this, $"DTMF event from remote call party {dtmfKey} duration {duration}.");
        }

        /// <summary>
        /// Raises RemotePutOnHold for any subscribers.
        /// </summary>
        private void OnRemotePutOnHold()
        {
            this.RemotePutOnHold?.Invoke(this);
        }

        /// <summary>
        /// Raises RemoteTookOffHold for any subscribers.
        /// </summary>
        private void OnRemoteTookOffHold()
        {
            this.RemoteTookOffHold?.Invoke(this);
        }

        /// <summary>
        /// Without a user agent, returns an already completed task so callers can still await.
        /// </summary>
        public Task SendDTMF(byte tone)
        {
            if (m_userAgent != null)
            {
                return m_userAgent.SendDtmf(tone);
            }
            else
            {
                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// Dropping both objects makes the next UpdateGenericCCoConnection build a new CCo and
        /// connection from the next request's Call-ID; genericUsers is kept.
        /// </summary>
        public void RemoveCall()
        {
            this.genericCCo = null;
            this.genericConnection = null;
        }

        /// <summary>
        /// Sets each call action flag to false explicitly, after reset(), so the switch in
        /// UpdateGenericCCoFromCall starts from a known state.
        /// </summary>
        private void ConnexionResetCallAction(CGenericConnection sessionConnexion)
        {
            sessionConnexion.m_callAction.Answer = false;
            sessionConnexion.m_callAction.AnswerWithVideo = false;
            sessionConnexion.m_callAction.Callback = false;
            sessionConnexion.m_callAction.Conference = false;
            sessionConnexion.m_callAction.DivertCall = false;
            sessionConnexion.m_callAction.DropConference = false;
            sessionConnexion.m_callAction.Hold = false;
            sessionConnexion.m_callAction.HoldConference = false;
            sessionConnexion.m_callAction.Recover = false;
            sessionConnexion.m_callAction.Release = false;
            sessionConnexion.m_callAction.SingleStepTransfer = false;
            sessionConnexion.m_callAction.Swaphold = false;
            sessionConnexion.m_callAction.Transfer = false;
            sessionConnexion.m_callAction.UnHold = false;
            sessionConnexion.m_callAction.UnholdConference = false;
        }

        /// <summary>
        /// Copies the call's state into genericCCo, which the caller must have created, and builds
        /// the connection on first use with the Call-ID and start times. It then refills connection
        /// fields, rebuilds the user list from the caller, recomputes allowed actions from the
        /// state and makes this connection the CCo's only one.
        /// </summary>
        private CGenericConnection UpdateGenericCCoFromCall(MySIPCall call)
        {
            this.genericCCo.m_ccoState = call.CCoState;
            this.genericCCo.m_ccoType = TWS_Constants.ECCoType.SIMPLE;
            if (this.genericUsers == null)
            {
                this.genericUsers = new List<CGenericUser>();
            }

            if (this.genericConnection == null)
            {
                this.genericConnection = new CGenericConnection();
                this.genericConnection.m_connectionId = call.Request?.Header?.CallId ?? "";
                this.genericConnection.m_timeStart = DateTime.Now;
                this.genericConnection.m_timeStart1 = DateTime.Now; 
            }

            this.genericConnection.m_ccoId = this.genericCCo.m_ccoId;
            // An existing connection id is kept; the request's Call-ID is used only when the id is
            // still empty.
            this.genericConnection.m_connectionId = String.IsNullOrEmpty(this.genericConnection.m_connectionId) ? call.Request?.Header?.CallId ?? "" : this.genericConnection.m_connectionId;
            this.genericConnection.m_connectionDirection = call.ConnDir;
            this.genericConnection.m_currentState = call.ConnState;
            this.genericConnection.m_deviceNumber = m_device.m_CDevice.Number;
            this.genericConnection.m_domainGuid = m_device.m_domainGuid;
            this.genericConnection.m_userGuid = m_device.m_UserGuid;

            if (this.genericUsers == null)
            {
                this.genericUsers = new List<CGenericUser>();
            }
            this.genericUsers.Clear();
            // The external party is the user part of the From URI; with no request, as on release,
            // the user list ends empty.
            string externalNumber = call.Request?.Header?.From?.FromURI?.User ?? "";
            if (!string.IsNullOrEmpty(externalNumber))
            {
                CGenericUser genericUser = (CGenericUser)this.genericConnection.setSpeaker(0, m_device.m_domainGuid, TWS_Constants.EConnectionDirection.INBOUND, externalNumber);
                this.genericUsers.Add(genericUser);
            }

            this.genericConnection.m_IsSaved = true;
            // Update the call actions
            if (this.genericConnection.m_callAction == null)
            {
                this.genericConnection.m_callAction = new CCallAction();
            }
            this.genericConnection.m_callAction.reset();
            ConnexionResetCallAction(this.genericConnection);
            // INITIATED gives Answer for inbound calls and Release for outbound; ONHOLD gives
            // Release and Hold; HOLDCONNECT gives UnHold; ACTIVE gives Release; other states, such
            // as RELEASED, leave every action off.
            switch (this.genericConnection.m_currentState)
            {
                case TWS_Constants.EConnectionState.INITIATED:
                    {
                        if (this.genericConnection.m_connectionDirection == TWS_Constants.EConnectionDirection.INBOUND)
                        {
                        this.genericConnection.m_callAction.Answer = true;
                        }
                        else
                        {
                            this.genericConnection.m_callAction.Release = true;
                        }
                    }
                    break;

                case TWS_Constants.EConnectionState.ONHOLD:
                    {
                        this.genericConnection.m_callAction.Release = true;
                        this.genericConnection.m_callAction.Hold = true;
                    }
                    break;
                case TWS_Constants.EConnectionState.HOLDCONNECT:
                    {
                        this.genericConnection.m_callAction.UnHold = true;
                        
                    } break;
                case TWS_Constants.EConnectionState.ACTIVE:
                    {
                        this.genericConnection.m_callAction.Release = true;
                    }
                    break;
                default:
                    break;
            }

            this.m_device.updateConversationSpeakers(this.genericConnection);
            this.genericCCo.m_Connections = new CGenericConnection[] { this.genericConnection };
            return this.genericConnection;
        }

        /// <summary>
        /// Ensures a CCo exists, creating one named by the request's Call-ID when it is missing or
        /// unnamed, updates it from the call and publishes a CallEvent. Example: Accept with
        /// Call-ID abc yields CCo abc and connection abc, and the event is sent.
        /// </summary>
        private void UpdateGenericCCoConnection(MySIPCall call)
        {
            CGenericConnection genericConnection = null;

            if (this.genericCCo == null || String.IsNullOrEmpty(this.genericCCo.m_ccoId))
            {
                this.genericCCo = new CGenericCCo();
                // With no request, as from CallFinished after RemoveCall, the id stays null and no
                // event is sent.
                this.genericCCo.m_ccoId = call.Request?.Header.CallId;
            }
            
            genericConnection = UpdateGenericCCoFromCall(call);

            
                // An event goes out only when both the CCo id and the connection id are non-empty.
                if (!String.IsNullOrEmpty(this.genericCCo.m_ccoId)
                    && !String.IsNullOrEmpty(genericConnection.m_connectionId))
                {
                    // Push an event on the CCo.
                    CGenericEvent genericEvent = new CGenericEvent();
                    genericEvent.genericCallEvent = new CGenericCCo[] { this.genericCCo };
                    genericEvent.eventType = "CallEvent";
                    genericEvent.objectName = m_device.m_CDevice.Number;
                    this.SendGenericEvent(genericEvent);
                    // The CS_NULL event is sent first, then the mirrored call is cleared.
                    if (this.genericCCo.m_ccoState == TWS_Constants.ECCoState.CS_NULL)
                    {
                        // Clean all vars
                        this.RemoveCall();
                    }
                }
        }

        /// <summary>
        /// Stamps the event with the device's user GUID and device GUID, then hands it to the
        /// PJSIPService singleton for delivery.
        /// </summary>
        public void SendGenericEvent(CGenericEvent ge)
        {
            ge.userGuid = this.m_device.m_UserGuid;
            ge.objectGuid = this.m_device.m_CDevice.Guid;

            PJSIPService.Instance.SendGenericEvent(ge);
        }
   }
}
