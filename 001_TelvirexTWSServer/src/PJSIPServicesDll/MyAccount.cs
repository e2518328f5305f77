/*
 * Represents one SIP registration on a proxy and relays its calls between the pjsip stack, the
 * daemon that issues commands, and the event consumers. Calls are kept in myCalls under their
 * pjsip call id. Each call update rebuilds generic CCO, connection and user objects and sends them
 * as a generic event, either as NUL-terminated JSON on the account's socket or to PJSIPService.
 * Accounts that have a provider also raise CSTA Delivered and ConnectionCleared events on
 * background tasks. Daemon commands look a call up by its numeric id and act on it, and
 * registration results return as acknowledgements through SendAck and SendEvent.
 */
namespace Telvirex.TWS.Server.SIP
{
    using Telvirex.TWS.GenericClass;
    using Telvirex.TWS.Server.SocketsEx;

    using CSTAp3XMLEd3.Ed3;
    using CSTAp3XMLEd3.PDUS;
    using PlugIn;
    using pjsip;

    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    using TWS_Constants;

    using TWS_Context;

    using TWS_Database;

    using TWS_Logger;

    using Unigone.SipAPI.Sip.Header;
    using Unigone.SipAPI.Sip.Message;
    using Unigone.SipAPI.Sip.Parser;

    using static CSTAp3XMLEd3.Ed3.Empty_derivations;

    using ISocketConnection = SocketsEx.ISocketConnection;
    using AnswerCall = PlugIn.AnswerCall;
    using MakeCall = PlugIn.MakeCall;

    /// <summary>
    /// Extends the pjsip Account: pjsip calls onRegState and onIncomingCall, and the command
    /// methods below drive the account and its calls.
    /// </summary>
    public class MyAccount : Account
    {
        /// <summary>
        /// One generator shared by all instances; GetRandomMac is its only user in this class.
        /// </summary>
        private static readonly Random Random = new Random();
        private static readonly object _locker = new object();
        public Endpoint endpoint;

        /// <summary>A monitor's account: the SIP provider of its device, which its CSTA events go through to the monitor (null for the other accounts).</summary>
        public CProvider provider;

        /// <summary>
        /// Supplies UserName, Proxy, Password, AccountId and userGuid, which build the SIP URIs,
        /// the credentials and the identity fields of every event.
        /// </summary>
        public InitAccount myInitAccount;

        /// <summary>
        /// Keyed by the pjsip call id (prm.callId for incoming calls); each command method converts
        /// its textual Cid to int to find the call here.
        /// </summary>
        public ConcurrentDictionary<int, MyCall> myCalls;

        /// <summary>
        /// Non-null only when built by the constructor that takes a socket; it decides which
        /// transport SendGenericEvent and SendEvent use.
        /// </summary>
        private ISocketConnection mySocket;

        /// <summary>
        /// Set only by the first constructor; UpdateGenericCCoConnexion invokes it with the session
        /// connection after each generic event.
        /// </summary>
        public OnConnectionEventDelegate onConnectionEvent;

        /// <summary>
        /// Gets every object passed to SendEvent, cast with 'as', so anything other than a
        /// ModuleCommandResp arrives as null.
        /// </summary>
        public OnCommandEventDelegate onCommandEvent;
        // SIP Parser
        private SIPParser sipParser;

        /// <summary>
        /// Consulted only when there is no socket; while it stays false, such an account has no
        /// transport and SendGenericEvent sends nothing.
        /// </summary>
        public bool useGenericEventProvider = false;

        // Indique si on a affaire à un compte technique oui/non
        public bool isMediaServiceAccount;

        /// <summary>
        /// Keyed by getCcoId(); the CCO's own m_ccoId is the session id of the call that first
        /// created it.
        /// </summary>
        public ConcurrentDictionary<int, CGenericCCo> genericCCos;

        /// <summary>
        /// Keyed by session id. No constructor creates it; it stays null until the first
        /// UpdateGenericCCoFromCall.
        /// </summary>
        public ConcurrentDictionary<int, CGenericConnection> genericConnexions;

        /// <summary>
        /// One user list per session id, also created lazily by UpdateGenericCCoFromCall.
        /// </summary>
        public ConcurrentDictionary<int, List<CGenericUser>> genericUsers;

        /// <summary>
        /// Builds an account with no endpoint and no socket; its results reach the caller only
        /// through the two callbacks.
        /// </summary>
        public MyAccount(InitAccount account, OnConnectionEventDelegate onConnexionEvent, OnCommandEventDelegate onCommandEvent)
        {
            CLogger.Info("MyAccount()-MyAccount: {0}, {1}", account.UserName, account.Proxy);
            this.endpoint = null;
            this.myCalls = new ConcurrentDictionary<int, MyCall>();
            this.mySocket = null;
            this.myInitAccount = account;
            this.sipParser = new SIPParser();
            this.genericCCos = new ConcurrentDictionary<int, CGenericCCo>();
            this.isMediaServiceAccount = false;
            this.onConnectionEvent = onConnexionEvent;
            this.onCommandEvent = onCommandEvent;

        }

