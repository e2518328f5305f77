/*
 * Filters and routes real-time server events for the logged-in user. CEventManager opens a JSON
 * event connection through CEventController, parses each incoming message and forwards it by event
 * type to CMessengerManager channels. For outgoing events, SendGenericEvent first asks two
 * duplicate filters whether the same call or supervision state was already sent for that object.
 * The filters remember a fingerprint per device, and a background thread forgets it after a delay.
 * Each filter class holds one static lock, shared by all its instances, which guards both the
 * check-and-record step and the timed removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Telvirex.TWS.GenericClass;
using Newtonsoft.Json;
using TWS_Constants;
using TWS_Logger;
using TWS_Models;
using TWS_Models.Extensions;
using TWS_Models.Interfaces;
using TWS_Models.Messenger;
using CTools = TWS_Models.Tools.CTools; // TWS_Constants has a CTools too
using TWS_Manager.Manager.libs;
using GalaSoft.MvvmLight.Ioc;

namespace TWS_Manager.Manager.libs
{
    /// <summary>
    /// Maps a device number to the fingerprints of call events accepted for it in the last two
    /// seconds. One device can hold several fingerprints at once.
    /// </summary>
    public class DoubleCallEventStateEvtsList : Dictionary<String, List<String>>
    {
        public DoubleCallEventStateEvtsList()
        {
        }

        /// <summary>
        /// Builds a fingerprint from the call id and state plus the first connection's device, call
        /// log id and state. It also records whether that connection has a first user, a forwarded
        /// user and a last redirected user. With two or more connections, the second connection's
        /// fields are appended and any further connections are ignored. The result is an empty
        /// string when there is no connection or a needed connection is null.
        /// </summary>
        private String GetKey(CGenericCCo cco)
        {
            string ccoKey = String.Empty;
            if (cco != null && cco.m_Connections != null && cco.m_Connections.Length > 0)
            {
                if (cco.m_Connections.Length == 1 && cco.m_Connections[0] != null)
                    ccoKey = cco.m_ccoId + "-" + cco.m_ccoState + "-" + cco.m_Connections[0].m_deviceNumber + "-" + cco.m_Connections[0].m_callLogId + "-" + cco.m_Connections[0].m_currentState + "-" + (cco.m_Connections[0].m_Users != null && cco.m_Connections[0].m_Users.Length > 0 && cco.m_Connections[0].m_Users[0] != null) + "-" + (cco.m_Connections[0].genericForwardedUser != null) + "-" + (cco.m_Connections[0].genericLastRedirectedUser != null);
                else if (cco.m_Connections[0] != null && cco.m_Connections[1] != null)
                    ccoKey = cco.m_ccoId + "-" + cco.m_ccoState + "-" + cco.m_Connections[0].m_deviceNumber + "-" + cco.m_Connections[0].m_callLogId + "-" + cco.m_Connections[0].m_currentState + "-" + (cco.m_Connections[0].m_Users != null && cco.m_Connections[0].m_Users.Length > 0 && cco.m_Connections[0].m_Users[0] != null) + "-" + (cco.m_Connections[0].genericForwardedUser != null) + "-"+ (cco.m_Connections[0].genericLastRedirectedUser != null) + "-" + cco.m_Connections[1].m_deviceNumber + "-" + cco.m_Connections[1].m_callLogId + "-" + cco.m_Connections[1].m_currentState + "-" + (cco.m_Connections[1].m_Users != null && cco.m_Connections[1].m_Users.Length > 0 && cco.m_Connections[1].m_Users[0] != null) + "-" + (cco.m_Connections[1].genericForwardedUser != null) + "-" + (cco.m_Connections[1].genericLastRedirectedUser != null);
            }
            return ccoKey;
        }

        private Boolean Contains(String deviceNumber, CGenericCCo cco)
        {
            bool retVal = false;
            String evtKey = GetKey(cco);
            if (!String.IsNullOrWhiteSpace(evtKey))
            {
                lock (this)
                {
                    retVal = ContainsKey(deviceNumber);
                    if (retVal)
                        retVal = this[deviceNumber].Contains(evtKey);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns true and records the fingerprint when the device does not already hold it. The
        /// first of two identical events therefore passes, and the second returns false if it
        /// arrives within the removal delay. A null call, no connections or an empty fingerprint
        /// also return false. The check and the insert share one lock, so two threads cannot both
        /// pass the same fingerprint.
        /// </summary>
        public Boolean Authorized(String deviceNumber, CGenericCCo cco)
        {
            bool auth = false;
            if (cco != null && cco.m_Connections != null && cco.m_Connections.Length > 0)
            {
                String evtKey = GetKey(cco);
                CLogger.Debug("Authorized() - {0}:: {1}", deviceNumber, evtKey);
                if (!String.IsNullOrWhiteSpace(evtKey))
                {
                    lock (locker)
                    {
                        if (!ContainsKey(deviceNumber))
                            Add(deviceNumber, new List<String>());
                        if (this[deviceNumber].Contains(evtKey))
                            return false;
                        this[deviceNumber].Add(evtKey);
                    }
                    auth = true;
                }
                if (auth)
                    new Thread(RemoveOldId) { IsBackground = true }.Start(deviceNumber + ";" + evtKey);
            }
            return auth;
        }

        /// <summary>
        /// Runs on the thread started by Authorized. It waits two seconds, then removes that one
        /// fingerprint from the device's list, so an identical event is accepted again afterwards.
        /// The device entry itself stays, possibly with an empty list.
        /// </summary>
        public void RemoveOldId(Object id)
        {
            String IdS = (String)id;
            if (!String.IsNullOrWhiteSpace(IdS))
            {
                Thread.Sleep(2000);
                String[] cc = IdS.Split(";".ToCharArray());
                lock (locker)
                {
                    this[cc[0]].Remove(cc[1]);
                    CLogger.Debug("Removed - {0}:: {1}", cc[0], cc[1]);
                }
            }
        }
        /// <summary>
        /// Static, so every instance of this filter shares the same lock.
        /// </summary>
        static Object locker = new Object();
    }

    /// <summary>
    /// Supervision variant that keeps only the last fingerprint per device instead of a list. Only
    /// a direct repeat is refused: states A, B, A in quick succession all pass, while A then A
    /// refuses the second.
    /// </summary>
    public class DoubleCallSupEventStateEvtsList : Dictionary<String, String>
    {
        public DoubleCallSupEventStateEvtsList()
        {
        }

        /// <summary>
        /// The fingerprint is the connection id, state, device number and the first user's public
        /// number, or an empty tail when there is no first user. For a non-null input it is never
        /// empty, because the separators are always present.
        /// </summary>
        private String GetKey(CGenericConnectionSupervision connSup)
        {
            string ccoKey = String.Empty;
            if (connSup != null)
                ccoKey = connSup.m_connectionId + "-" + connSup.m_currentState + "-" + connSup.m_deviceNumber + "-" + (connSup.m_Users != null && connSup.m_Users.Length > 0 && connSup.m_Users[0] != null ? connSup.m_Users[0].m_publicUserNumber : "");
            return ccoKey;
        }

        private Boolean Contains(String deviceNumber, CGenericConnectionSupervision connSup)
        {
            bool retVal = false;
            String evtKey = GetKey(connSup);
            if (!String.IsNullOrWhiteSpace(evtKey))
            {
                lock (this)
                {
                    retVal = ContainsKey(deviceNumber);
                    if (retVal)
                        retVal = this[deviceNumber].Contains(evtKey);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Same accept-once logic as the call filter, but it compares against and then overwrites
        /// the single stored fingerprint. A device seen for the first time starts with an empty
        /// string.
        /// </summary>
        public Boolean Authorized(String deviceNumber, CGenericConnectionSupervision connSup)
        {
            bool auth = false;
            if (connSup != null)
            {
                String evtKey = GetKey(connSup);
                CLogger.Debug("Authorized() - {0}:: {1}", deviceNumber, evtKey);
                if (!String.IsNullOrWhiteSpace(evtKey))
                {
                    lock (locker)
                    {
                        if (!ContainsKey(deviceNumber))
                            Add(deviceNumber, "");
                        if (this[deviceNumber] == evtKey)
                            return false;
                        this[deviceNumber] = evtKey;
                    }
                    auth = true;
                }
                if (auth)
                    new Thread(RemoveOldId) { IsBackground = true }.Start(deviceNumber + ";" + evtKey);
            }
            return auth;
        }

        public void RemoveOldId(Object id)
        {
            String IdS = (String)id;
            if (!String.IsNullOrWhiteSpace(IdS))
            {
                // Twenty seconds, ten times the call filter's delay.
                Thread.Sleep(20000);
                String[] cc = IdS.Split(";".ToCharArray());
                lock (locker)
                {
                    // Clears only when the stored fingerprint is still the one this thread was
                    // started for. If a newer event replaced it meanwhile, the newer one is left
                    // for its own thread to clear.
                    if (this[cc[0]] == cc[1])
                    {
                        this[cc[0]] = "";
                        CLogger.Debug("Removed - {0}:: {1}", cc[0], cc[1]);
                    }
                    else
                        CLogger.Debug("NOT removed - {0}:: {1} != {2}", cc[0], cc[1], this[cc[0]]);
                }
            }
        }
        static Object locker = new Object();
    }

    /// <summary>
    /// Owns one event connection for a user plus the two duplicate filters used when sending.
    /// </summary>
    public class CEventManager
    {
        #region Instance variables
        private CEventController _eventcontroller;
        private CUser _user;
        private DoubleCallEventStateEvtsList _verifyDoubleCallEvents;
        private DoubleCallSupEventStateEvtsList _verifyDoubleCallSupEvents;
        #endregion

        #region Properties
        public CEventController Eventcontroller { get { return _eventcontroller; } }
        /// <summary>
        /// Static, so one value is shared by all managers; only getServerTimeDifference writes it.
        /// </summary>
        public static TimeSpan TimeSpanDifference { get; private set; }

        public Boolean IsConnected
        {
            get { return _eventcontroller.TcpIsConnected; }
        }

        public String LocalIp
        {
            get { return _eventcontroller.LocalIp; }
        }

        #endregion

        #region Other instances
        private readonly CGenericEventSerializer genericEventSerializer = new CGenericEventSerializer();
        #endregion

        //Constructor
        public CEventManager(CUser user, EApplication application, String connectionMessage, String appVersion = null, CAppEnvironment environment = null)
        {
            // Builds the filters, then sets up and opens the connection, and subscribes to
            // incoming messages last.
            _user = user;
            _verifyDoubleCallEvents = new DoubleCallEventStateEvtsList();
            _verifyDoubleCallSupEvents = new DoubleCallSupEventStateEvtsList();

            // Host, port and IsTls all follow the same UseSSL flag, choosing between the JSONS and
            // JSON settings, so the three always agree.
            String serverName = CTwsManager.Ports.UseSSL ? CTwsManager.Ports.JSONS.Servername : CTwsManager.Ports.JSON.Servername;
            Int32 serverPort = CTwsManager.Ports.UseSSL ? CTwsManager.Ports.JSONS.Port : CTwsManager.Ports.JSON.Port;

            _eventcontroller = new CEventController { IsTls = CTwsManager.Ports.UseSSL };
            _eventcontroller.Init(serverName, serverPort, application, connectionMessage, appVersion, environment);

            // Init supplies server, application, version and environment before Connect opens the
            // session with the user's token guid.
            _eventcontroller.Connect(user.Token.Guid);

            _eventcontroller.OnEvent += _eventcontroller_OnEvent;
        }

        /// <summary>
        /// Handles each raw message from the controller. Every message is first copied to the trace
        /// channel, and non-JSON text is wrapped as a server event named "EventMessage". JSON is
        /// read as CGenericEvent and dispatched on eventType, with unknown types and unknown
        /// message classes ignored. Any exception is logged here rather than thrown back to the
        /// controller.
        /// </summary>
        private void _eventcontroller_OnEvent(String result)
        {
            try
            {
                CMessengerManager.EVENT_TRACE.Send(result);

                if (!result.IsValidJson())
                {
                    CMessengerManager.GENERICEVENT_SERVER.Send(new CServerEvent(result, "EventMessage"));
                    return;
                }
                CGenericEvent genericEvent = JsonConvert.DeserializeObject<CGenericEvent>(result);
                String eventType = genericEvent.eventType;

                switch (eventType)
                {
                    case "RuleActivationEvent":
                        {
                            CMessengerManager.GENERICEVENT_RULEACTIVATIONEVENT.Send(genericEvent.genericRuleEvent);
                            break;
                        }
                    case "ServerEvent":
                        {
                            // Softphone users get neither server events nor call events through
                            // this path.
                            if (_user.IsUsingSoftphone)
                                break;
                            CMessengerManager.GENERICEVENT_SERVER.Send(new CServerEvent(genericEvent.genericServerEvent, genericEvent.userGuid, genericEvent.objectName, genericEvent.eventType));
                            break;
                        }
                    case "CallEvent":
                        {
                            // A call event is dropped whole when any call in it has a null
                            // connection entry.
                            if (_user.IsUsingSoftphone || genericEvent.genericCallEvent.Any(u => u.m_Connections.Any(v => v == null)))
                                break;
                            CMessengerManager.GENERICEVENT_CALL.Send(genericEvent.genericCallEvent);
                            // Sent twice: once plainly and once with the event's userGuid as a
                            // second argument.
                            CMessengerManager.GENERICEVENT_CALL.Send(genericEvent.genericCallEvent, genericEvent.userGuid);
                            break;
                        }
                    case "CallQueueEvent":
                        {
                            foreach (var call in genericEvent.genericCallQueueEvent)
                                CMessengerManager.GENERICEVENT_CALLQUEUE.Send(call);
                            break;
                        }
                    case "CallSupervisionEvent":
                        {
                            CMessengerManager.GENERICEVENT_SUPERVISION.Send(genericEvent.genericCallSupervisionEvent);
                            CMessengerManager.OPEN_POPUP.Send(genericEvent.genericCallSupervisionEvent);
                            break;
                        }
                    case "NotificationEvent":
                        {
                            CMessengerManager.GENERICEVENT_NOTIFICATION.Send(genericEvent.genericNotificationEvent, genericEvent.userGuid);
                            break;
                        }
                    case "PresenceEvent":
                        {
                            // Each presence is logged, then sent plainly, sent again with its
                            // contact guid, and sent to the popup channel.
                            foreach (var presence in genericEvent.genericPresenceEvent)
                            {
                                CTools.LogPresence("Event Received", genericEvent.userGuid, presence);

                                CMessengerManager.GENERICEVENT_PRESENCE.Send(presence);
                                CMessengerManager.GENERICEVENT_PRESENCE.Send(presence, presence.ContactGuid);
                                CMessengerManager.OPEN_POPUP.Send(presence);
                            }
                            break;
                        }
                    case "MessageEvent":
                        {
                            switch (genericEvent.genericMessageEvent.Class)
                            {
                                case "PictureChanged":
                                    {
                                        var picture = new CPictureChanged(genericEvent.genericMessageEvent);

                                        // The picture URI is combined with the TWS base URL before
                                        // it is published.
                                        picture.Uri = CTools.BuildUri(CTwsManager.TWS_Url, picture.Uri);

                                        CMessengerManager.PICTURECHANGED.Send(picture);

                                        break;
                                    }
                                case "IPAddress":
                                    {
                                        CMessengerManager.GENERICEVENT_ADDRESS_IP.Send(genericEvent.genericMessageEvent, genericEvent.userGuid);
                                        var serverInfos = _user.ServerInfos;
                                        // Keeps the text before the first ';' when that ';'
                                        // appears after position 0. For example, "A;B" gives "A",
                                        // while ";B" or a message without ';' is stored whole. The
                                        // value is written straight into the user's ServerInfos.
                                        serverInfos.IpFromServer = genericEvent.genericMessageEvent.Message != null && genericEvent.genericMessageEvent.Message.IndexOf(";") > 0 ? genericEvent.genericMessageEvent.Message.Split(';')[0] : genericEvent.genericMessageEvent.Message;
                                        break;
                                    }
                                case "PlugIn":
                                    {
                                        var soft = SimpleIoc.Default.GetInstance<ISoftphone>();
                                        soft?.OnToolkitMessageEvent(genericEvent.genericMessageEvent);
                                        break;
                                    }
                                case "SyncMyUI":
                                    {
                                        // The message body is itself JSON. Messages carrying this
                                        // application's own AppId are skipped, so an instance
                                        // ignores its own sync, and the rest are sent keyed by
                                        // their MessageType.
                                        var light = JsonConvert.DeserializeObject<CSyncMyUIMessage>(genericEvent.genericMessageEvent.Message);

                                        if (light.ID != CTwsManager.AppId)
                                        {
                                            CMessengerManager.SYNC_MY_UI_EVENT.Send(light, light.MessageType);
                                        }

                                        break;
                                    }
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        /// <summary>
        /// Sets TimeSpanDifference at most once: only while it is still zero and the event is
        /// non-null, as local time minus the event's creation date.
        /// </summary>
        private static void getServerTimeDifference(CGenericEvent genericEvent)
        {
            if (TimeSpanDifference == default(TimeSpan) && genericEvent != null)
            {
                var serverUtcTime = genericEvent.creationDate;
                TimeSpanDifference = DateTime.Now - genericEvent.creationDate;
            }
        }

        /// <summary>
        /// Sends an event unless a duplicate filter refuses it. Only the first call in
        /// genericCallEvent is checked, keyed by objectName, and a supervision event is checked
        /// under the same key. Both checks always run and each records its fingerprint when it
        /// passes. So if the call check passes but the supervision check refuses, the call
        /// fingerprint is still held for two seconds.
        /// </summary>
        public void SendGenericEvent(CGenericEvent genericEvent)
        {
            Boolean authorized = true;
            if (genericEvent.genericCallEvent != null && genericEvent.genericCallEvent.Length > 0 && !_verifyDoubleCallEvents.Authorized(genericEvent.objectName, genericEvent.genericCallEvent[0]))
                authorized = false;
            if (genericEvent.genericCallSupervisionEvent != null && !_verifyDoubleCallSupEvents.Authorized(genericEvent.objectName, genericEvent.genericCallSupervisionEvent))
                authorized = false;

            if (authorized)
            {
                // Serialized only after the filters pass; the log lines below just report the call
                // state, supervision state, server message or event type.
                String result = JsonConvert.SerializeObject(genericEvent);

                if (genericEvent?.genericCallEvent?.Length > 0)
                    CLogger.Debug("Before sending server CallEvent CcoState " + genericEvent?.genericCallEvent[0]?.m_ccoState);
                else if (genericEvent?.genericCallSupervisionEvent != null)
                    CLogger.Debug("Before sending server CallSupervisionEvent state " + genericEvent?.genericCallSupervisionEvent.m_currentState);
                else if (genericEvent?.genericServerEvent != null)
                    CLogger.Debug("Before sending server genericServerEvent state " + genericEvent?.genericServerEvent.message);
                else
                    CLogger.Debug("Before sending A server Event " + genericEvent?.eventType);
                
                _eventcontroller.SendJsonMesage(result);
            }
            else
            {
                // A refusal is only logged with the duplicate state; the event is not sent or
                // retried.
                String retStr = genericEvent?.eventType + " Evt NOT SENT";
                if (genericEvent?.genericCallEvent != null && genericEvent.genericCallEvent.Length > 0)
                    retStr += " cause Double Event CcoState " + genericEvent.genericCallEvent?[0]?.m_ccoState + ")";
                if (genericEvent?.genericCallSupervisionEvent != null)
                    retStr += " cause Double Event state " + genericEvent.genericCallSupervisionEvent.m_currentState;
                CLogger.Debug(retStr);
            }
        }
    }
}
