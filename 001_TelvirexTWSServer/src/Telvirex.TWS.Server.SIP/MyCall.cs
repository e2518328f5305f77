/*
 * A pjsua2 call subclass that keeps one call's state for its owning MyAccount. It turns invite
 * state changes into ECCo and connection states and reports each change through UpdateGenericCCo.
 * It registers itself in myAccount.myCalls while calling, and is cleaned up and handed to
 * DisposeCall on disconnect or on a successful transfer. Audio playback and recording requests are
 * queued on PJSIPService.dispatcher and attach a MyPlayer or MyRecorder to the call's audio media.
 * A DTMF digit stops any active prompt and is forwarded as a generic event. The player and
 * recorder fields are shared by these paths.
 */
using Telvirex.TWS.GenericClass;
using TWS_Logger;
using pjsip;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TWS_Constants;
using static System.Net.Mime.MediaTypeNames;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using Newtonsoft.Json;
using System.Runtime;
using System.Runtime.Remoting.Contexts;


namespace Telvirex.TWS.Server.SIP
{
    public class MyCall : Call
    {

        /// <summary>
        /// Serialises the state callbacks (calling, confirmed, disconnected, incoming) and DTMF
        /// handling. PlayFile, RecordStart and RecordStop run on the dispatcher without taking this
        /// lock.
        /// </summary>
        private readonly object _calllocker = new object();
        public Dictionary<int, Call> connectedCalls;
        public MyAccount myAccount;
        public int ccoId;
        public ECCoState eccoState;
        public ECCoType eccoType;
        public EConnectionDirection connectionDirection;
        public EConnectionState connectionState;
        public string callerDisplayName;
        public string caller;
        public string calleeDisplayName;
        public string callee;
        public string diversion;
        public string identity;

        /// <summary>
        /// When not blank, this becomes the objectName of the DTMF events sent for this call. The
        /// first constructor sets it to null and the third sets it from its argument.
        /// </summary>
        public string resaId;
        public Dictionary<string, CGenericUser> genericUsers;

        /// <summary>
        /// At most one player and one recorder per call. A new one disposes the previous instance
        /// before replacing it.
        /// </summary>
        private MyPlayer player = null;
        private MyRecorder recorder = null;

        /// <summary>
        /// Binds to an existing pjsua call id, as for an incoming call. The other two constructors
        /// create a call object with no id yet.
        /// </summary>
        public MyCall(MyAccount acc, int callId) : base(acc, callId)
        {
            CLogger.Info("MyCall()-MyCall: {0}, {1}", acc.myInitAccount.UserName, callId);
            myAccount = acc;
            connectedCalls = new Dictionary<int, Call>();
            genericUsers = new Dictionary<string, CGenericUser>();
            resaId = null;
        }

        public MyCall(MyAccount acc) : base(acc)
        {
            CLogger.Info("MyCall()->MyCall: {0}, {1}", acc.myInitAccount.UserName);
            myAccount = acc;
            connectedCalls = new Dictionary<int, Call>();
            genericUsers = new Dictionary<string, CGenericUser>();
        }

        public MyCall(MyAccount acc, string resaid) : base(acc)
        {
            CLogger.Info("MyCall()->MyCall: {0}, {1}", acc.myInitAccount.UserName);
            myAccount = acc;
            connectedCalls = new Dictionary<int, Call>();
            genericUsers = new Dictionary<string, CGenericUser>();
            resaId = resaid;
        }


        /// <summary>
        /// Returns the same value as getSessionId, the pjsua call id; the ccoId field is not read
        /// here.
        /// </summary>
        public int getCcoId()
        {
            return getSessionId();
        }

        public int getSessionId()
        {
            int r = (int)getInfo().id;
            return r;
        }

        /// <summary>
        /// Sets a 200 OK status on a received SDP offer before base handling, so incoming offers
        /// are accepted.
        /// </summary>
        public override void onCallRxOffer(OnCallRxOfferParam prm)
        {
            try
            {
                prm.statusCode = pjsip_status_code.PJSIP_SC_OK;
                base.onCallRxOffer(prm);
                CLogger.Info("MyCall()-onCallRxOffer: {0}, {1}", myAccount.myInitAccount.UserName, prm.offer.wholeSdp);
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
            }
        }

