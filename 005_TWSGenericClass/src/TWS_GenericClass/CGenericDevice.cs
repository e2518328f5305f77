using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Logger;

namespace Telvirex.TWS.GenericClass
{

    /// <summary>Base of the monitored devices (Device): the device's number, its database device and owner, its PBX link, its
    /// calls (CCos) and connections, and the events it sends to the event hub of its application.</summary>
    [Serializable]
    public class CGenericDevice : IGenericDevice
    {
        private static long s_countId;

        /// <summary>This device object's number in the logs ("cid=").</summary>
        public long m_countId;
        /// <summary>The device's number.</summary>
        public string m_Device;
        public EServiceDeviceType m_DeviceType;
        /// <summary>The device as the database holds it (SIP settings, protocol).</summary>
        public CDevice m_CDevice;
        public string m_DeviceGuid => m_CDevice?.Guid;
        /// <summary>The owner: the user, or the phone queue of a queue's device.</summary>
        public string m_UserGuid;
        public string m_domainGuid;
        public string m_domainName;
        /// <summary>The phone queue the device is the number of (null for a user's device).</summary>
        public string queueGuid;
        public EServerError m_LastError = EServerError.ServerErrorDisConnected;
        /// <summary>The monitoring's cross reference id at the PBX.</summary>
        public string m_CrossId;
        public CForwardInfo m_forwardInfo;
        /// <summary>The device's forwardings as the PBX's last forwarding event or answer gave them (the same object as m_forwardInfo).</summary>
        public CForwardInfo m_ForwardInfo
        {
            get { return m_forwardInfo ?? (m_forwardInfo = new CForwardInfo()); }
            set { m_forwardInfo = value; }
        }
        [NonSerialized] public CGenericApplication m_genericApplication;
        public CGenericApplication p_genericApplication => m_genericApplication;
        /// <summary>The PBX link the device is on, and what the link says of the PBX.</summary>
        [NonSerialized] public IGenericProvider m_provider;
        public string m_cpNumber;
        public EPbxType m_pbxType;
        public string m_PbxVersion;
        public EProcoleSubType m_ProtocolSubType;
        public string m_currentRingTone;
        /// <summary>Connections the other party left are cleared at once.</summary>
        public bool m_autoClearedOnDisconnect;
        /// <summary>The number whose calls the device answers by itself.</summary>
        public string m_autoAnswerFrom;
        /// <summary>The caller whose calls from m_autoAnswerFrom the device answers by itself.</summary>
        public string m_autoAnswerFromCaller;
        /// <summary>The device's voice mail number, and the messages waiting there.</summary>
        public string m_vmNumber;
        public int m_vmNumberOfMessage;
        /// <summary>The owner's name.</summary>
        public string m_UserName;
        /// <summary>How the device is reached (CSTA link, direct SMDR ...): its PBX link's protocol, or its database device's before it
        /// has a link.</summary>
        public EProtocol m_ProtocolType => (m_provider as CGenericProvider)?.m_ProtocolType ?? m_CDevice?.Protocole ?? default(EProtocol);
        /// <summary>The request the device sent last, and what it waits for.</summary>
        public EDeviceAction m_currentAction;
        [NonSerialized] public object m_lastCtiRequest;
        /// <summary>The call the PBX created for the device's last consultation or make call.</summary>
        public string m_CCORef;
        /// <summary>The device's call number (CCo) on a voice-over-IP link, and the wait, in ms, before it answers by itself.</summary>
        public string m_ccoNumber;
        public int m_waitBeforeAutoAnswer;
        /// <summary>The agent's group and state (an EPresenceAgent value) at the PBX.</summary>
        public string m_agentGroup;
        public int m_agentState;
        /// <summary>The call id the PBX gives for "no call"; whether the PBX changes the device's dynamic id within a call.</summary>
        public string m_invalidCSTAID;
        public bool m_changeDynamicID;
        /// <summary>The intercom devices of the device, by number.</summary>
        public Hashtable m_Intercoms = new Hashtable();

        /// <summary>The device's calls and connections by id; the active call and connection.</summary>
        public Hashtable p_genericCCos = new Hashtable();
        public Hashtable p_genericConnections = new Hashtable();
        public CGenericCCo[] genericCCos = new CGenericCCo[0];
        public string p_activeCCoId;
        public CGenericConnection p_genericActiveConnection;
        /// <summary>Connections ringing at the device, and held ones.</summary>
        public List<CGenericConnection> m_Delivered = new List<CGenericConnection>();
        public List<CGenericConnection> m_Held = new List<CGenericConnection>();