        /// <summary>
        /// Builds an account that sends its events and acks as JSON over the given socket; no
        /// callbacks are set.
        /// </summary>
        public MyAccount(Endpoint ep, ISocketConnection sock, InitAccount account)
        {
            CLogger.Info("MyAccount()-MyAccount: {0}, {1}", account.UserName, account.Proxy);
            this.endpoint = ep;
            this.myCalls = new ConcurrentDictionary<int, MyCall>();
            this.mySocket = sock;
            this.myInitAccount = account;
            this.isMediaServiceAccount = false;
            this.sipParser = new SIPParser();
            this.genericCCos = new ConcurrentDictionary<int, CGenericCCo>();
        }

        /// <summary>
        /// Builds an account with neither socket nor callbacks; generic events leave it only if
        /// useGenericEventProvider is set afterwards.
        /// </summary>
        public MyAccount(Endpoint ep, InitAccount account)
        {
            CLogger.Info("MyAccount()-MyAccount: {0}, {1}", account.UserName, account.Proxy);
            this.endpoint = ep;
            this.myCalls = new ConcurrentDictionary<int, MyCall>();
            this.mySocket = null;
            this.myInitAccount = account;
            this.isMediaServiceAccount = false;
            this.sipParser = new SIPParser();
            this.genericCCos = new ConcurrentDictionary<int, CGenericCCo>();
        }

        /// <summary>
        /// Filters the current values of myCalls; returns an empty array, never null, when no call
        /// is on hold.
        /// </summary>
        public MyCall[] getHeldCalls()
        {
            return myCalls.Values.Where(s => s.connectionState == EConnectionState.Hold).ToArray();
        }

        /// <summary>
        /// Convert.ToInt32 throws FormatException on non-numeric text and yields 0 for null; an id
        /// not in myCalls returns null.
        /// </summary>
        public MyCall getCall(string Cid)
        {
            MyCall myCall = null;
            int call_id = Convert.ToInt32(Cid);
            if (this.myCalls.ContainsKey(call_id))
            {
                myCall = this.myCalls[call_id];
            }

            return myCall;
        }

        /// <summary>
        /// Remove call by sessionId = call.getId()
        /// </summary>
        /// <param name="id"></param>
        public void RemoveCall(int id)
        {
            // Both removals use the same id, while CCOs are stored under getCcoId() and
            // connections under getSessionId(); the genericUsers entry for the id is left in
            // place.
            CGenericCCo ccoTemp = null;
            this.genericCCos.TryRemove(id, out ccoTemp);

            CGenericConnection connectionTemp = null;
            this.genericConnexions.TryRemove(id, out connectionTemp);
        }