        /// <summary>
        /// Maps the invite state to local handling. CALLING registers the call and marks it
        /// outbound, CONFIRMED marks it active, and DISCONNECTED cleans up and then disposes the
        /// call. Other states such as early or connecting change nothing. Any exception, including
        /// one from onConfirmed, is logged here.
        /// </summary>
        public override void onCallState(OnCallStateParam prm)
        {
            try
            {
                base.onCallState(prm);
                CallInfo ci = getInfo();
                CLogger.Info("MyCall()-onCallState: {0}, {1}, {2}, {3}", myAccount.myInitAccount.UserName, prm.e.pjEvent, ci.state, ci.remoteContact);
                CLogger.Info("MyCall()-UpdateGenericCCo-Start: {0}, cco: {1}, cnx: {2}, call: {3}", myAccount.myInitAccount.UserName, myAccount.genericCCos?.Count(), myAccount.genericConnexions?.Count(), myAccount.genericConnexions?.Count(), myAccount.myCalls?.Count());

                string body = prm.e.body.rxMsg.rdata.wholeMsg;
                body = prm.e.body.txMsg.tdata.wholeMsg;

                switch (ci.state)
                {
                    case pjsip_inv_state.PJSIP_INV_STATE_CALLING:
                        onCalling();
                        break;

                    case pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED:
                        onConfirmed();
                        break;

                    case pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED:
                        // Cleanup runs before the call is handed to DisposeCall, because
                        // onDisconnected still queries getInfo and the account's call maps.
                        onDisconnected();
                        onDisposeScheduled();
                        break;

                    default:
                        break;
                }
                CLogger.Info("MyCall()-UpdateGenericCCo-End: {0}, cco: {1}, cnx: {2}, call: {3}", myAccount.myInitAccount.UserName, myAccount.genericCCos?.Count(), myAccount.genericConnexions?.Count(), myAccount.genericConnexions?.Count(), myAccount.myCalls?.Count());
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
            }
        }

        /// <summary>
        /// A transfer that reports 200 OK is treated as the end of this call and gets the same
        /// cleanup and disposal as a disconnect.
        /// </summary>
        public override void onCallTransferStatus(OnCallTransferStatusParam prm)
        {
            try
            {
                CallInfo ci = getInfo();
                base.onCallTransferStatus(prm);
                if (prm.statusCode == pjsip_status_code.PJSIP_SC_OK)
                {
                    onDisconnected();
                    onDisposeScheduled();
                }

            }

            catch (Exception e)
            {
                CLogger.Error(e, true);
            }
        }

        public void onDisposeScheduled()
        {
            myAccount.DisposeCall(this);
        }