        /// <summary>Called with the device's calls after each PBX event the device handled (a call helper's script follows them).</summary>
        [NonSerialized] public OnDeviceEventDelegate OnDeviceEvent;

        /// <summary>Expiry, in seconds, of the virtual SIP phones' registrations (parameter SIPRegisteringTimeout, 60 by default).</summary>
        public static int TimeoutSIPRegister => CContext.Controllers.Parameters.GetValue<int>("SIPRegisteringTimeout", 60);

        public CGenericDevice()
        {
            m_countId = Interlocked.Increment(ref s_countId);
        }

        /// <summary>The device of that number in the domain, its properties read from the database (getMyProperties).</summary>
        public CGenericDevice(string szDevice, CDomain domain, EServiceDeviceType deviceType, ref CGenericApplication genericApplication) : this()
        {
            m_Device = szDevice;
            m_domainGuid = domain.Guid;
            m_domainName = domain.Name;
            m_DeviceType = deviceType;
            m_genericApplication = genericApplication;
            getMyProperties();
            findMyProvider();
        }

        /// <summary>The device of a database device (a phone queue's one): the given device object is kept.</summary>
        public CGenericDevice(CDevice device, CDomain domain, EServiceDeviceType deviceType, ref CGenericApplication genericApplication) : this()
        {
            m_CDevice = device;
            m_Device = device.Number;
            m_domainGuid = domain.Guid;
            m_domainName = domain.Name;
            m_DeviceType = deviceType;
            m_genericApplication = genericApplication;
            readMyOwner();
            findMyProvider();
        }

        /// <summary>A user's device.</summary>
        public CGenericDevice(CContact user, CDevice device, CDomain domain, ref CGenericApplication genericApplication) : this()
        {
            m_CDevice = device;
            m_Device = device.Number;
            m_UserGuid = user.Guid;
            m_domainGuid = domain.Guid;
            m_domainName = domain.Name;
            m_DeviceType = device.Type;
            m_genericApplication = genericApplication;
            findMyProvider();
        }

        /// <summary>Reads again the device's database device and its owner: the domain's user that has a device of this number,
        /// else the domain's phone queue of this number.</summary>
        public virtual void getMyProperties()
        {
            CContact user = CContext.Database.Queryable<CContact>()
                .FirstOrDefault(c => c.IsUser && c.DomainGuid == m_domainGuid && c.Devices != null && c.Devices.Any(d => d != null && d.Number == m_Device));
            if (user != null)
            {
                m_UserGuid = user.Guid;
                m_CDevice = user.Devices.First(d => d != null && d.Number == m_Device);
                queueGuid = null;
                return;
            }

            CPhoneQueue queue = findMyQueue();
            if (queue != null)
            {
                m_UserGuid = queueGuid = queue.Guid;
                m_CDevice = queue.Device;
            }
        }

        /// <summary>Reads again the device of that guid (a device read back from a file): its number, owner and database device.</summary>
        public void getMyProperties(string deviceGuid)
        {
            CContact user = CContext.Database.Queryable<CContact>()
                .FirstOrDefault(c => c.IsUser && c.Devices != null && c.Devices.Any(d => d != null && d.Guid == deviceGuid));
            CPhoneQueue queue = user != null ? null : CContext.Database.Queryable<CPhoneQueue>().FirstOrDefault(q => q.Device != null && q.Device.Guid == deviceGuid);
            if (user == null && queue == null)
            {
                throw new InvalidOperationException("no device " + deviceGuid);
            }

            m_CDevice = user != null ? user.Devices.First(d => d != null && d.Guid == deviceGuid) : queue.Device;
            m_Device = m_CDevice.Number;
            m_UserGuid = user != null ? user.Guid : queue.Guid;
            queueGuid = queue?.Guid;
            findMyProvider();
        }

        /// <summary>The application's monitor binds the device to its PBX link; a device the database does not hold has none.</summary>
        private void findMyProvider()
        {
            if (m_CDevice != null)
            {
                m_genericApplication?.m_genericMonitor?.GetMyProvider(this, true);
            }
        }

        private void readMyOwner()
        {
            CPhoneQueue queue = findMyQueue();
            if (queue != null)
            {
                m_UserGuid = queueGuid = queue.Guid;
            }
        }

