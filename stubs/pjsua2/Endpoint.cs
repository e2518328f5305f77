// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip:
// the library object (Endpoint). With no network, the stand-in is its own registrar and proxy: every account of the one
// Endpoint that asks to register at this machine is registered at once (onRegState 200; a registrar elsewhere cannot be
// reached: onRegState 408 and the account stays unregistered), and a call to sip:user@... reaches the registered
// account of that user as an incoming call. Answer, hangup, transfer (REFER) and DTMF change both sides of a call; the
// callbacks run one after the other on one thread, as pjsua's worker thread runs them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace pjsip
{
    /// <summary>
    /// Holds both sides of every call as CallSlot records in one table under m_sync, and reports
    /// each change by Post to the worker thread that libCreate starts, so callbacks arrive in the
    /// order the changes were made. A Post before libCreate is dropped, and so is any Post after
    /// libDestroy has completed the queue. No SIP message goes on a network: the text only fills
    /// the callback parameters.
    /// </summary>
    public class Endpoint
    {
        private static readonly object s_lock = new object();
        private static Endpoint s_instance;

        [ThreadStatic]
        private static bool t_registered;

        private readonly object m_sync = new object();
        private readonly List<Account> m_accounts = new List<Account>();
        private readonly Dictionary<int, CallSlot> m_calls = new Dictionary<int, CallSlot>();
        private readonly AudDevManager m_audDevManager = new AudDevManager();
        private BlockingCollection<Action> m_callbacks;
        private uint m_clockRate = new MediaConfig().clockRate;
        private uint m_sipPort = 5060;
        private int m_lastAccountId = -1;
        private int m_lastCallId = -1;
        private int m_lastTransportId = -1;

        /// <summary>There is one library object per process at a time, as in pjsua2; libDestroy ends it.</summary>
        public Endpoint()
        {
            lock (s_lock)
            {
                if (s_instance != null)
                {
                    throw new InvalidOperationException("pjsua2: the library object already exists");
                }

                s_instance = this;
            }
        }

        internal static Endpoint Current => s_instance;

        internal static Endpoint Required => s_instance ?? throw new InvalidOperationException("pjsua2: the library is not created");

        /// <summary>The conference bridge, running from libStart.</summary>
        internal ConfBridge Bridge { get; private set; }

        internal uint ClockRate => m_clockRate;

        public void libCreate()
        {
            var callbacks = new BlockingCollection<Action>();
            m_callbacks = callbacks;
            new Thread(() => RunCallbacks(callbacks)) { IsBackground = true, Name = "pjsua worker" }.Start();
        }

        public void libInit(EpConfig prmEpConfig)
        {
            // Only the media clock rate is taken from the config, and a zero rate keeps the
            // default; pjsua2's libInit also applies the UA, log and other media settings, none of
            // which this stub reads.
            if (prmEpConfig.medConfig.clockRate > 0)
            {
                m_clockRate = prmEpConfig.medConfig.clockRate;
            }
        }

        public bool libIsThreadRegistered()
        {
            return t_registered;
        }

        public void libRegisterThread(string name)
        {
            // The name is ignored and only a per-thread flag is set, whereas pjsua2 registers the
            // calling thread with pjlib.
            t_registered = true;
        }

        /// <summary>The SIP port only names this machine's contact in the messages: the stand-in opens no socket.</summary>
        public int transportCreate(pjsip_transport_type_e type, TransportConfig cfg)
        {
            m_sipPort = cfg.port;
            return Interlocked.Increment(ref m_lastTransportId);
        }

        public AudDevManager audDevManager()
        {
            return m_audDevManager;
        }

        public void libStart()
        {
            Bridge = new ConfBridge(m_clockRate);
        }

        /// <summary>Ends every call without callbacks, forgets the accounts and ends the library object.</summary>
        public void libDestroy()
        {
            lock (m_sync)
            {
                foreach (var call in m_calls.Values)
                {
                    call.State = pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED;
                    call.Call = null;
                }

                m_calls.Clear();
                m_accounts.Clear();
            }

            Bridge?.Stop();
            m_callbacks?.CompleteAdding();
            lock (s_lock)
            {
                if (s_instance == this)
                {
                    s_instance = null;
                }
            }
        }

        internal void Post(Action callback)
        {
            try
            {
                m_callbacks?.Add(callback);
            }
            catch (InvalidOperationException)
            {
                // the library is destroyed: nothing more is called back
            }
        }

        internal void AddAccount(Account account, AccountConfig cfg)
        {
            lock (m_sync)
            {
                if (m_accounts.Contains(account))
                {
                    throw new InvalidOperationException("pjsua2: the account is already created");
                }

                account.Id = ++m_lastAccountId;
                account.IdUri = cfg.idUri;
                account.User = SipText.User(cfg.idUri);
                m_accounts.Add(account);
                if (!string.IsNullOrEmpty(cfg.regConfig.registrarUri))
                {
                    account.Registered = IsThisMachine(SipText.Host(cfg.regConfig.registrarUri));
                    var code = account.Registered ? pjsip_status_code.PJSIP_SC_OK : pjsip_status_code.PJSIP_SC_REQUEST_TIMEOUT;
                    Post(() => account.onRegState(new OnRegStateParam { code = code }));
                }
            }
        }

        /// <summary>Unregisters the account and ends its calls; only the other sides of those calls are called back.</summary>
        internal void RemoveAccount(Account account)
        {
            lock (m_sync)
            {
                if (!m_accounts.Remove(account))
                {
                    return;
                }

                account.Registered = false;
                foreach (var call in m_calls.Values.Where(c => c.Account == account).ToList())
                {
                    call.Call = null;
                    if (call.State != pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED)
                    {
                        Hangup(call, pjsip_status_code.PJSIP_SC_OK);
                    }
                }
            }
        }

        internal void MakeCall(Call call, string dstUri, CallSlot transferor)
        {
            lock (m_sync)
            {
                if (call.Slot != null)
                {
                    throw new InvalidOperationException("pjsua2: the call is already made");
                }

                var caller = NewSlot(call.Account, call, false);
                caller.SipCallId = Guid.NewGuid().ToString("N") + "@127.0.0.1";
                caller.CallerUri = call.Account.IdUri;
                caller.CallerTag = NewTag();
                caller.CalleeUri = dstUri;
                caller.CalleeTag = NewTag();
                caller.Transferor = transferor;
                caller.RemoteContact = "<" + dstUri + ">";
                string referredBy = transferor == null ? "" : "Referred-By: <" + transferor.Account.IdUri + ">\r\n";
                string invite = SipText.Request(caller, "INVITE", m_sipPort, referredBy);
                SetState(caller, pjsip_inv_state.PJSIP_INV_STATE_CALLING, invite, false);

                string user = SipText.User(dstUri);
                var target = m_accounts.LastOrDefault(a => a.Registered && a.User == user);
                if (target == null)
                {
                    Disconnect(caller, SipText.Response(caller, 404, "INVITE", m_sipPort), true);
                    Transfer(caller, 404);
                    return;
                }

                var callee = NewSlot(target, null, true);
                callee.SipCallId = caller.SipCallId;
                callee.CallerUri = caller.CallerUri;
                callee.CallerTag = caller.CallerTag;
                callee.CalleeUri = caller.CalleeUri;
                callee.CalleeTag = caller.CalleeTag;
                callee.State = callee.InfoState = pjsip_inv_state.PJSIP_INV_STATE_INCOMING;
                callee.Peer = caller;
                caller.Peer = callee;
                caller.RemoteContact = Contact(target.User);
                callee.RemoteContact = Contact(call.Account.User);
                Post(() => target.onIncomingCall(new OnIncomingCallParam { callId = callee.Id, rdata = new SipRxData { wholeMsg = invite } }));
            }
        }

        internal CallSlot Attach(Call call, int callId)
        {
            lock (m_sync)
            {
                if (!m_calls.TryGetValue(callId, out var slot))
                {
                    throw new InvalidOperationException("pjsua2: no call " + callId);
                }

                slot.Call = call;
                return slot;
            }
        }

        /// <summary>Unbinds a disposed Call object from its call, hanging the call up if it is still going.</summary>
        internal void Detach(Call call)
        {
            lock (m_sync)
            {
                var slot = call.Slot;
                if (slot == null)
                {
                    return;
                }

                if (slot.Call == call)
                {
                    slot.Call = null;
                }

                if (slot.State != pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED)
                {
                    Hangup(slot, pjsip_status_code.PJSIP_SC_OK);
                }
            }
        }

        /// <summary>A provisional answer (1xx) rings both sides; 2xx connects them with media; 3xx-6xx rejects the call.</summary>
        internal void Answer(CallSlot call, pjsip_status_code statusCode)
        {
            int code = statusCode == 0 ? 200 : (int)statusCode;
            lock (m_sync)
            {
                if (!call.Incoming || (call.State != pjsip_inv_state.PJSIP_INV_STATE_INCOMING && call.State != pjsip_inv_state.PJSIP_INV_STATE_EARLY))
                {
                    throw new InvalidOperationException("pjsua2: a call in state " + call.State + " cannot be answered");
                }

                var caller = call.Peer;
                string response = SipText.Response(call, code, "INVITE", m_sipPort);
                if (code < 200)
                {
                    if (call.State == pjsip_inv_state.PJSIP_INV_STATE_EARLY)
                    {
                        return;
                    }

                    SetState(call, pjsip_inv_state.PJSIP_INV_STATE_EARLY, response, false);
                    SetState(caller, pjsip_inv_state.PJSIP_INV_STATE_EARLY, response, true);
                    Transfer(caller, code);
                }
                else if (code < 300)
                {
                    StartMedia(call);
                    SetState(call, pjsip_inv_state.PJSIP_INV_STATE_CONNECTING, response, false);
                    StartMedia(caller);
                    SetState(caller, pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED, response, true);
                    Transfer(caller, code);
                    SetState(call, pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED, SipText.Request(call, "ACK", m_sipPort), true);
                }
                else
                {
                    Disconnect(call, response, false);
                    Disconnect(caller, response, true);
                    Transfer(caller, code);
                }
            }
        }

        /// <summary>BYE on a connected call, a rejection (603 unless a final code is given) on an incoming one, CANCEL on an outgoing one.</summary>
        internal void Hangup(CallSlot call, pjsip_status_code statusCode)
        {
            lock (m_sync)
            {
                if (call.State == pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED)
                {
                    throw new InvalidOperationException("pjsua2: the call is not active");
                }

                var peer = call.Peer;
                if (call.State == pjsip_inv_state.PJSIP_INV_STATE_CONNECTING || call.State == pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED)
                {
                    string bye = SipText.Request(call, "BYE", m_sipPort);
                    Disconnect(call, bye, false);
                    Disconnect(peer, bye, true);
                }
                else if (call.Incoming)
                {
                    int code = (int)statusCode >= 300 ? (int)statusCode : 603;
                    string response = SipText.Response(call, code, "INVITE", m_sipPort);
                    Disconnect(call, response, false);
                    Disconnect(peer, response, true);
                    Transfer(peer, code);
                }
                else
                {
                    string cancel = SipText.Request(call, "CANCEL", m_sipPort);
                    Disconnect(call, cancel, false);
                    Disconnect(peer, SipText.Response(call, 487, "INVITE", m_sipPort), true);
                }
            }
        }

        /// <summary>REFER: the other side of the call calls dest, Referred-By this call's account; this call hears how that call goes.</summary>
        internal void Xfer(CallSlot call, string dest)
        {
            lock (m_sync)
            {
                var transferee = call.Peer;
                if (call.State == pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED || transferee == null || transferee.State == pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED)
                {
                    throw new InvalidOperationException("pjsua2: there is no call to transfer");
                }

                var trying = new OnCallTransferStatusParam { statusCode = pjsip_status_code.PJSIP_SC_TRYING };
                Post(() => CallOf(call)?.onCallTransferStatus(trying));
                // The transferee's application is not asked and gets no Call object of its own:
                // the new call is a plain Call, whose callbacks do nothing. In pjsua2 the
                // transferee first gets onCallTransferRequest, where it may refuse or supply its
                // own Call as newCall.
                MakeCall(new Call(transferee.Account), dest, call);
            }
        }

        internal void DialDtmf(CallSlot call, string digits)
        {
            lock (m_sync)
            {
                if (call.State != pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED)
                {
                    throw new InvalidOperationException("pjsua2: DTMF needs a connected call");
                }

                var peer = call.Peer;
                foreach (char digit in digits)
                {
                    // Every digit is reported as RFC 2833 with a fixed duration of 160, whatever
                    // the sender used; pjsua2 reports the method and duration with which the digit
                    // actually arrived.
                    var prm = new OnDtmfDigitParam { method = pjsua_dtmf_method.PJSUA_DTMF_METHOD_RFC2833, digit = digit.ToString(), duration = 160 };
                    Post(() => CallOf(peer)?.onDtmfDigit(prm));
                }
            }
        }

        private static void RunCallbacks(BlockingCollection<Action> callbacks)
        {
            t_registered = true;
            foreach (var callback in callbacks.GetConsumingEnumerable())
            {
                try
                {
                    callback();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("pjsua2 stand-in: a callback failed: " + ex);
                }
            }
        }

        private static bool IsThisMachine(string host)
        {
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) || string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return IPAddress.TryParse(host, out var address) && (IPAddress.IsLoopback(address)
                || NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Any(a => a.Address.Equals(address)));
        }

        private static string NewTag()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        private string Contact(string user)
        {
            return "<sip:" + user + "@127.0.0.1:" + m_sipPort + ";ob>";
        }

        private CallSlot NewSlot(Account account, Call call, bool incoming)
        {
            var slot = new CallSlot { Id = ++m_lastCallId, Account = account, Call = call, Incoming = incoming };
            m_calls[slot.Id] = slot;
            if (call != null)
            {
                call.Slot = slot;
            }

            return slot;
        }

        private Call CallOf(CallSlot slot)
        {
            lock (m_sync)
            {
                return slot.Call;
            }
        }

        private void SetState(CallSlot call, pjsip_inv_state state, string message, bool received)
        {
            call.State = state;
            var prm = new OnCallStateParam();
            prm.e.pjEvent = message.Substring(0, message.IndexOf('\r'));
            if (received)
            {
                prm.e.body.rxMsg.rdata.wholeMsg = message;
            }
            else
            {
                prm.e.body.txMsg.tdata.wholeMsg = message;
            }

            Post(() =>
            {
                lock (call)
                {
                    call.InfoState = state;
                    call.MediaActive &= state != pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED;
                }

                CallOf(call)?.onCallState(prm);
            });
        }

        private void StartMedia(CallSlot call)
        {
            call.Media = new CallAudioMedia(call);
            Post(() =>
            {
                lock (call)
                {
                    call.MediaActive = true;
                }

                CallOf(call)?.onCallMediaState(new OnCallMediaStateParam());
            });
        }

        private void Disconnect(CallSlot call, string message, bool received)
        {
            if (call == null || call.State == pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED)
            {
                return;
            }

            Bridge?.Remove(call.Media);
            m_calls.Remove(call.Id);
            SetState(call, pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED, message, received);
        }

        /// <summary>Tells the call that asked for this call by REFER how this call goes (a final code ends the telling).</summary>
        private void Transfer(CallSlot call, int code)
        {
            var transferor = call.Transferor;
            if (transferor == null || transferor.State == pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED)
            {
                return;
            }

            bool final = code >= 200;
            if (final)
            {
                call.Transferor = null;
            }

            var prm = new OnCallTransferStatusParam { statusCode = (pjsip_status_code)code, finalNotify = final };
            Post(() => CallOf(transferor)?.onCallTransferStatus(prm));
        }
    }
}