        private void ConnexionResetCallAction(CGenericConnection sessionConnexion)
        {
            // Runs after m_callAction.reset(), so every flag below is false before the state
            // switch sets the allowed actions, whatever reset itself covers.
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
        /// Update GenericCCoExt from Call and Return current Sesssion Connexion
        /// </summary>
        /// <param name="call"></param>
        /// <returns></returns>
        private CGenericConnection UpdateGenericCCoFromCall(MyCall call)
        {
            // L'objet CCO est référencé par le compte utilisateurs
            var cco = this.genericCCos[call.getCcoId()];

            // The CCO must already exist under getCcoId(), or the indexer throws
            // KeyNotFoundException; UpdateGenericCCoConnexion adds it before calling here. Its
            // state and type are copied from the call on every update.
            cco.m_ccoState = call.eccoState;
            cco.m_ccoType = call.eccoType;

            // No constructor creates these two maps, so they are made on the first update.
            if (this.genericConnexions == null)
            {
                this.genericConnexions = new ConcurrentDictionary<int, CGenericConnection>();
            }

            if (this.genericUsers == null)
            {
                this.genericUsers = new ConcurrentDictionary<int, List<CGenericUser>>();
            }

            CGenericConnection sessionConnexion = null;

            // Création de la Connexion de SESSION
            if (!this.genericConnexions.ContainsKey(call.getSessionId()))
            {
                // Nouvelle Connexion
                sessionConnexion = new CGenericConnection();
                // A new connection takes the session id as its text id; the same key is used in
                // genericConnexions.
                sessionConnexion.m_connectionId = call.getSessionId().ToString();
                // Both start times are set only when the connection is created, so later updates
                // of the same session keep them.
                sessionConnexion.m_timeStart = DateTime.Now;
                sessionConnexion.m_timeStart1 = DateTime.Now;

                // Ajoute la nouvelle Connexion pour la session d'call
                this.genericConnexions.TryAdd(call.getSessionId(), sessionConnexion);
            }

            // Reading back from the map gives one path for new and existing connections; all
            // fields below are overwritten on every update.
            sessionConnexion = this.genericConnexions[call.getSessionId()];

            //Id du CCO (CallID)
            sessionConnexion.m_ccoId = cco.m_ccoId;

            sessionConnexion.m_connectionId = call.getSessionId().ToString();

            // Direction de l'appel
            sessionConnexion.m_connectionDirection = call.connectionDirection;

            // Update state
            sessionConnexion.m_currentState = call.connectionState;

            // The device number and user guid come from the account; the queue guid also takes the
            // user guid.
            sessionConnexion.m_deviceNumber = this.myInitAccount.UserName;
            sessionConnexion.m_userGuid = this.myInitAccount.userGuid;
            sessionConnexion.m_queueGuid = this.myInitAccount.userGuid;

            // Makes sure a user list exists for the session, reusing the stored one when present.
            List<CGenericUser> sessionUsers = null;
            if (!this.genericUsers.ContainsKey(call.getSessionId()))
            {
                sessionUsers = new List<CGenericUser>();
                this.genericUsers.TryAdd(call.getSessionId(), sessionUsers);
            }
            else
            {
                sessionUsers = this.genericUsers[call.getSessionId()];
            }

            // Création du CallUserExt
            call.genericUsers.Clear();

            // Create new user callingDevice
            string newGuid = Guid.NewGuid().ToString();
            // The call's user map is cleared first and a caller user with a fresh guid is added
            // each time, so the call holds exactly one user, whose number is the caller.
            CGenericUser personExt = new CGenericUser
            {
                PersonGuid = newGuid,
                m_publicUserNumber = call.caller,
            };
            // Identity, when present, becomes the caller's last name; a blank identity leaves it
            // unset.
            if (!string.IsNullOrWhiteSpace(call.identity))
            {
                personExt.Lastname = call.identity;
            }

            // Ajoute l'user cree a la list
            call.genericUsers.Add(newGuid, personExt);

            // Cas d'une rediretion
            if (!string.IsNullOrWhiteSpace(call.diversion))
            {
                // Create new user callingDevice
                string newGuid2 = Guid.NewGuid().ToString();
                // The redirecting number is kept only as genericLastRedirectedUser, not in the
                // user map; when diversion is blank, an earlier value on an existing connection is
                // kept.
                CGenericUser personExt2 = new CGenericUser
                {
                    PersonGuid = newGuid2,
                    m_publicUserNumber = call.diversion,
                };

                // Ajoute le numero derediretion a la Connection
                sessionConnexion.genericLastRedirectedUser = personExt2;
            }

            // Recopie les capacités de call en cours et reset
            if (sessionConnexion.m_callAction == null)
            {
                // Created once per connection and then reused.
                sessionConnexion.m_callAction = new CCallAction();
            }

            sessionConnexion.m_callAction.reset();
            ConnexionResetCallAction(sessionConnexion);
            // Allowed actions follow the state. An incoming Alerting call allows Answer, and an
            // outgoing one allows Release. Connected allows Release and Hold, plus Transfer and
            // Conference once any call of the account is on hold. Hold allows UnHold, Failed
            // allows Release, and Disconnected allows nothing.
            switch (sessionConnexion.m_currentState)
            {
                case EConnectionState.Alerting:
                    if (sessionConnexion.m_connectionDirection == EConnectionDirection.Incomming)
                    {
                        sessionConnexion.m_callAction.Answer = true;
                    }
                    else
                    {
                        sessionConnexion.m_callAction.Release = true;
                    }

                    break;
                case EConnectionState.Connected:
                    sessionConnexion.m_callAction.Release = true;
                    sessionConnexion.m_callAction.Hold = true;

                    // Cas d'un call held dispo
                    var heldCalls = getHeldCalls();
                    // The connected call is not in Hold state, so it is never counted here; one
                    // other held call is enough to enable Transfer and Conference.
                    if (heldCalls != null && heldCalls.Count() > 0)
                    {
                        // Cas d'un call held dispo
                        sessionConnexion.m_callAction.Transfer = true;
                        sessionConnexion.m_callAction.Conference = true;
                    }

                    break;
                case EConnectionState.Hold:
                    sessionConnexion.m_callAction.UnHold = true;
                    break;
                case EConnectionState.Failed:
                    sessionConnexion.m_callAction.Release = true;
                    break;
                case EConnectionState.Disconnected:
                    break;
            }

            // m_Users therefore always has a single element, the caller.
            sessionConnexion.m_Users = call.genericUsers.Values.ToArray();

            // Récupère les Connexions du CCO à jour du Monitoring
            cco.m_Connections = this.genericConnexions.Values.Where(s => s.m_ccoId == Convert.ToString(call.getCcoId())).ToArray();
            // Just before this, the CCO's connection list was rebuilt from every connection whose
            // m_ccoId equals getCcoId() as text. For example, a CCO first created by a call with
            // session id 5 and CCO id 5 has id "5", and its connections match "5".
            return sessionConnexion;
        }

        /// <summary>
        /// Makes sure the CCO exists, refreshes the session connection, then publishes the
        /// account's CCOs as one CallEvent.
        /// </summary>
        private void UpdateGenericCCoConnexion(MyCall myCall)
        {
            CGenericConnection connexion = null;

            if (this.genericCCos == null)
            {
                this.genericCCos = new ConcurrentDictionary<int, CGenericCCo>();
            }

            // A new CCO takes the session id of the call that creates it; later calls sharing the
            // same CCO id keep that first id.
            if (!this.genericCCos.ContainsKey(myCall.getCcoId()))
            {
                // Ajoute un nouvel objet call
                CGenericCCo cco = new CGenericCCo
                {
                    m_ccoId = myCall.getSessionId().ToString(),
                };

                this.genericCCos.TryAdd(myCall.getCcoId(), cco);
            }

            //Convertit l'call en objetCCOEx
            connexion = UpdateGenericCCoFromCall(myCall);

            // The event carries every CCO of the account, not only the one this call belongs to.
            CGenericEvent genericEvent = new CGenericEvent
            {
                genericCallEvent = this.genericCCos.Values.ToArray(),
                eventType = "CallEvent",
            };

            // ObjectName=ExtensionUser
            if (!string.IsNullOrWhiteSpace(myCall.resaId))
            {
                genericEvent.objectName = myCall.resaId;
            }

            // Envoi l'event en fonction du mode de fonctionnement (socket local => MediaServer/EventServer ou GenericEventProvider direct => stockage eventsQueue => Serveur)
            this.SendGenericEvent(genericEvent, connexion.m_connectionId);
            // Runs after the event is sent, and only on accounts built with the callback.
            this.onConnectionEvent?.Invoke(connexion);
        }

        /// <summary>
        /// Generic update first, then CSTA events only for accounts that have a provider.
        /// </summary>
        public void UpdateGenericCCo(MyCall call)
        {
            this.UpdateGenericCCoConnexion(call);
            if (this.provider != null) this.UpdateCstaEvent(call);
        }

        public void UpdateCstaEvent(MyCall call)
        {
            // Only Alerting and Disconnected produce a CSTA event; Connected, Hold and Failed
            // states send none.
            switch (call.connectionState)
            {
                case EConnectionState.Alerting:
                    // DeliveredEvent
                    this.UpdateCstaDeliveredEvent(call);
                    break;
                case EConnectionState.Disconnected:
                    // ConnectionClearedEvent
                    this.UpdateCstaClearedEvent(call);
                    break;
            }
        }

        public void UpdateCstaDeliveredEvent(MyCall call)
        {
            // Builds and sends the event on the thread pool, so the caller returns at once.
            // Delivered and Cleared events of one call run as separate tasks, with no ordering
            // between them.
            Task.Run(() =>
            {
                // The monitor cross-reference, the connection device and the alerting and called
                // devices are all the account user name; the calling device is the caller, and the
                // call id is getId(), not the session id.
                EventPDU csta = new EventPDU();

                ((DeliveredEvent)csta.DeliveredEvent).MonitorCrossRefID = this.myInitAccount.UserName;
                ((ConnectionID)((DeliveredEvent)csta.DeliveredEvent).Connection).Choice.Sequence.CallID = call.getId().ToString();
                ((LocalDeviceID)((ConnectionID)((DeliveredEvent)csta.DeliveredEvent).Connection).Choice.DeviceID).TypeOfNumber = 1;
                ((LocalDeviceID)((ConnectionID)((DeliveredEvent)csta.DeliveredEvent).Connection).Choice.DeviceID).Number = this.myInitAccount.UserName;

                ((DeviceID)((SubjectDeviceID)((DeliveredEvent)csta.DeliveredEvent).AlertingDevice).Choice.DeviceIdentifier).TypeOfNumber = 1;
                ((DeviceID)((SubjectDeviceID)((DeliveredEvent)csta.DeliveredEvent).AlertingDevice).Choice.DeviceIdentifier).Number = this.myInitAccount.UserName;

                ((DeviceID)((CallingDeviceID)((DeliveredEvent)csta.DeliveredEvent).CallingDevice).Choice.DeviceIdentifier).TypeOfNumber = 1;
                ((DeviceID)((CallingDeviceID)((DeliveredEvent)csta.DeliveredEvent).CallingDevice).Choice.DeviceIdentifier).Number = call.caller;

                ((DeviceID)((CalledDeviceID)((DeliveredEvent)csta.DeliveredEvent).CalledDevice).Choice.DeviceIdentifier).TypeOfNumber = 1;
                ((DeviceID)((CalledDeviceID)((DeliveredEvent)csta.DeliveredEvent).CalledDevice).Choice.DeviceIdentifier).Number = this.myInitAccount.UserName;

                ((Empty_derivations)((RedirectionDeviceID)((DeliveredEvent)csta.DeliveredEvent).LastRedirectionDevice).Choice.NotKnown).Empty = null;

                ((DeliveredEvent)csta.DeliveredEvent).LocalConnectionInfo = 1;
                ((DeliveredEvent)csta.DeliveredEvent).Cause = 77;
                // The event goes to the provider's OnEvent together with the provider's id, PBX
                // type and link IP, and this account's id.
                this.provider.OnEvent(new ProviderEventArgs(this.provider.m_Id, this.provider.m_pbxType, this.provider.m_pbxLink.Ip, this.myInitAccount.AccountId, 0L, csta));
            });
        }

        public void UpdateCstaClearedEvent(MyCall call)
        {
            Task.Run(() =>
            {
                // The dropped connection is identified by getId() and the account user name, which
                // is also the releasing device.
                EventPDU csta = new EventPDU();

                ((ConnectionClearedEvent)csta.ConnectionClearedEvent).MonitorCrossRefID = this.myInitAccount.UserName;
                ((ConnectionID)((ConnectionClearedEvent)csta.ConnectionClearedEvent).DroppedConnection).Choice.Sequence.CallID = call.getId().ToString();
                ((LocalDeviceID)((ConnectionID)((ConnectionClearedEvent)csta.ConnectionClearedEvent).DroppedConnection).Choice.DeviceID).TypeOfNumber = 1;
                ((LocalDeviceID)((ConnectionID)((ConnectionClearedEvent)csta.ConnectionClearedEvent).DroppedConnection).Choice.DeviceID).Number = this.myInitAccount.UserName;

                ((DeviceID)((SubjectDeviceID)((ConnectionClearedEvent)csta.ConnectionClearedEvent).ReleasingDevice).Choice.DeviceIdentifier).TypeOfNumber = 1;
                ((DeviceID)((SubjectDeviceID)((ConnectionClearedEvent)csta.ConnectionClearedEvent).ReleasingDevice).Choice.DeviceIdentifier).Number = this.myInitAccount.UserName;

                ((ConnectionClearedEvent)csta.ConnectionClearedEvent).LocalConnectionInfo = 5;
                ((ConnectionClearedEvent)csta.ConnectionClearedEvent).Cause = 78;
                // Sent through the same provider path as the Delivered event.
                this.provider.OnEvent(new ProviderEventArgs(this.provider.m_Id, this.provider.m_pbxType, this.provider.m_pbxLink.Ip, this.myInitAccount.AccountId, 0L, csta));
            });
        }

        /// <summary>
        /// Stamps the account user guid and the given object guid, and defaults the object name,
        /// before choosing a transport.
        /// </summary>
        public void SendGenericEvent(CGenericEvent ge, string objGuid)
        {
            ge.userGuid = this.myInitAccount.userGuid;
            ge.objectGuid = objGuid;
            if (string.IsNullOrWhiteSpace(ge.objectName))
            {
                ge.objectName = this.myInitAccount.UserName;
            }

            // Si on a une Socket c'est un SIP d'un Client==> MediaServer/EventServer
            if (this.mySocket != null)
            {
                // Envoi vers le serveur d'EVENTS
                string myFormatedEvent = Newtonsoft.Json.JsonConvert.SerializeObject(ge);
                // Each JSON message ends with a NUL character, which UTF-8 encodes as one zero
                // byte; for example, "{...}" goes out as its bytes followed by 0x00.
                byte[] myFormatedData = Encoding.UTF8.GetBytes(myFormatedEvent + '\0');
                // Sent asynchronously; this method does not wait for the send to finish.
                this.mySocket.BeginSend(myFormatedData);
                // The log shows only the first CCO's id and state.
                CLogger.Debug("Event sent to MediaS - userGuid=" + ge.userGuid + " objGuid=" + ge.objectGuid + " username=" + ge.objectName + " eventType=" + ge.eventType + " evt=" + (ge.genericCallEvent != null && ge.genericCallEvent.Length > 0 && ge.genericCallEvent[0] != null ? ge.genericCallEvent[0].m_ccoId + "--" + ge.genericCallEvent[0].m_ccoState.ToString() : string.Empty));
            }
            else
            {
                // With no socket and the flag false, the event is neither sent nor logged.
                if (useGenericEventProvider)
                {
                    // Envoi direct dans le GenericEventProvider avant serveur d'EVENTS
                    PJSIPService.Instance.SendGenericEvent(ge);
                    CLogger.Debug("Event sent to EventService - userGuid=" + ge.userGuid + " objGuid=" + ge.objectGuid + " username=" + ge.objectName + " eventType=" + ge.eventType + " evt=" + (ge.genericCallEvent != null && ge.genericCallEvent.Length > 0 && ge.genericCallEvent[0] != null ? ge.genericCallEvent[0].m_ccoId + "--" + ge.genericCallEvent[0].m_ccoState.ToString() : string.Empty));
                }
            }
        }

        #region PJSIP Account Callback Extensions

        public override void onRegState(OnRegStateParam prm)
        {
            // Each registration state report sends one "Register" ack: 0 for 200 OK and -1 for any
            // other status code.
            CLogger.Info("MyAccount()-onRegState: {0}, {1}, {2}", this.myInitAccount.UserName, this.myInitAccount.Proxy, prm.code);
            if (prm.code == pjsip_status_code.PJSIP_SC_OK)
            {
                this.SendAck("Register", 0);
            }
            else
            {
                this.SendAck("Register", -1);
            }
        }

        public override void onIncomingCall(OnIncomingCallParam prm)
        {
            // Any exception is logged and swallowed, so the pjsip callback never throws back into
            // the stack.
            try
            {
                CLogger.Info("MyAccount()-onIncomingCall: {0}, {1}, {2}", this.myInitAccount.UserName, this.myInitAccount.Proxy, prm.rdata);

                base.onIncomingCall(prm);

                // Every "<Info=" becomes "<urn:Info:" before parsing; for example, "<Info=x>" is
                // turned into "<urn:Info:x>".
                string wholeMsg = prm.rdata.wholeMsg.Replace("<Info=", "<urn:Info:");

                // Identifiant d'appel = callId
                var newCall = new MyCall(this, prm.callId);
                // The call is registered under its pjsip id before anything else, so commands can
                // find it by that id.
                this.myCalls.TryAdd(prm.callId, newCall);

                CallOpParam callPrm = new CallOpParam(true);
                // The call is answered with 180 Ringing before the headers are parsed and before
                // its state fields are set.
                callPrm.statusCode = pjsip_status_code.PJSIP_SC_RINGING;

                newCall.answer(callPrm);

                newCall.eccoState = ECCoState.Active; // En cours
                newCall.eccoType = ECCoType.Inbound;  // entrant
                newCall.connectionDirection = EConnectionDirection.Incomming;
                // An incoming call starts as an active inbound CCO whose connection is alerting.
                newCall.connectionState = EConnectionState.Alerting;  // apelle

                SIPMessage sipMsg = this.sipParser.parse(wholeMsg);

                //get FROM and TO header
                From HeaderFrom = sipMsg.getFrom();
                // The caller is the user part of the From URI; for example, <sip:1001@proxy> gives
                // "1001".
                newCall.caller = HeaderFrom.getAddress().getUser();
                newCall.calleeDisplayName = string.Empty;

                // Test des headers
                Diversion diversionHeader = sipMsg.getDiversion();
                // A Diversion header records the redirecting number.
                if (diversionHeader != null)
                {
                    // Cas de la redirection
                    newCall.diversion = diversionHeader.getAddress().getUser();
                }

                // An Identity header records the number that UpdateGenericCCoFromCall uses as the
                // caller's last name.
                Identity identityHeader = sipMsg.getIdentity();
                if (identityHeader != null)
                {
                    // Cas de la redirection sur une queue et reprise d'appel
                    newCall.identity = identityHeader.getAddress().getUser();
                }

                // Checked after Diversion, so when both headers are present the refer-by user
                // overwrites diversion.
                var referHeader = sipMsg.getReferBy();
                if (referHeader != null)
                {
                    // Cas du transfert
                    newCall.diversion = referHeader.getAddress().getUser();
                }

                CLogger.Debug("caller:" + newCall.caller + " diversion:" + newCall.diversion + ", identity:" + newCall.identity);
                // Handed on only after caller, diversion and identity are filled in.
                newCall.onIncommingCall();
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public override void onIncomingSubscribe(OnIncomingSubscribeParam prm)
        {
            base.onIncomingSubscribe(prm);
        }

        #endregion

        #region PJSIP Commands from Daemon (receive by the protocol service)

        /// <summary>
        /// Does no pjsip work; it only logs and acknowledges with 0.
        /// </summary>
        public void InitAccount()
        {
            CLogger.Info("MyAccount()-InitAccount: {0}, {1}", this.myInitAccount.UserName, this.myInitAccount.Proxy);
            this.SendAck("InitAccount", 0);
        }

        public static string GetRandomMac()
        {
            // Each part is a value from 1 to 255 in upper-case hex with no padding, so the result
            // is 6 to 12 characters long. For example, 10, 255, 3, 16, 200, 1 gives
            // "A","FF","3","10","C8","1", joined as "AFF310C81".
            string[] randomMac =
            {
                Random.Next(1, 256).ToString("X"),
                Random.Next(1, 256).ToString("X"),
                Random.Next(1, 256).ToString("X"),
                Random.Next(1, 256).ToString("X"),
                Random.Next(1, 256).ToString("X"),
                Random.Next(1, 256).ToString("X"),
            };

            return string.Join("", randomMac);
        }

        public void Register()
        {
            try
            {
                // Errors are logged only; the registration result reaches the daemon later,
                // through onRegState.
                CLogger.Info("MyAccount()-Register: {0}, {1}", this.myInitAccount.UserName, this.myInitAccount.Proxy);

                AccountConfig accountConfig = new AccountConfig();

                // With UserName "1001" and Proxy "proxy", the identity is "sip:1001@proxy" and the
                // registrar is "sip:proxy".
                accountConfig.idUri = "sip:" + this.myInitAccount.UserName + "@" + this.myInitAccount.Proxy;

                accountConfig.regConfig.registrarUri = "sip:" + this.myInitAccount.Proxy;

                //reg_timeout
                accountConfig.regConfig.timeoutSec = (uint)CContext.Controllers.Parameters.GetValue<int>("SIPRegisteringTimeout", 60);

                // The User-Agent header is added only when the header list already exists.
                if (accountConfig.regConfig.headers != null)
                {
                    accountConfig.regConfig.headers.Add(new SipHeader
                    {
                        hName = "User-Agent",
                        hValue = "TWS_PJSIP",
                    });
                }

                // Digest credentials for any realm ("*"), with data type 0, which pjsip treats as
                // a plain-text password.
                AuthCredInfo authCredInfo = new AuthCredInfo("digest", "*", this.myInitAccount.UserName, 0, this.myInitAccount.Password);
                accountConfig.sipConfig.authCreds.Add(authCredInfo);

                //"nat_sdp_rewrite_usage": 1,
                accountConfig.natConfig.sdpNatRewriteUse = 1;

                // Creating the pjsip account starts registration; its outcome arrives in
                // onRegState.
                this.create(accountConfig);
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public void DisposeCall(MyCall call)
        {
            // Disposal is handled by the shared PJSIPService, not by this account.
            PJSIPService.Instance.DisposeCall(call);
        }

        public void AnswerCall(AnswerCall obj)
        {
            try
            {
                // Unknown ids are ignored, and non-numeric ids throw into the catch. A call
                // already Disconnected is not answered; any other state is answered with 200 OK.
                int call_id = Convert.ToInt32(obj.Cid);
                CLogger.Info("MyAccount()-AnswerCall: {0}, {1}, call: {2}", this.myInitAccount.UserName, this.myInitAccount.Proxy, obj.Cid);
                if (this.myCalls.ContainsKey(call_id))
                {
                    var call = this.myCalls[call_id];
                    if (call.connectionState != EConnectionState.Disconnected)
                    {
                        CallOpParam callPrm = new CallOpParam(true);
                        callPrm.statusCode = pjsip_status_code.PJSIP_SC_OK;
                        call.answer(callPrm);
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public void ClearCall(ClearCall obj)
        {
            try
            {
                // Hangs up any call found under the id, whatever its state, passing 200 as the
                // status code.
                int call_id = Convert.ToInt32(obj.Cid);
                CLogger.Info("MyAccount()-ClearCall: {0}, {1}, call: {2}", this.myInitAccount.UserName, this.myInitAccount.Proxy, obj.Cid);
                if (this.myCalls.ContainsKey(call_id))
                {
                    var call = this.myCalls[call_id];
                    CallOpParam callPrm = new CallOpParam(true);
                    callPrm.statusCode = pjsip_status_code.PJSIP_SC_OK;
                    call.hangup(callPrm);
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public void DivertCall(DivertCall obj)
        {
            try
            {
                // Transfers the call to "sip:" + szTo + "@" + Proxy through xfer, passing 603
                // Decline as the status code.
                int call_id = Convert.ToInt32(obj.Cid);
                CLogger.Info("MyAccount()-DivertCall: {0}, {1}, call: {2}", this.myInitAccount.UserName, this.myInitAccount.Proxy, obj.Cid);
                if (this.myCalls.ContainsKey(call_id))
                {
                    var call = this.myCalls[call_id];
                    CallOpParam callPrm = new CallOpParam(true);
                    callPrm.statusCode = pjsip_status_code.PJSIP_SC_DECLINE;
                    var szTo = "sip:" + obj.szTo + "@" + this.myInitAccount.Proxy;
                    call.xfer(szTo, callPrm);
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public void DivertCallFromQueue(DivertCall obj)
        {
            try
            {
                // The status code depends on the state: Alerting uses 603 Decline, Connected uses
                // 200 OK, and any other state keeps the CallOpParam default.
                int call_id = Convert.ToInt32(obj.Cid);
                CLogger.Info("MyAccount()-DivertCallFromQueue: {0}, {1}, call: {2}", this.myInitAccount.UserName, this.myInitAccount.Proxy, obj.Cid);
                if (this.myCalls.ContainsKey(call_id))
                {
                    var call = this.myCalls[call_id];
                    CallOpParam callPrm = new CallOpParam(true);
                    if (call.connectionState == EConnectionState.Alerting)
                    {
                        callPrm.statusCode = pjsip_status_code.PJSIP_SC_DECLINE;
                    }
                    else if (call.connectionState == EConnectionState.Connected)
                    {
                        callPrm.statusCode = pjsip_status_code.PJSIP_SC_OK;
                    }

                    var szTo = "sip:" + obj.szTo + "@" + this.myInitAccount.Proxy;

                    CLogger.Info("MyAccount()-DivertCallFromQueue: {0}, {1}, call: {2}, state: {3}, dest: {4}", this.myInitAccount.UserName, this.myInitAccount.Proxy, obj.Cid, call.connectionState, szTo);

                    // Sauvegarde la redirection dans la connection !
                    CGenericConnection connection = this.genericConnexions[call.getSessionId()];
                    // The indexer throws KeyNotFoundException when no connection was recorded for
                    // the session; the catch logs it, and the transfer below is then not sent.
                    if (connection != null)
                    {
                        // Records the destination number as the forwarded user, in the
                        // connection's domain.
                        connection.genericForwardedUser = new CGenericUser(connection.m_domainGuid, EConnectionDirection.Incomming, obj.szTo);
                    }

                    // The transfer goes to "sip:" + szTo + "@" + Proxy.
                    call.xfer(szTo, callPrm);
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public void SingleStepTrans(SingleStepTrans obj)
        {
            try
            {
                // Works like DivertCall but passes 200 OK, and reads the lower-case cid and szto
                // fields.
                int call_id = Convert.ToInt32(obj.cid);
                CLogger.Info("MyAccount()-DivertCall: {0}, {1}, call: {2}", this.myInitAccount.UserName, this.myInitAccount.Proxy, obj.cid);
                if (this.myCalls.ContainsKey(call_id))
                {
                    var call = this.myCalls[call_id];
                    CallOpParam callPrm = new CallOpParam(true);
                    callPrm.statusCode = pjsip_status_code.PJSIP_SC_OK;
                    var szTo = "sip:" + obj.szto + "@" + this.myInitAccount.Proxy;

                    // Redirect call
                    call.xfer(szTo, callPrm);
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public void MakeCall(MakeCall obj)
        {
            try
            {
                CLogger.Info("MyAccount()-MakeCall: {0}, {1}, call: {2}", this.myInitAccount.UserName, this.myInitAccount.Proxy, obj.Number);

                // The new call is not added to myCalls here, and it starts without the state
                // fields that incoming calls set. The dialed number is stored as its caller.
                var newCall = new MyCall(this, obj.resa_id);

                // L'appelant est dans le numero a recuperer par l'utilisateur...
                newCall.calleeDisplayName = string.Empty;
                newCall.caller = obj.Number;
                newCall.callerDisplayName = string.Empty;

                CallOpParam callPrm = new CallOpParam();

                string quriTo = "sip:" + obj.Number + "@" + this.myInitAccount.Proxy;
                // Dials "sip:" + Number + "@" + Proxy with default call options.
                newCall.makeCall(quriTo, callPrm);
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public void PlayFile(PlugIn.PlayFileSendStart obj)
        {
            try
            {
                // Playback is delegated to the call; an unknown id is only logged at debug level.
                int call_id = Convert.ToInt32(obj.cid);
                CLogger.Info("MyAccount()->PlayFileSendStart: {0}, {1}, call: {2}", this.myInitAccount.UserName, this.myInitAccount.Proxy, call_id);

                if (this.myCalls.ContainsKey(call_id))
                {
                    this.myCalls[call_id].PlayFile(obj);
                }
                else
                {
                    CLogger.Debug("MyCalls not contains id call: {0}, {1}", this.myInitAccount.UserName, call_id);
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public EDeviceWorkType GetPlayState(PlugIn.GetPlayState obj)
        {
            // Stays Inactive for an unknown id, a non-numeric id or any exception; it becomes
            // PLAYING only when the call reports that playback is on.
            EDeviceWorkType ret = EDeviceWorkType.Inactive;

            try
            {
                int call_id = Convert.ToInt32(obj.cid);
                CLogger.Info("MyAccount()->GetPlayState: {0}, {1}, call: {2}", this.myInitAccount.UserName, this.myInitAccount.Proxy, call_id);

                if (this.myCalls.ContainsKey(call_id))
                {
                    ret = this.myCalls[call_id].getPlayState() == true ? EDeviceWorkType.PLAYING : EDeviceWorkType.Inactive;
                }
                else
                {
                    CLogger.Debug("MyCalls not contains id call: {0}, {1}", this.myInitAccount.UserName, call_id);
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }

            return ret;
        }

        public void RecordStart(PlugIn.RecordStart obj)
        {
            try
            {
                // Recording is delegated to the call; an unknown id is ignored without logging.
                int call_id = Convert.ToInt32(obj.Cid);
                CLogger.Info("MyAccount()->RecordStart: {0}, {1}, call: {2}", this.myInitAccount.UserName, this.myInitAccount.Proxy, obj.Cid);

                if (this.myCalls.ContainsKey(call_id) == true)
                {
                    this.myCalls[call_id].RecordStart(obj);
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public void RecordStop(PlugIn.RecordStop obj)
        {
            try
            {
                // Same lookup as RecordStart; stopping is delegated to the call.
                int call_id = Convert.ToInt32(obj.Cid);
                CLogger.Info("MyAccount()->RecordStop: {0}, {1}, call: {2}", this.myInitAccount.UserName, this.myInitAccount.Proxy, obj.Cid);

                if (this.myCalls.ContainsKey(call_id) == true)
                {
                    var the_call = this.myCalls[call_id];

                    the_call.RecordStop(obj);
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public void SendAck(string command, int result)
        {
            try
            {
                CLogger.Info("MyAccount()-SendAck: {0}, {1}", command, result);
                // Result is the integer as text, and Message is "OK" only for 0; for example, -1
                // gives Result "-1" and Message "KO".
                var ack = new ModuleCommandResp()
                {
                    Module = "SIP",
                    Command = command,
                    AccountId = this.myInitAccount.AccountId,
                    Result = result.ToString(),
                };

                if (result == 0)
                {
                    ack.Message = "OK";
                }
                else
                {
                    ack.Message = "KO";
                }

                this.SendEvent(ack);
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public void SendEvent(object jsEvent)
        {
            try
            {
                CLogger.Info("MyAccount()-SenEvent: {0}", jsEvent);
                // The serialization and NUL terminator match SendGenericEvent, so both kinds of
                // message share one framing on the socket.
                var s = Newtonsoft.Json.JsonConvert.SerializeObject(jsEvent);

                var data = Encoding.UTF8.GetBytes(s + '\0');

                // Evenement distribué seulement le on ne crée pas les comptes dans le microserveur 
                if (this.mySocket != null)
                {
                    this.mySocket.BeginSend(data);
                }

                // The callback runs whether or not a socket exists, so an account with both gets
                // the ack twice, once on each path.
                this.onCommandEvent?.Invoke(jsEvent as ModuleCommandResp);
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }
        #endregion
    }
}