        private CPhoneQueue findMyQueue()
        {
            return CContext.Database.Queryable<CPhoneQueue>()
                .FirstOrDefault(q => q.DomainGuid == m_domainGuid && q.Device != null && q.Device.Number == m_Device);
        }

        /// <summary>A device that is no virtual SIP phone has none to start: false.</summary>
        public virtual bool StartVirtualSipDevice(object obj)
        {
            return false;
        }

        public virtual void StopVirtualSipDevice(object obj)
        {
        }

        public virtual void writeException(Exception ex, string source)
        {
            CLogger.Error(ex, "cid=" + m_countId + " ({0})->" + source + "->Exception: {1}", m_Device, ex.Message);
        }

        #region monitoring

        /// <summary>The device is monitored again (its link is back).</summary>
        public virtual void StartMonitor(bool restore)
        {
            m_LastError = EServerError.ServerErrorConnected;
        }

        /// <summary>The device is no longer monitored.</summary>
        public virtual void StopMonitor()
        {
            m_CrossId = null;
            m_LastError = EServerError.ServerErrorDisConnected;
        }

        #endregion

        #region call control a device type implements

        public virtual EError DivertCall(string szCall, string szTo)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError DivertCallFromQueue(string szCall, string szTo)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual CForwardInfo SetAllForwards(CForwardInfo fwdToDelete, CForwardInfo fwdToSet)
        {
            return m_forwardInfo;
        }

        public virtual EError SetForward(short intFeature, short intForwardType, string szForwardNum, ref long Id)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError QueryDevice(short intFeature, ref long Id)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError AnswerCall(string szCco)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError AnswerCallQueued()
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError AutoAnswerCallFrom(string szFrom)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError ClearConnection(string szCall)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError ClearConnectionActive()
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError ConferenceCall(string szCco, string szHeldCall)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError ConferenceCallActive()
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError ConferenceClearConnection(string szCall, string szOtherDevice)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError ConsultationCall(string szCco, string szTo, bool isTransfer = false)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError ConsultationCallActive(string szTo)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError DivertCallActive(string szTo)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError DivertCallQueued(string szTo)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError AlternateCall(string szCco, string szHeldCall)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError AlternateCallActive()
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError HoldCall(string szCco)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError HoldCallActive()
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError RetrieveCall(string szCco)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError RetrieveCallHeld()
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError ReconnectCall(string szCco)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError ReconnectCallActive()
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError IntrudeConnection(string szCall)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError IntrudeConnectionActive()
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError InterceptCall(string szTo)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError MakeCall(string szTo)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError MakeCallTovmNumber()
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError MakeCallWithID(string szTo, string id)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError SingleStepTransfer(string szCco, string szTo)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError SingleStepTransferActive(string szTo)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError TransferCall(string szCco, string szHeldCall)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError TransferCallActive()
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError ParkCall(string szCco, string szTo)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError ParkCallActive(string szTo)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError SendFacility(string prefix, string szArg)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError ActionSendDTMFCallActive(string szDTMF)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError SetMessageLight(bool bState)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError SnapshotDevice()
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError AgentLogin(string agentDevice, string agentID, string agentGroup, string password)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError AgentLogout(string agentID, string password)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError SetAgentState(string agentID, int state)
        {
            return EError.ErrorFunctionFailed;
        }

        /// <summary>Bridges the device's call to its ringing call (a device type whose PBX can do it does).</summary>
        public virtual EError Bis()
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual string GetBisNumber()
        {
            return null;
        }

        public virtual EError CallbackConnection(string szCall)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError CallbackConnectionActive()
        {
            return EError.ErrorFunctionFailed;
        }

        /// <summary>The device's sets (the phones a user's number rings); a device type whose PBX has sets lists them.</summary>
        public virtual CGenericDeviceSet[] getMyDeviceSetList()
        {
            return new CGenericDeviceSet[0];
        }

        /// <summary>The agent's state at the PBX; -1: the device type does not know it.</summary>
        public virtual int QueryAgentState()
        {
            return -1;
        }

        /// <summary>The device forgets its calls and is monitored again.</summary>
        public virtual void ResetMonitor()
        {
            ResetConnections();
            StartMonitor(true);
        }

        /// <summary>The device forgets its calls (its clients are told it has none).</summary>
        public void ResetConnections()
        {
            p_genericCCos.Clear();
            p_genericConnections.Clear();
            p_activeCCoId = null;
            p_genericActiveConnection = null;
            m_Delivered.Clear();
            m_Held.Clear();
            sendGenericEvent(getGenericCCos());
        }