        /// <summary>
        /// Reads the call info on the dispatcher and scans every media entry; if there are several
        /// audio entries, the last one's status wins. It returns 0 when no audio media exists or
        /// when getInfo fails.
        /// </summary>
        public async System.Threading.Tasks.Task<pjsua_call_media_status> getAudioMediaSatus()
        {
            pjsua_call_media_status status = 0;
            await PJSIPService.dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    CallInfo ci = getInfo();
                    foreach (CallMediaInfo cmi in ci.media)
                    {
                        if (cmi.type == pjmedia_type.PJMEDIA_TYPE_AUDIO)
                        {
                            // Get the media status
                            status = cmi.status;
                        }
                    }
                }
                catch (Exception e1)
                {
                    CLogger.Error(e1, true);
                }
            }));
            return status;
        }

        /// <summary>
        /// True only when a player exists and has been flagged active by PlayFile; false when there
        /// is no player.
        /// </summary>
        public bool getPlayState()
        {
            bool state = false;
            CLogger.Info("MyPlayer(): {0}", myAccount.myInitAccount.UserName);
            try
            {
                return player?.isActive ?? false;
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
            }
            return state;
        }

        public override void onCallMediaState(OnCallMediaStateParam prm)
        {
            try
            {
                base.onCallMediaState(prm);
                CallInfo ci = getInfo();
                CLogger.Info("MyCall()->onCallMediaState: {0}, cs: {1}, st {2}", ci.accId, ci.state, getAudioMediaSatus());
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
            }
        }


        /// <summary>
        /// Runs under the call lock. If a prompt is playing, it disconnects the player from the
        /// call audio and raises the play-EOF event, so a keypress interrupts playback. It then
        /// sends a DTMF generic event keyed by the call id.
        /// </summary>
        public override void onDtmfDigit(OnDtmfDigitParam prm)
        {
            lock (_calllocker)
            {
                try
                {
                    base.onDtmfDigit(prm);
                    CallInfo ci = getInfo();
                    CLogger.Info("MyCall()->onDtmfDigit: {0}, {1}, {2}", prm.method, prm.digit, prm.duration);
                    if (player != null && player.isActive)
                    {
                        // An index of -1 asks pjsua2 for the call's first audio media.
                        AudioMedia aud_med = getAudioMedia(-1);
                        if (aud_med != null)
                        {
                            player.stopTransmit(aud_med);
                        }
                        OnPlayEofEvent();
                    }
                    CGenericDTMFEvent gdtmfevnt = new CGenericDTMFEvent();
                    gdtmfevnt.dtmfEvent = prm.digit;
                    gdtmfevnt.success = true;
                    CGenericEvent gevnt = new CGenericEvent();
                    gevnt.genericDTMFEvent = gdtmfevnt;
                    gevnt.eventType = "DTMFEvent";
                    if (!string.IsNullOrWhiteSpace(resaId))
                        gevnt.objectName = resaId;
                    myAccount.SendGenericEvent(gevnt, ci.id.ToString());
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                }
            }
        }

        /// <summary>
        /// Disposes any player and recorder and drops the call from myCalls. It sets the
        /// Disconnected/Destroyed states before UpdateGenericCCo so the final update reports the
        /// call as destroyed, and only then asks the account to remove it.
        /// </summary>
        private void onDisconnected()
        {
            lock (_calllocker)
            {
                try
                {
                    CLogger.Info("MyCall()->onDisconnected->Start->Cid: {0} - Count: {1}", getInfo().id, myAccount.myCalls.Count());
                    if (player != null)
                    {
                        CLogger.Info("MyCall()->onDisconnected->Player Not NULL");
                        player.Dispose();
                    }
                    if (recorder != null)
                    {
                        recorder.Dispose();
                    }

                    myAccount.myCalls.TryRemove(getInfo().id, out _);
                    connectionState = EConnectionState.EConnectionState_Disconnected;
                    eccoState = ECCoState.ECCoState_Destroyed;
                    myAccount.UpdateGenericCCo(this);
                    myAccount.RemoveCall(getInfo().id);

                    CLogger.Info("MyCall()->onDisconnected->End->Cid: {0} - Count: {1}", getInfo().id, myAccount.myCalls.Count());
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                }
            }
        }
        /// <summary>
        /// Not wrapped in try/catch, so an exception from UpdateGenericCCo reaches the handler in
        /// onCallState.
        /// </summary>
        private void onConfirmed()
        {
            lock (_calllocker)
            {
                eccoState = ECCoState.ECCoState_Active;
                connectionState = EConnectionState.EConnectionState_Confirmed;
                myAccount.UpdateGenericCCo(this);
            }
        }
        /// <summary>
        /// Adds the call to myCalls under its pjsua id; TryAdd leaves an existing entry untouched.
        /// It then marks the call as an outbound, bidirectional, initiated CCo.
        /// </summary>
        private void onCalling()
        {
            lock (_calllocker)
            {
                try
                {
                    CallInfo ci = getInfo();
                    myAccount.myCalls.TryAdd(ci.id, this);
                    eccoState = ECCoState.ECCoState_Initiated;
                    eccoType = ECCoType.ECCoType_OutBound;
                    connectionDirection = EConnectionDirection.EConnectionDirection_Bidirectional;
                    connectionState = EConnectionState.EConnectionState_Calling;

                    myAccount.UpdateGenericCCo(this);
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                }
            }
        }

        /// <summary>
        /// Only reports the current field values; it sets no state itself.
        /// </summary>
        public void onIncommingCall()
        {
            lock (_calllocker)
            {
                try
                {
                    myAccount.UpdateGenericCCo(this);
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                }
            }
        }

        /// <summary>
        /// Queued on the dispatcher, with a 1 s wait before it inspects the call. Playback starts
        /// only when audio media exists and its status is active. If not, the request is only
        /// logged and no acknowledgement is sent.
        /// </summary>
        public void PlayFile(PlugIn.PlayFileSendStart obj)
        {
            PJSIPService.dispatcher.BeginInvoke(new Func<System.Threading.Tasks.Task>(async () =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(1000);
                    CallInfo ci = getInfo();
                    CLogger.Info("MyCall()->PlayFile: {0}, {1}", ci.accId, ci.state, obj.FileName);
                    AudioMedia aud_med = getAudioMedia(-1);
                    if (aud_med != null)
                    {
                        // Get the media status
                        pjsua_call_media_status status = await getAudioMediaSatus();
                        if (status == pjsua_call_media_status.PJSUA_CALL_MEDIA_ACTIVE)
                        {
                            if (player != null)
                            {
                                player.Dispose();
                            }
                            player = new MyPlayer(this, obj.FileName);
                            // Create player and connect it to conference
                            if (!obj.Loop)
                                player.createPlayer(obj.FileName, 1);
                            else
                                player.createPlayer(obj.FileName, 0);
                            // This will connect the wav to the call
                            player.startTransmit(aud_med);
                            // Set after transmission starts; getPlayState and onDtmfDigit rely on
                            // this flag to know a prompt is running.
                            player.isActive = true;
                            myAccount.SendAck("PlayFileSendStart", 0);
                        }
                        else
                        {
                            CLogger.Info("MyCall()->PlayFile->Error->NoMediaActive");
                        }
                    }
                    else
                    {
                        CLogger.Info("MyCall()->PlayFile->Error->NoMedia");
                    }

                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                }
            }));
        }

        /// <summary>
        /// Replaces any existing recorder and feeds the call's audio into a new recorder writing to
        /// obj.FileName. Unlike PlayFile, it does not check the media status. Without audio media,
        /// nothing is recorded and no acknowledgement is sent.
        /// </summary>
        public void RecordStart(PlugIn.RecordStart obj)
        {
            PJSIPService.dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    CallInfo ci = getInfo();
                    CLogger.Info("MyCall()->RecordStart: {0}, {1}", ci.accId, ci.state, obj.FileName);
                    AudioMedia aud_med = getAudioMedia(-1);
                    if (aud_med != null)
                    {
                        if (recorder != null)
                        {
                            recorder.Dispose();
                        }
                        recorder = new MyRecorder(this, obj.FileName);
                        recorder.createRecorder(obj.FileName);
                        myAccount.endpoint.audDevManager();
                        aud_med.startTransmit(recorder);
                        recorder.isActive = true;
                        myAccount.SendAck("RecordStart", 0);
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                }
            }));
        }

        /// <summary>
        /// Disconnects the recorder only if it is flagged active, then disposes it and clears the
        /// field. The acknowledgement is sent even when no recorder existed.
        /// </summary>
        public void RecordStop(PlugIn.RecordStop obj)
        {
            PJSIPService.dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    CallInfo ci = getInfo();
                    CLogger.Info("MyCall()->RecordStop: {0}, {1}", ci.accId, ci.state);
                    AudioMedia aud_med = getAudioMedia(-1);
                    if (aud_med != null && recorder != null && recorder.isActive)
                    {
                        // Disconnect the recorder from the call
                        aud_med.stopTransmit(recorder);
                        recorder.isActive = false;
                    }
                    if (recorder != null)
                    {
                        recorder.Dispose();
                        recorder = null;
                    }
                    myAccount.SendAck("RecordStop", 0);
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                }
            }));
        }

        /// <summary>
        /// Reached from the player's end-of-file callback and from a DTMF interruption. It clears
        /// the active flag and sends a PlayEofEvent carrying the call id and the played file name.
        /// Result is fixed at "0", so Message is always "OK". If player is null, the resulting
        /// exception is caught and logged.
        /// </summary>
        public void OnPlayEofEvent()
        {
            CLogger.Info("MyPlayer()-onEof: {0}", myAccount.myInitAccount.UserName);
            try
            {
                player.isActive = false;
                PlugIn.PlayEofEventResp plg = new PlugIn.PlayEofEventResp();
                plg.Module = "SIP";
                plg.Command = "PlayEofEvent";
                plg.AccountId = myAccount.myInitAccount.AccountId;
                plg.Result = "0";
                plg.cid = getInfo().id.ToString();
                plg.FileName = player.FileName;
                plg.DeviceNumber = myAccount.myInitAccount.UserName;
                if (plg.Result == "0")
                {
                    plg.Message = "OK";
                }
                else
                {
                    plg.Message = "KO";
                }
                myAccount.SendEvent(plg);
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
            }
        }
    }

    /// <summary>
    /// A pjsua2 file player that remembers its call and file name, and carries the active flag the
    /// call reads and writes.
    /// </summary>
    public class MyPlayer : AudioMediaPlayer
    {
        MyCall myCall;
        public bool isActive;
        public string FileName;

        public MyPlayer(MyCall call, string fileName) : base()
        {
            myCall = call;
            FileName = fileName;
        }

        /// <summary>
        /// pjsua2 calls this when playback reaches the end of the file. It reports the same
        /// PlayEofEvent as a DTMF interruption.
        /// </summary>
        public override void onEof2()
        {
            base.onEof2();
            myCall.OnPlayEofEvent();
        }
    }

    /// <summary>
    /// A file recorder tied to its call. RecordStop reads isActive to decide whether the call audio
    /// must be disconnected before disposal.
    /// </summary>
    public class MyRecorder : AudioMediaRecorder
    {
        MyCall myCall;
        public bool isActive;
        public string FileName;

        public MyRecorder(MyCall call, string fileName)
        {
            myCall = call;
            FileName = fileName;
        }
    }
}