        /// <summary>Sends DTMF digits on the call (a device type whose PBX can do it does).</summary>
        public virtual EError ActionSendDTMF(string szCall, string szDTMF)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError setMyActiveDeviceSet(string szId)
        {
            return EError.ErrorFunctionFailed;
        }

        public virtual EError setMyActiveDeviceSetByName(string szName)
        {
            return EError.ErrorFunctionFailed;
        }

        /// <summary>Checks that the device's calls are still at the PBX (a device type that can ask its PBX does).</summary>
        public virtual void WatchDogCall()
        {
        }

        /// <summary>The device's PBX link changed: a device type monitors it again on the new one.</summary>
        public virtual void ChangeProviderMonitor()
        {
        }

        public virtual void createFakeCall(string calling)
        {
        }

        #endregion

        #region calls

        /// <summary>The device's calls now (genericCCos, refreshed from p_genericCCos) and the active one.</summary>
        public CGenericCCo getGenericActiveCco()
        {
            getGenericCCos();
            return p_activeCCoId != null ? p_genericCCos[p_activeCCoId] as CGenericCCo : null;
        }

        private CGenericCCo[] getGenericCCos()
        {
            return genericCCos = p_genericCCos.Values.Cast<CGenericCCo>().ToArray();
        }

        /// <summary>The call whose connection is in conversation, which becomes the active call; null when none is.</summary>
        public CGenericCCo getGenericEstablishedCco()
        {
            CGenericCCo cco = getGenericCCos().FirstOrDefault(c => c.m_Connections != null && c.m_Connections.Any(isEstablished));
            if (cco != null)
            {
                p_activeCCoId = cco.m_ccoId;
            }

            return cco;
        }

        public CGenericConnection getGenericConnection(string connectionId)
        {
            return connectionId == null ? null : p_genericConnections[connectionId] as CGenericConnection;
        }

        public CGenericConnection getGenericActiveConnection()
        {
            return p_genericActiveConnection;
        }

        /// <summary>The connection in conversation.</summary>
        public CGenericConnection getGenericEstablishedConnection()
        {
            return p_genericConnections.Values.Cast<CGenericConnection>().FirstOrDefault(isEstablished);
        }

        /// <summary>The call the device makes that rings at the other party.</summary>
        public CGenericConnection getGenericDeliveredOutConnection()
        {
            return p_genericConnections.Values.Cast<CGenericConnection>()
                .FirstOrDefault(c => c.m_currentState == EConnectionState.CsAlerting && c.m_connectionDirection == EConnectionDirection.Outgoing);
        }

        /// <summary>The call that rings at the device (the oldest first, as a queue serves them).</summary>
        public CGenericConnection getQueueDeliveredConnection()
        {
            return m_Delivered.FirstOrDefault();
        }

        /// <summary>The call the device held last.</summary>
        public CGenericConnection getLastHeldConnection()
        {
            return m_Held.LastOrDefault();
        }

        private static bool isEstablished(CGenericConnection connection)
        {
            return connection != null && connection.m_currentState == EConnectionState.CsConnected;
        }

        /// <summary>Puts the connection's parties in its call log speakers (the conversation's open call log).</summary>
        public void updateConversationSpeakers(CGenericConnection connection)
        {
            CGenericUser[] parties = connection.p_genericSpeakers ?? connection.m_Users ?? new CGenericUser[0];
            connection.m_speakers = parties.Where(u => u != null).Select(u => CGenericConnection.getSpeakerFromContact(u, connection)).ToList();
        }

        /// <summary>Saves the call log of the connection (closed once the connection is over).</summary>
        public void updateConverssationCallLog(CGenericConnection connection)
        {
            try
            {
                CGenericConnection.save(connection, true);
            }
            catch (Exception ex)
            {
                writeException(ex, "updateConverssationCallLog");
            }
        }

        #endregion

        #region events

        /// <summary>Hands the event to the application's event hub, with the device's owner and number.</summary>
        private void send(CGenericEvent genericEvent)
        {
            genericEvent.userGuid = genericEvent.userGuid ?? m_UserGuid;
            genericEvent.objectGuid = genericEvent.objectGuid ?? m_CDevice?.Guid;
            genericEvent.objectName = genericEvent.objectName ?? m_Device;
            m_genericApplication?.m_genericEventProvider?.sendGenericEvent(genericEvent);
        }

        /// <summary>The device's calls (CallEvent).</summary>
        public void sendGenericEvent(CGenericCCo[] ccos)
        {
            send(new CGenericEvent { eventType = "CallEvent", genericCallEvent = ccos });
        }

        /// <summary>The ring tone the device plays (SoundEvent).</summary>
        public void sendGenericEvent(CGenericSoundEvent soundEvent)
        {
            send(new CGenericEvent { eventType = "SoundEvent", genericSoundEvent = soundEvent });
        }

        /// <summary>The connection's state for the users who supervise the device (CallSupervisionEvent).</summary>
        public void sendGenericSupervisionEvent(CGenericConnection connection, ECCoState ccoState)
        {
            send(new CGenericEvent { eventType = "CallSupervisionEvent", genericCallSupervisionEvent = new CGenericConnectionSupervision(connection, ccoState) });
        }

        /// <summary>The connection as a call of the device's phone queue (CallQueueEvent, for the queue).</summary>
        public void sendGenericQueueEvent(CGenericConnection connection)
        {
            var queued = new CGenericQueuedCCo
            {
                m_ccoId = connection.m_ccoId ?? connection.m_connectionId,
                m_ccoState = connection.m_currentState == EConnectionState.CsNull ? ECCoState.ucdAbortedCco : ECCoState.ucdRandomCco,
                m_ccoType = connection.m_currentState == EConnectionState.CsNull ? ECCoType.ucdConfirm : ECCoType.ucdRequest,
                m_Connections = new[] { connection },
                m_QueueConnections = new CGenericQueueConnection(ref connection),
            };
            send(new CGenericEvent(queueGuid, queueGuid, m_Device, new[] { queued }));
        }

        /// <summary>The connection for the device's web clients (WebConnectionEvent; none: the device has no call left).</summary>
        public void WebClientSendConnectionEvent(CGenericConnection connection)
        {
            var cco = new CGenericCCo
            {
                m_ccoId = connection?.m_ccoId,
                m_ccoState = connection == null ? ECCoState.Idle : ECCoState.Active,
                m_Connections = connection == null ? new CGenericConnection[0] : new[] { connection },
            };
            send(new CGenericEvent { eventType = "WebConnectionEvent", genericCallEvent = new[] { cco } });
        }

        /// <summary>An event of another kind (agent, forwarding, message, RTP ...): sent as is when it is a CGenericEvent, else as the
        /// payload of an event named after its class (CGenericAgentEvent: AgentEvent).</summary>
        public void sendGenericEvent(object genericEvent)
        {
            send(genericEvent as CGenericEvent ?? new CGenericPayloadEvent(genericEvent.GetType().Name.Replace("CGeneric", ""), genericEvent));
        }

        /// <summary>The event for the given user (the device's owner when empty) and object.</summary>
        public void sendGenericEvent(string userGuid, string objectGuid, object genericEvent)
        {
            CGenericEvent ev = genericEvent as CGenericEvent ?? new CGenericPayloadEvent(genericEvent.GetType().Name.Replace("CGeneric", ""), genericEvent);
            ev.userGuid = string.IsNullOrEmpty(userGuid) ? null : userGuid;
            ev.objectGuid = string.IsNullOrEmpty(objectGuid) ? null : objectGuid;
            send(ev);
        }

        /// <summary>A text for the device's clients of that application (UdpMessage).</summary>
        public void WebClientSendUdpMessage(string device, string message, string application)
        {
            send(new CGenericPayloadEvent("UdpMessage", new { application, message }) { objectName = device });
        }

        /// <summary>Traces a PDU the device sends or received.</summary>
        public void DevicePrintPdu(object pdu, string text)
        {
            ClTrace.WriteLine("cid={0} ({1}) {2} {3}", m_countId, m_Device, text, pdu?.GetType().FullName ?? "null");
        }

        /// <summary>An event whose content is an object of its own class.</summary>
        private class CGenericPayloadEvent : CGenericEvent
        {
            [System.Runtime.Serialization.DataMember] public object genericObjectEvent;

            public CGenericPayloadEvent(string type, object payload)
            {
                eventType = type;
                genericObjectEvent = payload;
            }
        }

        /// <summary>The device's state for its web clients (ServerEvent).</summary>
        public void WebClientSendServerErrorEvent(EServerError serverError)
        {
            send(new CGenericEvent { eventType = "ServerEvent", genericServerEvent = serverError });
        }

        #endregion
    }
}
