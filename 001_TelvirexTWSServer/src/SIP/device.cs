/*
 * Tracks the calls of one telephony device as connections grouped into CCo records, and reports
 * every change through generic, supervision, queue and web-client events. CSTA event reports enter
 * through onCSTAp3Ed3XmlEventReportArgument, which hands delivered and connection-cleared events
 * to deliveredEvent and connectionClearedEvent. Those handlers resolve CSTA connection ids to
 * internal connections through m_CSTAConnectionIDs and p_genericConnections, rebuild the owning
 * CCo with updateCCo, then send events. For virtual devices, StartVirtualSipDevice registers a SIP
 * account over one static SIPSorcery transport and creates a pool of SIPClient lines per SIP user
 * in a static dictionary, which the transport's request handler uses to route calls.
 * StopVirtualSipDevice tears the registration and lines down again.
 */
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.SIP.sipsorcery;
using CSTAp3XMLEd3.Ed3;
using SIPSorcery.Net;
using SIPSorcery.Sys;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Interfaces;
using TWS_Logger;

namespace Telvirex.TWS.Server.SIP
{
    /// <summary>
    /// The SIP, CSTA and registration fields are marked NonSerialized, so a deserialized instance
    /// starts with them null or zero. m_CSTAConnectionIDs, p_genericConnections and p_genericCCos
    /// are recreated lazily by the getConnection overloads, while the SIP agent must be rebuilt by
    /// calling StartVirtualSipDevice again.
    /// </summary>
    [Serializable()]
    public class Device : CGenericDevice, IDevice
    {
        #region ForIodt 
        /// <summary>
        /// QueryDevice copies this value into its ref Id parameter, and SetAllForwards passes that
        /// Id back to its caller through the same route.
        /// </summary>
        [NonSerialized] public long m_currentInvId;
        [NonSerialized] public String m_szIpVoice;
        [NonSerialized] public int m_iPortVoice;
        [NonSerialized] public int m_currentQueryForwardSeq;
        /// <summary>
        /// Set to true by both CSTA getConnection overloads on every lookup, and set to false by
        /// deliveredEvent when an interactive LCS PBX reports delivery on a connection that is
        /// already alerting.
        /// </summary>
        [NonSerialized] public Boolean m_lcsDispatch;
        [NonSerialized] public string m_pbxDomain;
        [NonSerialized] public string m_ctiAccount;
        [NonSerialized] public string m_currentPhoneSet;
        [NonSerialized] public MyAccount sipUnigone_account = null;
        /// <summary>
        /// SIPSorcery registration agent for this device's SIP user. Null means no registration is
        /// running: StartVirtualSipDevice creates it on first start and StopVirtualSipDevice stops
        /// it and sets it back to null.
        /// </summary>
        [NonSerialized] public SIPRegistrationUserAgent sipSorcery_reg = null;
        [NonSerialized] public PlugIn.InitAccount initAccount = null;
        /// <summary>
        /// Backing field for SipTransportManager. It is static, so every Device instance sends and
        /// receives its SIP traffic through the same transport and the same request handler.
        /// </summary>
        [NonSerialized] private static SIPTransport _sipSorceryTransportManager = null;
        /// <summary>
        /// Makes sure the facility call in RegistrationSuccessfulEvent goes out at most once per
        /// start. StartVirtualSipDevice resets it to false, and a registration refresh that
        /// succeeds again afterwards sends nothing.
        /// </summary>
        private bool m_requestActionOnRegisterOkSent = false;
        /// <summary>
        /// Backing field for AllSipClients. Keys are SIP user names (see SIPUser) and values are
        /// that user's line pool. It is static because the static transport handler must find lines
        /// from the To user of an incoming request without having a Device instance.
        /// </summary>
        private static ConcurrentDictionary<string, List<SIPClient>> _sipClients;
        /// <summary>
        /// Number of SIPClient lines created per user. With 3, three calls can be accepted at once,
        /// and a fourth out-of-dialog INVITE for the same user finds no free line and is answered
        /// Busy Here.
        /// </summary>
        private const int SIP_CLIENT_COUNT = 3; // 3 lines

        /// <summary>
        /// Maps an internal connection id (the CSTA CallID string) to the last CSTA ConnectionID
        /// object seen for it. The CSTA getConnection overloads lock on it, and getConnectionId
        /// searches it in reverse by CallID.
        /// </summary>
        [NonSerialized]
        public Hashtable m_CSTAConnectionIDs;
        #endregion

        #region Cco

        /// <summary>Retrieves the cco information with the specified connection from the list of managed</summary>
        /// <param device name="connection">The connection.</param>
        /// <returns></returns>
        public CGenericCCo getCco(CGenericConnection connection)
        {
            // Returns the first CCo that has a connection slot with the same connection id. If
            // none exists, it builds a new CCo whose id equals the connection id and stores it
            // under that key. Example: a connection "c7" that is not in any CCo yields a new CCo
            // with id "c7", which the next call then finds through its empty slots only after
            // updateCCo fills them.
            try
            {
                // look for the device in list
                foreach (CGenericCCo cco in p_genericCCos.Values)
                {
                    for (int i = 0; i < cco.m_Connections.Length; i++)
                    {
                        // Slots can be null, for example after removeCCoConnection sets the array
                        // to new CGenericConnection[1] without finding a partner to put in it, so
                        // the null test keeps the scan from throwing.
                        if (cco.m_Connections[i] != null && cco.m_Connections[i].m_connectionId == connection.m_connectionId)
                        {
                            return cco;
                        }
                    }
                }

                // fabrication du cco
                CGenericCCo newCco = new CGenericCCo();
                newCco.m_ccoId = connection.m_connectionId;

                // Hashtable.Add throws on a duplicate key. When a CCo already sits under this id
                // but no longer holds the connection, it is replaced by the fresh one and its
                // previous state is dropped.
                if (!p_genericCCos.Contains(connection.m_connectionId))
                    p_genericCCos.Add(connection.m_connectionId, newCco);
                else
                    p_genericCCos[connection.m_connectionId] = newCco;

                return newCco;
            }
            catch (Exception ex)
            {
                // Any exception is logged under the name getCco and reported to the caller as
                // null.
                writeException(ex, "getCco");
                return null;
            }
        }

        /// <summary>
        /// Same search as getCco(connection), but with isCreateAllow false a miss returns null
        /// instead of creating and storing a CCo. connectionClearedEvent relies on this so that
        /// clearing an unknown call leaves the CCo table untouched.
        /// </summary>
        public CGenericCCo getCco(CGenericConnection connection, bool isCreateAllow)
        {
            try
            {
                // look for the device in list
                foreach (CGenericCCo cco in p_genericCCos.Values)
                {
                    for (int i = 0; i < cco.m_Connections.Length; i++)
                    {
                        if (cco.m_Connections[i] != null && cco.m_Connections[i].m_connectionId == connection.m_connectionId)
                        {
                            return cco;
                        }
                    }
                }

                // From here on the code matches the creating overload: a new CCo keyed by the
                // connection id replaces any CCo stored under that key.
                if (isCreateAllow == false)
                    return null;

                // fabrication du cco
                CGenericCCo newCco = new CGenericCCo();
                newCco.m_ccoId = connection.m_connectionId;

                if (!p_genericCCos.Contains(connection.m_connectionId))
                    p_genericCCos.Add(connection.m_connectionId, newCco);
                else
                    p_genericCCos[connection.m_connectionId] = newCco;

                return newCco;
            }
            catch (Exception ex)
            {
                writeException(ex, "getCco");
                return null;
            }
        }

        /// <summary>
        /// Takes a connection out of its CCo and out of both lookup tables. For a transferring or
        /// queuing CCo the root/child link is broken, and the surviving partner becomes the CCo's
        /// only connection and its last active one. For any other CCo type the connection array is
        /// emptied.
        /// </summary>
        private void removeCCoConnection(ref CGenericCCo cco, ref CGenericConnection connection)
        {
            CLogger.Info("cid=" + m_countId.ToString() + "-CDevice({0})->removeCCoConnection->cco:{1}, connection[0]:{2}, connection[1]:{3}", m_Device,
                cco.m_ccoId,
                (cco.m_Connections.Length >= 1 && cco.m_Connections[0] != null) ? cco.m_Connections[0].m_connectionId : "null",
                (cco.m_Connections.Length == 2 && cco.m_Connections[1] != null) ? cco.m_Connections[1].m_connectionId : "null");

            if (cco.m_ccoType == ECCoType.CCoTransfering || cco.m_ccoType == ECCoType.CCoQueuing)
            {
                // The array shrinks to one slot before updateCCo refills it with the survivor. If
                // the partner id is set but no longer found, the slot stays null.
                cco.m_Connections = new CGenericConnection[1];

                if (connection.connectionRoot != null)
                {
                    CGenericConnection connectionRoot = getConnection(connection.connectionRoot);

                    if (connectionRoot != null)
                    {
                        // Both link fields are cleared before updateCCo runs. updateCCo then sees
                        // neither a root nor a child and rebuilds the CCo as a single-connection
                        // one, choosing Queuing, Terminated or Dialing as its type.
                        connectionRoot.connectionChild = null;

                        connection.connectionRoot = null;

                        updateCCo(ref connectionRoot, ref cco);

                        cco.m_lastActiveConnexionId = connectionRoot.m_connectionId;
                    }
                }
                else if (connection.connectionChild != null)
                {
                    // This branch mirrors the one above for a connection that was the root: the
                    // child survives and takes slot 0.
                    CGenericConnection connectionChild = getConnection(connection.connectionChild);

                    if (connectionChild != null)
                    {
                        connectionChild.connectionRoot = null;

                        connection.connectionChild = null;

                        updateCCo(ref connectionChild, ref cco);

                        cco.m_lastActiveConnexionId = connectionChild.m_connectionId;
                    }
                }
            }
            else
            {
                // A zero-length array makes every later getCco search skip this CCo, although it
                // stays in p_genericCCos until a caller removes it.
                cco.m_Connections = new CGenericConnection[0];
            }

            // Removes the connection from both tables, keyed by the same id. Hashtable.Remove
            // ignores keys that are absent, and removeCSTAConnectionID checks for the key itself.
            p_genericConnections.Remove(connection.m_connectionId);

            removeCSTAConnectionID(connection.m_connectionId);
        }

        /// <summary>
        /// Drops the connection from m_Delivered unless it is still alerting, and from m_Held
        /// unless it is still held. It then refreshes the remote speakers. A null remoteUser leaves
        /// speaker 0 as it was, while a null remoteUser2 clears speaker 1. deliveredEvent always
        /// passes null for the second speaker.
        /// </summary>
        private void updateConnectionInfo(ref CGenericConnection connection, string remoteUser, string remoteUser2)
        {
            if (connection.m_currentState != EConnectionState.CsAlerting &&
                m_Delivered.Contains(connection))
            {
                m_Delivered.Remove(connection);
            }

            if (connection.m_currentState != EConnectionState.CsHold &&
                m_Held.Contains(connection))
            {
                m_Held.Remove(connection);
            }

            if (remoteUser != null)
            {
                connection.setSpeaker(0, m_domainGuid, connection.m_connectionDirection, remoteUser);
            }
            if (remoteUser2 != null)
            {
                connection.setSpeaker(1, m_domainGuid, connection.m_connectionDirection, remoteUser2);
            }
            else
            {
                connection.setSpeakerNull(1);
            }
        }

        /// <summary>
        /// Makes this CCo and connection the device's active call: p_activeCCoId and
        /// p_genericActiveConnection point at them and the CCo records the connection as its last
        /// active one.
        /// </summary>
        private void updateActiveInfo(ref CGenericCCo cco, ref CGenericConnection connection)
        {
            cco.m_lastActiveConnexionId = connection.m_connectionId;

            p_activeCCoId = cco.m_ccoId;

            p_genericActiveConnection = connection;
        }

        /// <summary>
        /// Clears the active call only when it belongs to this CCo, so removing a background CCo
        /// never hides the call that is really active.
        /// </summary>
        private void clearActiveInfo(CGenericCCo cco)
        {
            if (p_activeCCoId == cco.m_ccoId)
            {
                p_activeCCoId = null;

                p_genericActiveConnection = null;
            }
        }

        /// <summary>
        /// Updates the state of the CCoState
        /// </summary>
        /// <param device name="connection">The connection.</param>
        /// <param device name="cco">The CCO.</param>
        private void updateCCoState(ref CGenericConnection connection, ref CGenericCCo cco)
        {
            // Derives the CCo state from one connection. An incoming alerting (or alerting-held)
            // connection gives CCoAlerting. An outgoing alerting connection, a connected one, and
            // one in initiate, dialing, ringing or queued state give CCoActive. Hold gives CCoHold
            // and null gives CCoTerminated. Any other state leaves the previous CCo state in
            // place. Example: an outgoing call in CsAlerting yields CCoActive, not CCoAlerting.
            try
            {
                if ((connection.m_currentState == EConnectionState.CsAlerting || connection.m_currentState == EConnectionState.CsAlertingHold) && connection.m_connectionDirection == EConnectionDirection.CdIncoming)
                {
                    cco.m_ccoState = ECCoState.CCoAlerting;
                }
                else if ((connection.m_currentState == EConnectionState.CsAlerting || connection.m_currentState == EConnectionState.CsAlertingHold) && connection.m_connectionDirection == EConnectionDirection.CdOutgoing)
                {
                    cco.m_ccoState = ECCoState.CCoActive;
                }
                else if (connection.m_currentState == EConnectionState.CsConnected)
                {
                    cco.m_ccoState = ECCoState.CCoActive;
                }
                else if (connection.m_currentState == EConnectionState.CsInitiate ||
                         connection.m_currentState == EConnectionState.CsDialing ||
                         connection.m_currentState == EConnectionState.CsRinging)
                {
                    cco.m_ccoState = ECCoState.CCoActive;
                }
                else if (connection.m_currentState == EConnectionState.CsQueued)
                {
                    cco.m_ccoState = ECCoState.CCoActive;
                }
                else if (connection.m_currentState == EConnectionState.CsHold)
                {
                    cco.m_ccoState = ECCoState.CCoHold;
                }
                else if (connection.m_currentState == EConnectionState.CsNull)
                {
                    cco.m_ccoState = ECCoState.CCoTerminated;
                }
            }
            catch (Exception ex)
            {
                writeException(ex, "updateCCoState");
            }
        }

        /// <summary>
        /// Updates the state of the CCO
        /// </summary>
        /// <param device name="connection1">The connection1.</param>
        /// <param device name="connection2">The connection2.</param>
        /// <param device name="cco">The CCO.</param>
        private void updateCCoState(ref CGenericConnection connection1, ref CGenericConnection connection2, ref CGenericCCo cco)
        {
            // Derives the state of a two-connection CCo, and the order of the tests matters. Any
            // connected leg makes it active. One held leg while the other is still being set up is
            // also active. A held leg paired with a held or null leg gives hold, and two null legs
            // give terminated. Other combinations keep the old state. Example: held plus connected
            // matches the first test and gives CCoActive.
            try
            {
                if (connection1.m_currentState == EConnectionState.CsConnected ||
                    connection2.m_currentState == EConnectionState.CsConnected)
                {
                    cco.m_ccoState = ECCoState.CCoActive;
                }
                else if (connection1.m_currentState == EConnectionState.CsHold &&
                        (connection2.m_currentState == EConnectionState.CsAlerting ||
                        connection2.m_currentState == EConnectionState.CsAlertingHold ||
                        connection2.m_currentState == EConnectionState.CsDialing ||
                        connection2.m_currentState == EConnectionState.CsRinging ||
                        connection2.m_currentState == EConnectionState.CsInitiate))
                {
                    cco.m_ccoState = ECCoState.CCoActive;
                }
                else if (connection2.m_currentState == EConnectionState.CsHold &&
                        (connection1.m_currentState == EConnectionState.CsAlerting ||
                        connection1.m_currentState == EConnectionState.CsAlertingHold ||
                        connection1.m_currentState == EConnectionState.CsDialing ||
                        connection1.m_currentState == EConnectionState.CsRinging ||
                        connection1.m_currentState == EConnectionState.CsInitiate))
                {
                    cco.m_ccoState = ECCoState.CCoActive;
                }
                else if (connection1.m_currentState == EConnectionState.CsHold &&
                        (connection2.m_currentState == EConnectionState.CsHold ||
                        connection2.m_currentState == EConnectionState.CsNull))
                {
                    cco.m_ccoState = ECCoState.CCoHold;
                }
                else if (connection2.m_currentState == EConnectionState.CsHold &&
                        (connection1.m_currentState == EConnectionState.CsHold ||
                        connection1.m_currentState == EConnectionState.CsNull))
                {
                    cco.m_ccoState = ECCoState.CCoHold;
                }
                else if (connection1.m_currentState == EConnectionState.CsNull &&
                        connection2.m_currentState == EConnectionState.CsNull)
                {
                    cco.m_ccoState = ECCoState.CCoTerminated;
                }
            }
            catch (Exception ex)
            {
                writeException(ex, "updateCCoState");
            }
        }

        /// <summary>
        /// Updates the CCO
        /// </summary>
        /// <param device name="connection">The connection.</param>
        /// <param device name="cco">The CCO.</param>
        private void updateCCo(ref CGenericConnection connection, ref CGenericCCo cco)
        {
            // Rebuilds the CCo's connection array from the link fields. A connection with no root
            // and no child gives one slot. With a child it gives [connection, child], and with a
            // root it gives [root, connection], so in pairs built here slot 0 holds the root. The
            // type and then the state are derived from the result.
            try
            {
                if (String.IsNullOrWhiteSpace(connection.connectionChild) && String.IsNullOrWhiteSpace(connection.connectionRoot))
                {
                    cco.m_Connections = new CGenericConnection[1];
                    cco.m_Connections[0] = connection;

                    // More than one speaker on a single connection, such as a group call, is
                    // treated the same way as a queued connection and gets the CCoQueuing type.
                    if (connection.m_currentState == EConnectionState.CsQueued ||
                        connection.getSpeakersLength() > 1)
                    {
                        cco.m_ccoType = ECCoType.CCoQueuing;
                    }
                    else if (connection.m_currentState == EConnectionState.CsNull)
                    {
                        cco.m_ccoType = ECCoType.CCoTerminated;
                    }
                    else
                    {
                        cco.m_ccoType = ECCoType.CCoDialing;
                    }

                    updateCCoState(ref connection, ref cco);
                }
                else if (!String.IsNullOrWhiteSpace(connection.connectionChild))
                {
                    // Uses the creating getConnection, so a child id that is not in the table
                    // produces a fresh, empty connection stored in p_genericConnections rather
                    // than a null.
                    CGenericConnection connectionChild = getConnection(connection.connectionChild);

                    cco.m_Connections = new CGenericConnection[2];
                    cco.m_Connections[0] = connection;
                    cco.m_Connections[1] = connectionChild;

                    // A pair counts as terminated only when both legs are null. With just one null
                    // leg it stays a transfer, and the two-connection updateCCoState decides the
                    // state.
                    if (connection.m_currentState == EConnectionState.CsNull && connectionChild.m_currentState == EConnectionState.CsNull)
                    {
                        cco.m_ccoType = ECCoType.CCoTerminated;
                    }
                    else
                    {
                        cco.m_ccoType = ECCoType.CCoTransfering;
                    }

                    updateCCoState(ref connection, ref connectionChild, ref cco);
                }
                else if (!String.IsNullOrWhiteSpace(connection.connectionRoot))
                {
                    // Mirror of the child branch: the stored root is placed in slot 0 and this
                    // connection in slot 1, so the two-argument state check always receives (root,
                    // child).
                    CGenericConnection connectionRoot = getConnection(connection.connectionRoot);

                    cco.m_Connections = new CGenericConnection[2];
                    cco.m_Connections[0] = connectionRoot;
                    cco.m_Connections[1] = connection;

                    if (connection.m_currentState == EConnectionState.CsNull && connectionRoot.m_currentState == EConnectionState.CsNull)
                    {
                        cco.m_ccoType = ECCoType.CCoTerminated;
                    }
                    else
                    {
                        cco.m_ccoType = ECCoType.CCoTransfering;
                    }

                    updateCCoState(ref connectionRoot, ref connection, ref cco);
                }
            }
            catch (Exception ex)
            {
                writeException(ex, "updateCCo");
            }

        }

        /// <summary>
        /// Removes from the CCo the connection whose speaker 0 raw number equals user. The search
        /// runs from the last slot, so the highest index wins. The survivors are copied backwards
        /// too. Example: [A, B, C] with B matching gives [C, A]. Links in survivors that point at
        /// the removed id are cleared, and the id leaves both lookup tables.
        /// </summary>
        private void removeConnectionOnCCo(CGenericCCo cco, string user)
        {
            int i = cco.m_Connections.Length - 1;
            int connectionIndex = -1;
            string connectionId = "";

            for (i = cco.m_Connections.Length - 1; i >= 0; i--)
            {
                if (cco.m_Connections[i].getSpeaker(0).m_rawUserNumber == user)
                {
                    connectionIndex = i;
                    connectionId = cco.m_Connections[i].m_connectionId;
                    break;
                }
            }

            // When no connection matches, the CCo and both tables are left exactly as they were.
            if (connectionIndex >= 0)
            {
                int y = 0;
                // The new array has one slot fewer; every other index is copied into it, so y ends
                // at Length - 1.
                CGenericConnection[] tab = new CGenericConnection[cco.m_Connections.Length - 1];
                for (i = cco.m_Connections.Length - 1; i >= 0; i--)
                {
                    if (i != connectionIndex)
                    {
                        tab[y++] = cco.m_Connections[i];

                        // Clearing to String.Empty rather than null still reads as "no link" for
                        // updateCCo, which uses IsNullOrWhiteSpace.
                        if (!String.IsNullOrWhiteSpace(cco.m_Connections[i].connectionRoot) && connectionId == cco.m_Connections[i].connectionRoot)
                        {
                            cco.m_Connections[i].connectionRoot = String.Empty;
                        }
                        if (!String.IsNullOrWhiteSpace(cco.m_Connections[i].connectionChild) && connectionId == cco.m_Connections[i].connectionChild)
                        {
                            cco.m_Connections[i].connectionChild = String.Empty;
                        }
                    }
                }
                cco.m_Connections = tab;

                p_genericConnections.Remove(connectionId);
                m_CSTAConnectionIDs.Remove(connectionId);
            }
        }
        #endregion
        /// <summary>Constructor</summary>
        public Device() 
        {
        }//fin constructeur

        /// <summary>Constructor</summary>
        /// <param device name="szDevice">Device number</param>
        /// <param device name="domain">Domain</param>
        /// <param device name="deviceType">Device Type</param>
        public Device(String szDevice,
                      CDomain domain,
                      EServiceDeviceType deviceType,
                      ref CGenericApplication genericApplication) : base(szDevice, domain, deviceType, ref genericApplication)
        {
            // A freshly built device reports itself as disconnected. For virtual SIP devices,
            // RegistrationSuccessfulEvent switches it to connected later.
            CLogger.Info("Device->Device({0}-{1})", szDevice, domain.Name);
            m_LastError = EServerError.ServerErrorDisConnected;
        }

        //Constructeur
        public Device(
            CPhoneQueue phoneQueue,
            CDomain domain,
            ref CGenericApplication genericApplication) : base(phoneQueue.Device, domain, EServiceDeviceType.DtStaticQueue, ref genericApplication)
        {
            // Logs the queue's configured proxy, port and user next to the provider endpoint and
            // device number, before the defaults below fill any gaps.
            CLogger.Info("Proxy:{0} =? {1} - Port:{2} =? {3} - UsrNber:{4} =? {5}",
                phoneQueue?.Device?.SipConfiguration?.Proxy ?? "null",
                m_provider?.endPoint?.Address?.ToString() ?? "null",
                phoneQueue?.Device?.SipConfiguration?.ProxyPort.ToString() ?? "null",
                m_provider?.endPoint?.Port.ToString() ?? "null",
                phoneQueue?.Device?.SipConfiguration?.Username ?? "null",
                phoneQueue?.Device?.Number ?? "null");

            // Fills missing SIP settings in place on the queue's device object: the proxy and port
            // come from the provider endpoint, and the user name falls back to the device number.
            // Example: with an empty proxy and port 0, the endpoint address and port are copied
            // in.
            if (phoneQueue.Device.SipConfiguration == null)
                phoneQueue.Device.SipConfiguration = new CSipConfiguration();

            if (String.IsNullOrWhiteSpace(phoneQueue.Device.SipConfiguration.Proxy))
                phoneQueue.Device.SipConfiguration.Proxy = m_provider.endPoint.Address.ToString();

            if (phoneQueue.Device.SipConfiguration.ProxyPort == 0)
                phoneQueue.Device.SipConfiguration.ProxyPort = m_provider.endPoint.Port;

            if (String.IsNullOrWhiteSpace(phoneQueue.Device.SipConfiguration.Username))
                phoneQueue.Device.SipConfiguration.Username = phoneQueue.Device.Number;

            CLogger.Debug("usr={0} userGuid={1}", 
                phoneQueue?.Device?.SipConfiguration?.Username ?? "null",
                phoneQueue?.UserGuid ?? "null");

            // The queue is started only after the defaults are written, so it sees a complete SIP
            // configuration.
            new CQueueManager().StartQueue(phoneQueue);
        }

        /// <summary>
        /// Builds a device from a contact and a device record; all of the set-up happens in the
        /// base constructor.
        /// </summary>
        public Device(
            CContact user,
            CDevice device, 
            CDomain domain,
            ref CGenericApplication genericApplication) : base(user, device, domain, ref genericApplication)
        {
        }//fin constructeur

        /// <summary>
        /// Undoes StartVirtualSipDevice for a virtual device. It stops and detaches the
        /// registration agent under the client-dictionary lock, then shuts down every line of this
        /// SIP user. Non-virtual devices are ignored. Exceptions are logged and not rethrown.
        /// </summary>
        public void StopVirtualSipDevice(object obj)
        {
            CLogger.Info("");
            try
            {
                if (m_DeviceType == EServiceDeviceType.DtVirtual)
                {
                    string user = SIPUser;
                    string password = CHelps.Uncrypt(m_CDevice.SipConfiguration.Password);
                    string server = m_CDevice.SipConfiguration.Proxy;
                    server = server.IndexOf(":") > 0 ? server : server + ":" + m_CDevice.SipConfiguration.ProxyPort.ToString();

                    //attente que le register en cours soit terminer
                    lock (AllSipClients)
                    {
                        if (sipSorcery_reg != null)
                        {
                            CLogger.Info("cid=" + m_countId.ToString() + " Stop user={0} server={1}", user, server);
                            Console.WriteLine(DateTime.Now.ToLongTimeString() + " Stop user=" + user + " server=" + server);
                            // Stop(true) makes the agent remove its registration. The handlers
                            // stay attached through the pause of about two seconds that follows,
                            // so result events from that removal can still update m_LastError
                            // before they are unhooked.
                            sipSorcery_reg.Stop(true);
                            Thread.Sleep(500);
                            Task.Delay(1500).Wait();
                            sipSorcery_reg.RegistrationFailed -= RegistrationFailedEvent;
                            sipSorcery_reg.RegistrationTemporaryFailure -= RegistrationTempFailureEvent;
                            sipSorcery_reg.RegistrationRemoved -= RegistrationRemovedEvent;
                            sipSorcery_reg.RegistrationSuccessful -= RegistrationSuccessfulEvent;
                            // Setting the agent to null lets the next StartVirtualSipDevice build
                            // new lines and a new agent instead of only re-attaching handlers.
                            sipSorcery_reg = null;
                        }
                    }

                    // Each line is shut down, but the list stays in the dictionary.
                    // StartVirtualSipDevice clears it once it holds SIP_CLIENT_COUNT entries.
                    if (AllSipClients.ContainsKey(user))
                        AllSipClients[user].ForEach(s =>
                        {
                            if (s != null)
                                s.Shutdown();
                        });

                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }


        /// <summary>
        /// Used as the watchdog check in StartVirtualSipDevice: when it returns true, the
        /// registration is stopped. It returns true when relay monitoring is off or the softphone
        /// is supervised. Otherwise it returns whether the presence lookup succeeded, and for a
        /// telecommuting user the IsCallVoip parameter (default true) replaces that value.
        /// </summary>
        private bool GetSIPConnectionState(CGenericDevice dev)
        {
            var sipRelayState = CContext.Controllers.Parameters.GetValue<bool>("SIPMonitoringRelay", true, dev.m_UserGuid);

            var notConnectedSIP = true;
            if (sipRelayState && dev.m_CDevice.IsSoftphoneNotSupervised)
            {
                var userConnectionResult = CContext.Controllers.Contacts.UserIsConnectedByPresence(dev.m_UserGuid);
                notConnectedSIP = userConnectionResult.Ok;
                //if userIsConnected else Reconnect at next event
                if (userConnectionResult.Ok)
                {
                    var p = userConnectionResult.Result;
                    if (p?.Type == EPresenceType.Telecommuting)
                    {
                        notConnectedSIP = CContext.Controllers.Parameters.GetValue<bool>("IsCallVoip", true, dev.m_UserGuid, "TWS-CAL");
                    }
                }
            }

            return notConnectedSIP;
        }
        /// <summary>
        /// Registers a virtual device over SIP when the user needs it, and returns true once the
        /// registration agent has been started. Success or failure of the registration itself
        /// arrives later through the event handlers. Non-virtual devices and any exception give
        /// false.
        /// </summary>
        public bool StartVirtualSipDevice(object obj)
        {
            var isStarted = false;
            CLogger.Info("Start");
            // An argument that is not a CGenericDevice leaves dev null. The first access to
            // dev.m_UserGuid then throws, is logged by the catch below, and the method returns
            // false.
            var dev = obj as CGenericDevice;
            try
            {
                if (m_DeviceType == EServiceDeviceType.DtVirtual)
                {
                    var sipRelayState = CContext.Controllers.Parameters.GetValue<bool>("SIPMonitoringRelay", true, dev.m_UserGuid);

                    // Registration happens only when relay monitoring is on, the softphone is not
                    // supervised, and the user is not connected by presence. For a telecommuting
                    // user, IsCallVoip being false also triggers it. Example: relay on,
                    // unsupervised softphone and a failed presence lookup set notConnectedSIP to
                    // true.
                    var notConnectedSIP = false;
                    if (sipRelayState && dev.m_CDevice.IsSoftphoneNotSupervised)
                    {
                        var userConnectionResult = CContext.Controllers.Contacts.UserIsConnectedByPresence(dev.m_UserGuid);
                        notConnectedSIP = !userConnectionResult.Ok;
                        //if userIsConnected else Reconnect at next event
                        if (userConnectionResult.Ok)
                        {
                            var p = userConnectionResult.Result;
                            if (p?.Type == EPresenceType.Telecommuting)
                            {
                                notConnectedSIP = !CContext.Controllers.Parameters.GetValue<bool>("IsCallVoip", true, dev.m_UserGuid, "TWS-CAL");
                            }
                        }
                    }

                    if (notConnectedSIP)
                    {
                        // Re-arms the one-time facility call so that the first successful
                        // registration after this start sends it again.
                        m_requestActionOnRegisterOkSent = false;
                        string user = SIPUser;
                        string password = CHelps.Uncrypt(m_CDevice.SipConfiguration.Password);
                        string server = m_CDevice.SipConfiguration.Proxy;
                        server = server.IndexOf(":") > 0 ? server : server + ":" + m_CDevice.SipConfiguration.ProxyPort.ToString();

                        {
                            // The first start creates the lines and the agent. A start while an
                            // agent already exists only detaches and re-attaches its handlers
                            // below, then starts it again.
                            if (sipSorcery_reg == null)
                            {
                                CLogger.Info("user={0} server={1} sip lines={2}", user, server, SIP_CLIENT_COUNT);
                                Console.WriteLine(DateTime.Now.ToLongTimeString() + " user=" + user + " server=" + server);

                                //create SIP Lines
                                for (var i = 0; i < SIP_CLIENT_COUNT; i++)
                                {
                                    // Every line shares the static transport, the server string
                                    // built above and the device, so SIP requests for this user
                                    // can be matched to a line by call id.
                                    SIPClient responseSIP = new SIPClient(SipTransportManager, server, dev);
                                    if (!AllSipClients.ContainsKey(user))
                                        AllSipClients.TryAdd(user, new List<SIPClient>());
                                    // A list that already holds SIP_CLIENT_COUNT lines from an
                                    // earlier start is emptied before the first new line is added.
                                    // Example: three old lines are cleared at i = 0 and three new
                                    // ones are added. An empty list simply grows to three.
                                    if (AllSipClients.ContainsKey(user) && AllSipClients[user].Count >= SIP_CLIENT_COUNT)
                                        AllSipClients[user].Clear();
                                    if (AllSipClients.ContainsKey(user))
                                        AllSipClients[user].Add(responseSIP);
                                }

                                // Create SIP registration Account
                                sipSorcery_reg = new SIPRegistrationUserAgent(
                                    SipTransportManager,
                                    null,
                                    new SIPURI(user, server, null),//from
                                    user,
                                    password,
                                    null,
                                    server,
                                    new SIPURI(user, "0.0.0.0", null),//Request Uri
                                    CGenericDevice.TimeoutSIPRegister,
                                    null,
                                    60, 300,
                                    3,
                                    true
                                    );
                            }
                            else
                            {
                                // Detaching first means the += lines below leave exactly one
                                // subscription per event on a restart. Removing a handler that was
                                // never attached does nothing.
                                sipSorcery_reg.RegistrationFailed -= RegistrationFailedEvent;
                                sipSorcery_reg.RegistrationTemporaryFailure -= RegistrationTempFailureEvent;
                                sipSorcery_reg.RegistrationRemoved -= RegistrationRemovedEvent;
                                sipSorcery_reg.RegistrationSuccessful -= RegistrationSuccessfulEvent;
                            }

                            //SIP registration
                            sipSorcery_reg.RegistrationFailed += RegistrationFailedEvent;
                            sipSorcery_reg.RegistrationTemporaryFailure += RegistrationTempFailureEvent;
                            sipSorcery_reg.RegistrationRemoved += RegistrationRemovedEvent;
                            sipSorcery_reg.RegistrationSuccessful += RegistrationSuccessfulEvent;
                            // The callback runs the GetSIPConnectionState check and stops the
                            // device when it returns true.
                            sipSorcery_reg.Start(() =>
                            {
                                if (GetSIPConnectionState(dev))
                                    StopVirtualSipDevice(dev);
                            }); // set the cleanup function here in case the sip registration agent is deemed inactive and is shut down by the watchdog.

                            // True only means the agent was started. m_LastError changes when one
                            // of the registration events fires.
                            isStarted = true;
                            CLogger.Info("cid=" + m_countId.ToString() + " Started user={0} server={1}", user, server);
                        }

                    }
                    else
                        CLogger.Debug("sipusr={3} - Relay (value={0}) or notconnectedSIP (value={1}) or IsSoftNotSupervised (value={2})", sipRelayState, notConnectedSIP, dev.m_CDevice.IsSoftphoneNotSupervised, SIPUser);
                }
                else
                {
                    CLogger.Debug("NOT a SIP device");
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }

            return isStarted;
        }


        /// <summary>
        /// The failure, temporary-failure and removal handlers differ only in their log text: each
        /// one marks the device as disconnected until the next successful registration.
        /// </summary>
        void RegistrationFailedEvent(SIPURI uri, SIPResponse response, string err)
        {
            CLogger.Info("cid=" + m_countId.ToString() + string.Format(" Registration Failed - {0} : {1}", uri, err));
            Console.WriteLine(string.Format("{0} {1}: {2}", DateTime.Now.ToLongTimeString(), uri, err));
            m_LastError = EServerError.ServerErrorDisConnected;
        }

        /// <summary>
        /// Called for a temporary registration failure; the agent object stays in place, and the
        /// device reads as disconnected until a later success.
        /// </summary>
        void RegistrationTempFailureEvent(SIPURI uri, SIPResponse response, string msg)
        {
            CLogger.Info("cid=" + m_countId.ToString() + string.Format(" Registration TempFailure - {0} : {1}", uri, msg));
            Console.WriteLine(string.Format("{0} {1}: {2}", DateTime.Now.ToLongTimeString(), uri, msg));
            m_LastError = EServerError.ServerErrorDisConnected;
        }

        /// <summary>
        /// Called when the registration is removed, which includes the removal requested by
        /// StopVirtualSipDevice while its handlers are still attached.
        /// </summary>
        void RegistrationRemovedEvent(SIPURI uri, SIPResponse response)
        {
            CLogger.Info("cid=" + m_countId.ToString() + string.Format(" Registration Failed & Removed - {0}", uri));
            Console.WriteLine(string.Format("{0} {1} registration failed/removed.", DateTime.Now.ToLongTimeString(), uri));
            m_LastError = EServerError.ServerErrorDisConnected;
        }

        /// <summary>
        /// Marks the device as connected and, once per start, sends the facility configured in
        /// SIPRelay_SendFacilityOnRegister through the first line of the registered user. An empty
        /// parameter value sends nothing.
        /// </summary>
        void RegistrationSuccessfulEvent(SIPURI uri, SIPResponse response)
        {
            var user = uri?.User ?? "";
            CLogger.Info("cid=" + m_countId.ToString() + " Registration succeeded - " + uri.ToString());

            Console.WriteLine(string.Format("{0} {1} registration succeeded.", DateTime.Now.ToLongTimeString(), uri));
            m_LastError = EServerError.ServerErrorConnected;

            if (!m_requestActionOnRegisterOkSent)
            {
                string value = CContext.Controllers.Parameters.GetValue<string>("SIPRelay_SendFacilityOnRegister", "", m_UserGuid);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    CLogger.Info("uri " + uri.ToString() + " - CallFacility (" + value + ")");

                    // The flag is set only when a line exists to send through, so a success with
                    // no lines leaves it false and a later success tries again.
                    if (!string.IsNullOrEmpty(user) && AllSipClients.ContainsKey(user) && AllSipClients[user].Count > 0)
                    {
                        m_requestActionOnRegisterOkSent = true;
                        AllSipClients[user].FirstOrDefault().CallFacility(uri, value);
                    }
                }
            }
        }


        #region SIP
        /// <summary>
        /// The four trace handlers log at debug level every request and response that passes
        /// through the shared transport, together with the local and remote endpoints.
        /// </summary>
        private static void SIPResponseOutTraceEvent(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPResponse sipResponse)
        {
            CLogger.Debug($"local: {localSIPEndPoint} - remote: {remoteEndPoint} \r\n Response Out: {sipResponse} ");
        }

        private static void SIPResponseInTraceEvent(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPResponse sipResponse)
        {
            CLogger.Debug($"local: {localSIPEndPoint} - remote: {remoteEndPoint} \r\n Response In: {sipResponse} ");
        }

        private static void SIPRequestOutTraceEvent(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            CLogger.Debug($"local: {localSIPEndPoint} - remote: {remoteEndPoint} \r\n Request Out: {sipRequest} ");
        }

        private static void SIPRequestInTraceEvent(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            CLogger.Debug($"local: {localSIPEndPoint} - remote: {remoteEndPoint} \r\n Request In: {sipRequest} ");
        }

        /// <summary>
        /// Routes every SIP request that reaches the shared transport. INFO is always refused. A
        /// request whose From and To both carry tags is treated as in-dialog and matched to a line
        /// by To user and Call-ID. Any other request is treated as new: an INVITE goes to a free
        /// line or gets Busy Here, and the remaining methods are answered directly.
        /// </summary>
        private static Task SIPTransportRequestReceived(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            // INFO is checked before the dialog test, so it gets Method Not Allowed whether or not
            // it belongs to a call.
            if (sipRequest.Method == SIPMethodsEnum.INFO)
            {
                CLogger.Info("SIP " + sipRequest.Method.ToString() + " request received but no processing has been set up for it, rejecting.");

                SIPResponse notAllowedResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.MethodNotAllowed, null);
                return SipTransportManager.SendResponseAsync(notAllowedResponse);
            }
            else if (sipRequest.Header.From != null && sipRequest.Header.From.FromTag != null &&
                sipRequest.Header.To != null && sipRequest.Header.To.ToTag != null)
            {
                //when in dialog                        
                string user = sipRequest.Header.To?.ToURI?.User ?? "";
                // A line owns a call when its genericConnection id equals the SIP Call-ID.
                // In-dialog requests that match no line, and in-dialog methods other than BYE and
                // NOTIFY, get no response from here.
                string callId = sipRequest.Header.CallId;

                if (!string.IsNullOrEmpty(user) && AllSipClients.ContainsKey(user) && AllSipClients[user].Count > 0 &&
                    AllSipClients[user].Any(s => s.genericConnection?.m_connectionId == callId))
                {
                    SIPClient responseSIP = AllSipClients[user].FirstOrDefault(s => s.genericConnection?.m_connectionId == callId);

                    if (sipRequest.Method == SIPMethodsEnum.BYE)
                    {
                        // The BYE is answered 200 OK before CallFinished tears down the line's
                        // call.
                        SIPResponse byeResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.Ok, null);
                        Task.FromResult(SipTransportManager.SendResponseAsync(byeResponse));
                        responseSIP.CallFinished(null);
                    }
                    else if (sipRequest.Method == SIPMethodsEnum.NOTIFY)
                    {
                        // The NOTIFY is acknowledged, then its body is handed to the line as a
                        // transfer notification.
                        SIPResponse notifyResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.Ok, null);
                        Task.FromResult(SipTransportManager.SendResponseAsync(notifyResponse));

                        responseSIP?.OnTransferNotify(sipRequest.Body);
                    }
                }

            }
            else
            {
                //when not in dialog                
                if (sipRequest.Method == SIPMethodsEnum.INVITE)
                {
                    // callAccepted stays false when the To user is empty, unknown, has no lines,
                    // or has no line that is free.
                    bool callAccepted = false;
                    string user = sipRequest.Header.To?.ToURI?.User ?? "";
                    if (!string.IsNullOrEmpty(user) && AllSipClients.ContainsKey(user) && AllSipClients[user].Count > 0)
                    {
                        // Finding the free line and accepting the call both happen inside the same
                        // lock on the user's list. This keeps two INVITEs that arrive together
                        // from both picking the same line.
                        lock (AllSipClients[user]) // the transport hands each request to its own thread: one line for each call
                        if (AllSipClients[user].Any(s => s.IsCallAccepted == false))//if lines exists
                        {
                            var l = AllSipClients[user].FirstOrDefault(s => s.IsCallAccepted == false);//first SIP client available
                            l.Accept(sipRequest);
                            callAccepted = true;
                        };
                    }
                    // The logged count is the number of busy lines after this INVITE; an unknown
                    // user logs 0.
                    CLogger.Info("SIP " + sipRequest.Method.ToString() + " - Count lines with callAccepted = " +
                        (AllSipClients.ContainsKey(user) ? AllSipClients[user].Count(s => s.IsCallAccepted == true) : 0).ToString() +
                        " - callAccepted=" + callAccepted.ToString());

                    // A refused INVITE is answered through its own UAS INVITE transaction, so Busy
                    // Here is sent as a final response for that INVITE.
                    if (!callAccepted)
                    {
                        var busyTransaction = new UASInviteTransaction(SipTransportManager, sipRequest, null);
                        var busyResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.BusyHere, null);
                        busyTransaction.SendFinalResponse(busyResponse);
                    }
                }
                else 
                {
                    // Out-of-dialog NOTIFY, OPTIONS and MESSAGE are acknowledged with 200 OK
                    // without further processing. Any other method gets Method Not Allowed and a
                    // log line.
                    var methodResponse = (sipRequest.Method == SIPMethodsEnum.NOTIFY ||
                        sipRequest.Method == SIPMethodsEnum.OPTIONS || sipRequest.Method == SIPMethodsEnum.MESSAGE) ?
                        SIPResponseStatusCodesEnum.Ok : SIPResponseStatusCodesEnum.MethodNotAllowed;
                    if(methodResponse != SIPResponseStatusCodesEnum.Ok)
                        CLogger.Info("SIP " + sipRequest.Method.ToString() + " request received but no processing has been set up for it, rejecting.");

                    SIPResponse methodResp = SIPResponse.GetResponse(sipRequest,
                        methodResponse
                        , null);
                    return SipTransportManager.SendResponseAsync(methodResp);
                }
            }

            // Reached by the in-dialog paths; their responses were already sent above, so a
            // completed task is returned.
            return Task.FromResult(0);
        }

        /// <summary>
        /// Provides access to the singleton SIP transport layer object.
        /// </summary>
        public static SIPSorcery.SIP.SIPTransport SipTransportManager
        {
            // Creates the transport on first use and attaches the request handler and the four
            // trace handlers only then, so every later caller shares one transport that has a
            // single subscription per event.
            get {
                {
                    if (_sipSorceryTransportManager == null)
                    {
                        _sipSorceryTransportManager = new SIPTransport();
                        _sipSorceryTransportManager.SIPTransportRequestReceived += SIPTransportRequestReceived;
                        _sipSorceryTransportManager.SIPRequestInTraceEvent += SIPRequestInTraceEvent;
                        _sipSorceryTransportManager.SIPRequestOutTraceEvent += SIPRequestOutTraceEvent;
                        _sipSorceryTransportManager.SIPResponseInTraceEvent += SIPResponseInTraceEvent;
                        _sipSorceryTransportManager.SIPResponseOutTraceEvent += SIPResponseOutTraceEvent;
                    }

                    return _sipSorceryTransportManager; 
                }
            }
        }

        private static ConcurrentDictionary<string, List<SIPClient>> AllSipClients
        {
            // Creates the shared dictionary on first access and returns the same instance from
            // then on.
            get
            {
                {
                    if (_sipClients == null)
                    {
                        _sipClients = new ConcurrentDictionary<string, List<SIPClient>>();
                    }
                    return _sipClients;
                }
            }
        }
        #endregion

        private string SIPUser
        {
            // The configured SIP user name, or the device number when that name is null or empty.
            // Example: username "" and number "4012" give "4012". This is the key used for the
            // line pool.
            get {
                var usrName = m_CDevice?.SipConfiguration?.Username;
                usrName = string.IsNullOrEmpty(usrName) ? m_CDevice?.Number : usrName;
                return usrName;
            }
        }
        /// <summary>
        /// Sends the diversion through the line that owns the call id. When no line matches,
        /// nothing is sent and ErrorNone is still returned. Only an exception gives
        /// ErrorFunctionFailed.
        /// </summary>
        public override EError DivertCall(string szCall, string szTo)
        {
            EError retour = EError.ErrorNone;
            CLogger.Info("cid=" + m_countId.ToString() + " CDevice({0})->DivertCall({1} - {2})",
                m_Device, szCall, szTo);

            try
            {
                SIPClient responseSIP = GetSIPClientFromCallId(SIPUser, szCall);
                if (responseSIP != null)
                {
                    responseSIP.DivertCall(szTo);
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                retour = EError.ErrorFunctionFailed;
            }

            return retour;
        }
        #region ACD

        #region Methods
        #region Private Methodes

        /// <summary>
        /// Returns the first line of the user whose connection id equals callId. It returns null
        /// when the user is empty, unknown or has no lines, or when no line holds that call.
        /// </summary>
        private SIPClient GetSIPClientFromCallId(string user, String callId)
        {
            SIPClient connection = null;
            if (!string.IsNullOrEmpty(user) && AllSipClients.ContainsKey(user) && AllSipClients[user].Count > 0)
            {
                connection = AllSipClients[user].FirstOrDefault(vals => vals.genericConnection?.m_connectionId == callId);
            }

            return connection;
        }
        #endregion





        #endregion
        /// <summary>
        /// Get the connection of the specified connection Id
        /// </summary>
        /// <param device name="connectionId">The connection id.</param>
        /// <param device name="allowCreate">if set to <c>true</c> [allow create].</param>
        /// <returns></returns>
        public CGenericConnection getConnection(string connectionId, bool allowCreate)
        {
            // Looks the id up in p_genericConnections. On a miss with allowCreate true, it builds
            // a connection stamped with this device's number and domain and stores it under the
            // id. On a miss with allowCreate false it returns null.
            CGenericConnection connection = null;

            // Both tables are created here on demand, so this method is also what prepares
            // p_genericCCos for the getCco calls that follow.
            if (p_genericConnections == null)
            {
                p_genericConnections = new Hashtable();
            }

            if (p_genericCCos == null)
            {
                p_genericCCos = new Hashtable();
            }

            // A null id skips the lookup. With allowCreate true it then reaches Hashtable.Add,
            // which throws for a null key.
            if (connectionId != null)
            {
                if (p_genericConnections.ContainsKey(connectionId))
                {
                    return (CGenericConnection)p_genericConnections[connectionId];
                }
            }

            if (allowCreate)
            {
                connection = new CGenericConnection(m_domainGuid, m_UserGuid, connectionId);
                connection.m_connectionId = connectionId;
                connection.m_deviceNumber = m_Device;
                connection.m_domainGuid = m_domainGuid;
                connection.m_domainName = m_domainName;

                // Add runs only after the lookup missed, so it never meets a duplicate key.
                p_genericConnections.Add(connectionId, connection);
            }

            return connection;
        }

        /// <summary>
        /// Convenience overload that always allows creation, so it never returns null for a
        /// non-null id.
        /// </summary>
        public CGenericConnection getConnection(string connectionId)
        {
            return getConnection(connectionId, true);
        }

        /// <summary>
        /// Reverse lookup: returns the key of the first stored ConnectionID whose CallID equals the
        /// given one, or null. The lock is taken again by callers that already hold it, which
        /// Monitor permits on the same thread.
        /// </summary>
        private string getConnectionId(ConnectionID cstaConnectionID)
        {
            if (m_CSTAConnectionIDs == null || cstaConnectionID == null)
            {
                return null;
            }

            lock (m_CSTAConnectionIDs)
            {
                foreach (DictionaryEntry item in m_CSTAConnectionIDs)
                {
                    if (cstaConnectionID.Choice.Sequence.CallID.Equals(((ConnectionID)item.Value).Choice.Sequence.CallID))
                    {
                        return (string)item.Key;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the stored CSTA ConnectionID for an internal id, or null when the id is unknown,
        /// since the Hashtable indexer yields null for a missing key.
        /// </summary>
        public object getCSTAConnectionID(string connectionId)
        {
            if (m_CSTAConnectionIDs == null)
            {
                return null;
            }

            return m_CSTAConnectionIDs[connectionId];
        }

        /// <summary>
        /// Ignores a null id or a table that was never created; otherwise removes the mapping when
        /// it is present.
        /// </summary>
        private void removeCSTAConnectionID(string connectionId)
        {
            if (m_CSTAConnectionIDs == null || connectionId == null)
            {
                return;
            }

            if (m_CSTAConnectionIDs.ContainsKey(connectionId))
            {
                m_CSTAConnectionIDs.Remove(connectionId);
            }
        }

        /// <summary>Get the connection of the specified connection id from the domain list.<see cref="CGenericConnection">Managed connections</see></summary>
        ///<param device name="connectionId">Connection id parameter</param>
        ///<param device name="allowCreate">True if connection will be automatically created in case of no one exists with the specified connection id.</param>
        /// <returns>Returns the connection of the specified connection id. If not found, depending on <paramref name="allowCreate"/> parameter, it can return a new connection or not.</returns>
        private CGenericConnection getConnection(ConnectionID cstaConnectionID, bool allowCreate)
        {
            // Resolves a CSTA ConnectionID to an internal connection. Known CallIDs reuse their
            // stored key. Unknown ones are registered under their CallID only when allowCreate is
            // true. The result then comes from getConnection(string, bool) with the same
            // allowCreate.
            m_lcsDispatch = true;
            String connectionId = null;

            if (m_CSTAConnectionIDs == null) { m_CSTAConnectionIDs = new Hashtable(); }

            lock (m_CSTAConnectionIDs)
            {
                // A null ConnectionID returns null, but only after the table has been created and
                // the dispatch flag set.
                if (cstaConnectionID == null) { return null; }

                connectionId = getConnectionId(cstaConnectionID);

                if (connectionId == null)
                {
                    if (allowCreate)
                    {
                        connectionId = cstaConnectionID.Choice.Sequence.CallID;
                        CLogger.Info("cid=" + m_countId.ToString() + "-CDevice({0})->getConnection(): create connectionId -> {1}", m_Device, connectionId);
                        m_CSTAConnectionIDs.Add(connectionId, cstaConnectionID);
                    }
                }

                string s = ((LocalDeviceID)((ConnectionID)cstaConnectionID).Choice.Sequence.DeviceID).Number;
                ((LocalDeviceID)((ConnectionID)cstaConnectionID).Choice.Sequence.DeviceID).Number = s;
            }

            // With allowCreate false and an unknown CallID, connectionId is still null here, and
            // getConnection(null, false) returns null.
            return getConnection(connectionId, allowCreate);
        }

        /// <summary>
        /// Both helpers return the bare CallID, which is also the key used in m_CSTAConnectionIDs
        /// and p_genericConnections.
        /// </summary>
        private string getCSTAp3ConnectionIdToString(ConnectionID cstaConnectionID)
        {
            return cstaConnectionID.Choice.Sequence.CallID;
        }

        private string getConnectionIdToString(ConnectionID cstaConnectionID)
        {
            return cstaConnectionID.Choice.Sequence.CallID;
        }

        private string getDeviceIdentifier(DeviceID di)
        {
            return di.Number;
        }

        private string getCallingDevice(global::CSTAp3XMLEd3.Ed3.DeviceID di)
        {
            return di.Number;
        }

        /// <summary>
        /// A called device without a number gives an empty string, so deliveredEvent can compare
        /// and test it without null checks.
        /// </summary>
        private string getCalledDevice(global::CSTAp3XMLEd3.Ed3.DeviceID di)
        {
            if (di.Number != null)
                return di.Number;

            return string.Empty;
        }

        /// <summary>
        /// Only the dialed-number choice of a redirection device yields a number; any other choice
        /// gives an empty string, which deliveredEvent reads as "no redirection".
        /// </summary>
        private string getRedirectionDevice(global::CSTAp3XMLEd3.Ed3.RedirectionDeviceID di)
        {
            if (di.Choice.IsNumberDialed())
            {
                return ((DeviceID)di.Choice.NumberDialed).Number;
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps a CSTA event cause value to an internal state reason. Several cause values can
        /// share one reason, and any value not listed becomes CrUnknown.
        /// </summary>
        private EStateReason CSTAp3XMLEd3_getStateReason(int cstaEventCause)
        {
            // agregation
            switch (cstaEventCause)
            {
                case 19:
                case 20:
                case 21:
                case 22:
                case 95:
                    return EStateReason.CrBusy;

                case 37:
                    return EStateReason.CrForwardBusy;

                case 14:
                    return EStateReason.CrNewCall;
                case 25:
                    return EStateReason.CrNewCall;

                case 78:
                case 77:
                case 103:
                case 109:
                    return EStateReason.CrCleared;

                case 30:
                    return EStateReason.CrResourcesNotAvailable;

                case 70:
                    return EStateReason.CrJoinCall;

                case 86:
                    return EStateReason.CrCallNotAnswered;

                default:
                    return EStateReason.CrUnknown;
            }

        }

        /// <summary>
        /// Creating variant of the CSTA lookup. An unknown CallID is registered. A known one has
        /// its stored ConnectionID replaced by this latest object, so getCSTAConnectionID returns
        /// the most recent one. It then always goes through the creating string lookup.
        /// </summary>
        private CGenericConnection getConnection(ConnectionID cstaConnectionID)
        {
            m_lcsDispatch = true;
            String connectionId = null;

            if (m_CSTAConnectionIDs == null)
            {
                m_CSTAConnectionIDs = new Hashtable();
            }

            lock (m_CSTAConnectionIDs)
            {
                if (cstaConnectionID == null) { return null; }

                connectionId = getConnectionId(cstaConnectionID);

                if (connectionId == null)
                {
                    connectionId = cstaConnectionID.Choice.Sequence.CallID;
                    m_CSTAConnectionIDs.Add(connectionId, cstaConnectionID);
                }
                else
                {
                    // Overwrites the stored object so that later lookups and callers of
                    // getCSTAConnectionID see the newest CSTA identifiers for this call.
                    m_CSTAConnectionIDs[connectionId] = cstaConnectionID;
                }

                string s = ((LocalDeviceID)((ConnectionID)cstaConnectionID).Choice.Sequence.DeviceID).Number;
                ((LocalDeviceID)((ConnectionID)cstaConnectionID).Choice.Sequence.DeviceID).Number = s;
            }

            return getConnection(connectionId);
        }

        /// <summary>
        /// Handles a CSTA connection-cleared event. It uses the non-creating lookup, so a call this
        /// device never tracked is ignored instead of being created only to be cleared.
        /// </summary>
        public void onCSTAp3connectionClearedEvent(ConnectionClearedEvent e)
        {
            string callId = getCSTAp3ConnectionIdToString(e.DroppedConnection);

            CLogger.Info("cid=" + m_countId.ToString() + "-CDevice({0})->onCSTAp3connectionClearedEvent Call:{1}", m_Device, callId);

            CGenericConnection connection = getConnection(e.DroppedConnection, false);

            if (connection != null)
            {
                // The releasing device's identifier and the mapped cause are passed on, and
                // connectionClearedEvent uses them to choose between local and remote release
                // handling.
                connectionClearedEvent(connection, getDeviceIdentifier(((SubjectDeviceID)e.ReleasingDevice).Choice.DeviceIdentifier), CSTAp3XMLEd3_getStateReason(e.Cause));
            }
        }

        /// <summary>
        /// Applies a clear to the connection's CCo under the connection-table lock. If this device
        /// released the call, its connections are set to null, events are sent, and they are
        /// removed. If another party released it, queuing and group calls drop only that party,
        /// while other calls are disconnected and cleared depending on PBX type. It ends by pruning
        /// terminated CCos.
        /// </summary>
        private void connectionClearedEvent(CGenericConnection connection, string releasingDevice, EStateReason reason)
        {
            // The same lock is taken by deliveredEvent, so a delivery and a clear for this device
            // never interleave their CCo updates.
            lock (p_genericConnections)
            {
                // Non-creating lookup: a connection that belongs to no CCo ends the handling here,
                // without sending any event.
                CGenericCCo cco = getCco(connection, false);

                if (cco == null)
                    return;

                CLogger.Info("cid=" + m_countId.ToString() + "-CDevice({0})->connectionClearedEvent Call:{1}", m_Device, releasingDevice);

                // For this PBX type an empty releasing device is taken to mean this device, which
                // sends the event down the local-release branch.
                if (m_pbxType == EPbxType.PbxPhilSipInteractive &&
                    String.IsNullOrEmpty(releasingDevice))
                {
                    releasingDevice = m_Device;
                }

                if (releasingDevice == m_Device)
                {
                    // For a local release of a queuing CCo, every connection is nulled and
                    // reported one by one, then a terminated CCo event is sent, and finally each
                    // connection is removed and the CCo is dropped.
                    if (cco.m_ccoType == ECCoType.CCoQueuing)
                    {
                        foreach (CGenericConnection conn in cco.m_Connections)
                        {
                            conn.m_currentState = EConnectionState.CsNull;
                            conn.m_currentReason = EStateReason.CrCleared;
                            // A foreach iteration variable cannot be passed by ref, so each
                            // connection is copied into a local that can be.
                            var connSwap = conn;
                            updateCCo(ref connSwap, ref cco);
                            sendGenericSupervisionEvent(connSwap, cco.m_ccoState);
                        }
                        cco.m_ccoState = ECCoState.CCoTerminated;
                        sendGenericEvent(genericCCos);
                        // foreach over an array reads the array reference once, so it keeps
                        // walking the original connections even though removeCCoConnection
                        // replaces cco.m_Connections on each pass.
                        foreach (CGenericConnection conn in cco.m_Connections)
                        {
                            var connSwap = conn;
                            removeCCoConnection(ref cco, ref connSwap);
                        }
                        p_genericCCos.Remove(cco.m_ccoId);
                        clearActiveInfo(cco);
                    }
                    else
                    {
                        // For any other CCo type only this connection is nulled. updateCCo then
                        // recomputes the CCo type and state, for example Terminated when it was
                        // the last leg.
                        connection.m_cstaId = connection.m_connectionId;
                        connection.m_currentState = EConnectionState.CsNull;
                        connection.m_currentSubState = EConnectionState.CsNull;
                        updateCCo(ref connection, ref cco);
                        connection.m_currentReason = reason;

                        sendGenericEvent(genericCCos);

                        // This device type also gets a sound event carrying the current ring tone,
                        // after the CCo event.
                        if (m_DeviceType == EServiceDeviceType.DtAesOn8500)
                        {
                            CGenericSoundEvent soundEvent = new CGenericSoundEvent(m_currentRingTone);
                            sendGenericEvent(soundEvent);
                        }

                        connection.m_lastState = connection.m_currentState;

                        if (queueGuid != null)
                        {
                            sendGenericQueueEvent(connection);
                        }

                        sendGenericSupervisionEvent(connection, cco.m_ccoState);

                        updateConverssationCallLog(connection);

                        //remove connection on the cco
                        if (connection.m_currentState == EConnectionState.CsNull)
                        {
                            // Removing the connection may promote a transfer partner to the only
                            // connection. A CCo whose type is Dialing afterwards is sent once more
                            // so that clients see its new contents.
                            removeCCoConnection(ref cco, ref connection);

                            if (cco.m_ccoType == ECCoType.CCoDialing)
                            {
                                sendGenericEvent(genericCCos);
                            }

                            if (this != null)
                            {
                                WebClientSendConnectionEvent(connection);
                            }

                            // The CCo is dropped only when its state ended terminated. A surviving
                            // partner keeps the CCo alive with the partner as its last active
                            // connection.
                            if (cco.m_ccoState == ECCoState.CCoTerminated)
                            {
                                p_genericCCos.Remove(cco.m_ccoId);
                                clearActiveInfo(cco);
                            }
                        }
                    }
                }
                else
                {
                    // A remote clear with reason CrCallNotAnswered is ignored completely: nothing
                    // is updated, nothing is sent, and no pruning is done.
                    if (reason == EStateReason.CrCallNotAnswered)
                    {
                        return;
                    }
                    else if (cco.m_ccoType == ECCoType.CCoQueuing)
                    {
                        // Remote release inside a two-connection queuing CCo: both legs are
                        // reported as terminated with CrInvalidDestination. The releasing party is
                        // then removed, and the remaining leg in slot 0 is revived as a connected,
                        // active Dialing call.
                        if (cco.m_Connections.Length == 2)
                        {
                            foreach (CGenericConnection conn in cco.m_Connections)
                            {
                                conn.m_currentState = EConnectionState.CsNull;
                                conn.m_currentReason = EStateReason.CrInvalidDestination;
                            }

                            cco.m_ccoState = ECCoState.CCoTerminated;
                            cco.m_ccoType = ECCoType.CCoQueuing;
                            sendGenericEvent(genericCCos);

                            removeConnectionOnCCo(cco, releasingDevice);

                            // After a successful removal one connection is left. If no connection
                            // matched the releasing device, both remain, and slot 0 is still
                            // revived.
                            if (cco.m_Connections.Length == 1 || cco.m_Connections.Length == 2)
                            {
                                cco.m_Connections[0].m_currentState = EConnectionState.CsConnected;
                                cco.m_Connections[0].m_currentReason = EStateReason.CrNormal;
                                cco.m_Connections[0].m_eventReason = EEventReason.EREstablished;
                                cco.m_Connections[0].m_cstaId = cco.m_Connections[0].m_connectionId;
                                cco.m_ccoType = ECCoType.CCoDialing;
                                cco.m_ccoState = ECCoState.CCoActive;
                                // A ref to an array element is legal in C#, so updateActiveInfo
                                // receives the slot itself.
                                updateActiveInfo(ref cco, ref cco.m_Connections[0]);
                                sendGenericEvent(genericCCos);
                                return;
                            }
                        }
                        else
                        {
                            // A queuing CCo with another connection count is handled as a group
                            // call: the releasing party is removed from the speakers, and the call
                            // returns to connected once a single speaker remains. Example:
                            // speakers A, B and C with B releasing leave A and C, so the state is
                            // unchanged.
                            if (connection.getSpeakersLength() > 1)
                            {
                                connection.removeSpeaker(releasingDevice);

                                if (connection.getSpeakersLength() == 1)
                                {
                                    connection.m_currentState = EConnectionState.CsConnected;
                                }

                                connection.m_cstaId = connection.m_connectionId;
                                updateCCo(ref connection, ref cco);
                                updateConversationSpeakers(connection);
                                connection.updateGenericUser();
                            }
                            sendGenericEvent(genericCCos);
                            return;
                        }
                    }
                    else
                    {
                        // A call whose first connection is queued gets the same group treatment
                        // even when the CCo type is not Queuing.
                        if (cco.m_Connections[0].m_currentState == EConnectionState.CsQueued)
                        {
                            if (connection.getSpeakersLength() > 1)
                            {
                                // Treatment to Groups - BEGIN
                                connection.removeSpeaker(releasingDevice); // Difference m_Device and releasingDevice

                                if (connection.getSpeakersLength() == 1)
                                {
                                    connection.m_currentState = EConnectionState.CsConnected;
                                }

                                connection.m_cstaId = connection.m_connectionId;
                                updateCCo(ref connection, ref cco);

                                updateConversationSpeakers(connection);
                                connection.updateGenericUser();
                                // Treatment to Groups - END
                            }
                            sendGenericEvent(genericCCos);
                            return;
                        }
                        // Any other remote release first marks the connection disconnected. It
                        // becomes null, and thus removable, only for the listed PBX types, for
                        // auto-clearing devices, or for static queue devices.
                        connection.m_currentState = EConnectionState.CsDisconnected;
                        connection.m_currentSubState = EConnectionState.CsDisconnected;

                        //the pbx doesnt send this event or the pbx wants to clear connection
                        //or the connection is a several sensitive user (queue, group, pilot)
                        //the call while be removed from lcs xdrive
                        if ((m_pbxType == EPbxType.PbxLcs) ||
                            (m_pbxType == EPbxType.PbxAlcatelTsapiLcs) ||
                            m_autoClearedOnDisconnect)
                        {
                            connection.m_currentState = EConnectionState.CsNull;
                            connection.m_currentSubState = EConnectionState.CsDisconnected;
                            updateCCo(ref connection, ref cco);
                        }

                        if (m_DeviceType == EServiceDeviceType.DtStaticQueue)
                        {
                            connection.m_currentState = EConnectionState.CsNull;
                            connection.m_currentSubState = EConnectionState.CsDisconnected;
                            updateCCo(ref connection, ref cco);
                        }

                        if (queueGuid != null)
                        {
                            sendGenericQueueEvent(connection);
                        }

                        sendGenericSupervisionEvent(connection, cco.m_ccoState);

                        //update call log
                        if (connection.m_currentState == EConnectionState.CsNull)
                        {
                            updateConverssationCallLog(connection);
                        }
                    }

                    // Applies the reason and refreshes the derived state before the final CCo
                    // event for every remote path that reaches here.
                    connection.m_currentReason = reason;
                    connection.setCurrentState();

                    sendGenericEvent(genericCCos);

                    connection.m_lastState = connection.m_currentState;

                    //remove connection on the cco
                    if (cco.m_ccoState == ECCoState.CCoTerminated)
                    {
                        p_genericCCos.Remove(cco.m_ccoId);
                        clearActiveInfo(cco);
                    }
                }

                // Once this device tracks no connections, the web client receives a connection
                // event with a null connection.
                if (p_genericConnections.Count == 0)
                {
                    CGenericConnection conn = null;
                    WebClientSendConnectionEvent(conn);
                }

                //remove terminated cco
                if (m_pbxType == EPbxType.PbxAesOn30)
                {
                    try
                    {
                        int i;
                        string[] ids = new string[10]; int nbIds;

                        nbIds = 0;
                        foreach (CGenericCCo c in p_genericCCos.Values)
                        {
                            if (c.m_ccoState == ECCoState.CCoTerminated &&
                                nbIds < 10)
                            {
                                ids[nbIds++] = c.m_ccoId;
                            }
                        }

                        for (i = 0; i < nbIds; i++)
                        {
                            CLogger.Info("cid=" + m_countId.ToString() + "-CDevice({0})->connectionClearedEvent remove fake connections:{1}", m_Device, ids[i]);
                            p_genericCCos.Remove(ids[i]);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.Error(ex);
                    }
                }

                // When no CCo remains, every OnDeviceEvent subscriber is dropped.
                if (p_genericCCos.Count == 0)
                {
                    OnDeviceEvent = null;
                }
            }
        }

        /// <summary>
        /// Handles a CSTA delivered event. Unlike a clear, it uses the creating lookup, so a first
        /// delivery starts tracking the call. Work on the connection runs under a lock on the
        /// connection object, and the device identifiers are extracted through casts of the event's
        /// device fields.
        /// </summary>
        public void onCSTAp3deliveredEvent(DeliveredEvent e)
        {
            string deviceID = getCSTAp3ConnectionIdToString(e.Connection);

            CLogger.Info("cid=" + m_countId.ToString() + "-CDevice({0})->onCSTAp3deliveredEvent Call:{1}", m_Device, deviceID);

            CGenericConnection connection = getConnection(e.Connection);
            
            connection.m_cstaId = getConnectionIdToString(e.Connection);

            lock (connection)
            {
                deliveredEvent(connection, getDeviceIdentifier(((SubjectDeviceID)e.AlertingDevice).Choice.DeviceIdentifier), getCallingDevice(((CallingDeviceID)e.CallingDevice).Choice.DeviceIdentifier),
                    getCalledDevice(((CalledDeviceID)e.CalledDevice).Choice.DeviceIdentifier),
                    getRedirectionDevice(e.LastRedirectionDevice), CSTAp3XMLEd3_getStateReason(e.Cause));
            }
        }

        /// <summary>
        /// Marks the connection as alerting and works out its direction and speakers. It fills the
        /// call-log speakers, rebuilds the CCo, sends CCo, sound, queue and supervision events, and
        /// finally makes this call the active one.
        /// </summary>
        private void deliveredEvent(
            CGenericConnection connection,
            string alertingDevice,
            string callingDevice,
            string calledDevice,
            string lastRedirectionDevice,
            EStateReason reason)
        {
            lock (p_genericConnections)
            {
                if (callingDevice == null) callingDevice = String.Empty;

                // Creating getCco: a first delivery gets a new CCo keyed by the connection id.
                CGenericCCo cco = getCco(connection);

                // Checked before the state is overwritten below, so it detects a repeated delivery
                // on a connection that was already alerting.
                if (m_pbxType == EPbxType.PbxInteractiveLcs &&
                    connection.m_currentState == EConnectionState.CsAlerting)
                {
                    m_lcsDispatch = false;
                }

                connection.m_currentState = EConnectionState.CsAlerting;
                connection.m_currentSubState = EConnectionState.CsAlerting;
                if (queueGuid != null)
                {
                    connection.m_queueGuid = queueGuid;
                }

                CLogger.Info("cid=" + m_countId.ToString() + "-CDevice({0})->deliveredEvent Alerting:{1}", m_Device, alertingDevice);

                //local call (by monitoring)                
                if (m_Device == alertingDevice)
                {
                    connection.m_connectionDirection = EConnectionDirection.CdIncoming;
                    updateConnectionInfo(ref connection, callingDevice, null);

                    connection.setAltertingSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, alertingDevice);
                    connection.setCallingSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, callingDevice);
                    connection.setCalledSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, calledDevice);
                    connection.setLastRedirectedSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, lastRedirectionDevice);

                    if (lastRedirectionDevice != null && lastRedirectionDevice != String.Empty)
                    {
                        //forward by proxy
                        connection.setLastRedirectedSpeaker(m_domainGuid, connection.m_connectionDirection, lastRedirectionDevice);
                    }

                    // With no redirection, an alerting device that differs from the called one
                    // means the call was forwarded locally. Example: called 200 and alerting 201
                    // on this device set 200 as the forwarded speaker.
                    if (String.IsNullOrEmpty(lastRedirectionDevice) && alertingDevice != calledDevice)
                    {
                        //forward locally
                        connection.setForwardedSpeaker(m_domainGuid, connection.m_connectionDirection, calledDevice);
                    }

                    updateCCo(ref connection, ref cco);
                }
                //outgoing call
                else
                {
                    connection.m_connectionDirection = EConnectionDirection.CdOutgoing;
                    updateConnectionInfo(ref connection, alertingDevice, null);

                    connection.setAltertingSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, alertingDevice);
                    connection.setCallingSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, callingDevice);
                    connection.setCalledSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, calledDevice);
                    connection.setLastRedirectedSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, lastRedirectionDevice);

                    if (lastRedirectionDevice != null && lastRedirectionDevice != String.Empty)
                    {
                        connection.setForwardedSpeaker(m_domainGuid, connection.m_connectionDirection, lastRedirectionDevice);
                    }

                    if (String.IsNullOrEmpty(lastRedirectionDevice) && alertingDevice != calledDevice)
                    {
                        connection.setForwardedSpeaker(m_domainGuid, connection.m_connectionDirection, calledDevice);
                    }

                    updateCCo(ref connection, ref cco);
                }

                // The called party is recorded separately only when it is known and differs from
                // the alerting device.
                if (!String.IsNullOrEmpty(calledDevice) &&
                    calledDevice != alertingDevice)
                {
                    connection.setCalledSpeaker(m_domainGuid, connection.m_connectionDirection, calledDevice);
                }

                // The connection joins m_Delivered unless its previous state was ringing.
                if (connection.m_lastState != EConnectionState.CsRinging)
                {
                    m_Delivered.Add(connection);
                }

                connection.m_currentReason = reason;

                // Any redirection overrides the event's reason with CrBusy before setCurrentState
                // derives the final state.
                if (!String.IsNullOrEmpty(lastRedirectionDevice))
                {
                    connection.m_currentReason = EStateReason.CrBusy;
                }

                connection.setCurrentState();

                updateConversationSpeakers(connection);
                connection.updateGenericUser();

                getGenericActiveCco();

                sendGenericEvent(genericCCos);

                if (m_DeviceType == EServiceDeviceType.DtAesOn8500)
                {
                    CGenericSoundEvent soundEvent = new CGenericSoundEvent(m_currentRingTone);
                    sendGenericEvent(soundEvent);
                }

                if (queueGuid != null)
                {
                    sendGenericQueueEvent(connection);
                }

                sendGenericSupervisionEvent(connection, cco.m_ccoState);

                // The active call is updated after the events are sent, and lastState is then
                // saved for the next delivery and ringing check.
                updateActiveInfo(ref cco, ref connection);

                if (this != null)
                {
                    WebClientSendConnectionEvent(connection);
                }

                connection.m_lastState = connection.m_currentState;
                
                CLogger.Info("AutoAnswer for queues - device: {0} - m_autoAnswerFrom = {1} - cco state {2}", m_Device, m_autoAnswerFrom, cco.m_ccoState);
            }
        }

        /// <summary>
        /// Entry point for a CSTA event report. Service-status events are handled first, then, for
        /// events that are not service-initiated, connection-cleared and delivered events are
        /// dispatched. Other event kinds pass through without handling. OnDeviceEvent is raised
        /// after every report, and any exception is logged instead of propagated.
        /// </summary>
        public void onCSTAp3Ed3XmlEventReportArgument(global::CSTAp3XMLEd3.PDUS.EventPDU a)
        {
            CLogger.Info("cid=" + m_countId.ToString() + "-CDevice({0})->onCSTAp3EventReportArgument - CrossId: {1}", m_Device, m_CrossId);
            CLogger.Info("cid=" + m_countId.ToString() + "-CDevice({0})->Summary before event: m_CSTAConnectionIDs.Count={1}, p_genericCCos.Count={2}", 
                m_Device, 
                m_CSTAConnectionIDs != null ? m_CSTAConnectionIDs.Count : 0,
                p_genericCCos != null ? p_genericCCos.Count : 0);

            try
            {
                // Every out-of-service report notifies the web client. The cause values 99 and 77
                // get the extra handling below, while any other cause gets only the notification.
                if (a.IsOutOfServiceEvent())
                {
                    WebClientSendServerErrorEvent(EServerError.ServerErrorDisConnected);

                    if (((OutOfServiceEvent)a.OutOfServiceEvent).Cause == 99)
                    {
                        m_LastError = EServerError.ServerErrorDisConnected;
                    }
                    else if (((OutOfServiceEvent)a.OutOfServiceEvent).Cause == 77)
                    {
                        StopMonitor();
                    }
                }

                // Monitoring restarts only for a back-in-service event that has an empty monitor
                // cross-reference on this PBX type.
                if (a.IsBackInServiceEvent() &&
                    ((BackInServiceEvent)a.BackInServiceEvent).MonitorCrossRefID == string.Empty &&
                    m_pbxType == EPbxType.PbxSocket_v3)
                {
                    StartMonitor(true);
                }

                // Only connection-cleared and delivered events have handlers; every other event
                // kind in this chain matches its branch and does nothing.
                if (!a.IsServiceInitiatedEvent())
                {
                    if (a.IsConferencedEvent())
                    {
                    }
                    else if (a.IsConnectionClearedEvent())
                    {
                        onCSTAp3connectionClearedEvent(a.ConnectionClearedEvent);
                    }
                    else if (a.IsDeliveredEvent())
                    {
                        onCSTAp3deliveredEvent(a.DeliveredEvent);
                    }
                    else if (a.IsDivertedEvent())
                    {
                    }
                    else if (a.IsEstablishedEvent())
                    {
                    }
                    else if (a.IsHeldEvent())
                    {
                    }
                    else if (a.IsOriginatedEvent())
                    {
                    }
                    else if (a.IsQueuedEvent())
                    {
                    }
                    else if (a.IsRetrievedEvent())
                    {
                    }
                    else if (a.IsTransferedEvent())
                    {
                    }
                    else if (a.IsFailedEvent())
                    {
                    }
                    else if (a.IsForwardingEvent())
                    {
                    }
                    else if (a.IsMessageWaitingEvent())
                    {
                    }
                }

                // Subscribers are invoked with null after every report, including unhandled ones.
                // connectionClearedEvent may already have set the delegate to null when no CCo was
                // left.
                if (OnDeviceEvent != null)
                {
                    OnDeviceEvent(null);
                }
            }
            catch (Exception ex)
            {
                // Only the message and the stack trace are recorded; the report is dropped and the
                // caller sees no exception.
                CLogger.Info("cid=" + m_countId.ToString() + "-CDevice({0})->onCSTAp3EventReportArgument()->Exception: {1}", m_Device, ex.Message);
                ClTrace.WriteLine(ex.StackTrace);
            }
        }

        #region Methods

        #region Public Methodes

        /// <summary>
        /// divertCall checks the connection of the call we want to divert
        /// </summary>
        /// <param device name="connection"  >the connection of the call we want to divert</param>
        /// <param device name="szTo"  >the destination to relocate the call</param>
        /// <returns>error code</returns>
        public EError DivertCall(ref CGenericConnection connection, string szTo)
        {
            EError retour = 0;

            // A null connection is refused with ErrorConnectionCTIid before the provider lock is
            // taken; only a thrown exception gives ErrorHost.
            if (connection == null)
            {
                CLogger.Info("cid=" + m_countId.ToString() + "-CDevice({0})->DivertCall() : no connection found.", m_Device);
                return EError.ErrorConnectionCTIid;
            }

            try
            {
                lock (m_provider)
                {


                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                retour = EError.ErrorHost;
            }

            return retour;
        }


        /// <summary>
        /// divertCallFromQueue asks the SIP service to transfer the call identified by szCall to the destination identified by szTo.
        /// It represents the end part of queue strattegy and the call is transfered from the gateway to the destination.        
        /// </summary>
        /// <param device name="szCall"  >id call to transfer</param>
        /// <param device name="szTo"  >the destination to relocate the call</param>
        /// <returns>error code</returns>
        public override EError DivertCallFromQueue(string szCall, string szTo)
        {
            // Starts as ErrorFunctionFailed and becomes ErrorNone once the PJSIP service call
            // returns without throwing; an exception gives ErrorHost. The provider lock serializes
            // this request with other calls that lock the provider.
            EError retour = EError.ErrorFunctionFailed;

            CLogger.Info("cid=" + m_countId.ToString() + "-CDevice({0})->DivertCallFromQueue() to {1}", m_Device, szTo);

            try
            {
                lock (m_provider)
                {

                    // The request names this device's number as the account, the call to move, and
                    // the destination.
                    PlugIn.DivertCall divert = new PlugIn.DivertCall();
                    divert.AccountId = m_Device;
                    divert.Cid = szCall;
                    divert.szTo = szTo;

                    PJSIPService.Instance.DivertCallFromQueue(null, divert);
                    retour = EError.ErrorNone;

                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                retour = EError.ErrorHost;
            }
            return retour;
        }

        //---------------------------------------------
        /// <summary>
        /// SetAllForwards deletes and sets the immediate, no answer and busy forwardings
        /// </summary>
        /// <param device name="fwdToDelete">fowarding to delete</param>
        /// <param device name="fwdToSet">forwarding to set</param>
        /// <returns>forwardinginfo built</returns>
        public override CForwardInfo SetAllForwards(CForwardInfo fwdToDelete, CForwardInfo fwdToSet)
        {
            // For each category (immediate, no answer, busy) it deletes and then sets the general,
            // internal and external forwards, in that order, for every non-empty field.
            // delaySubQuery keeps the first category that had a deletion. QueryDevice then runs,
            // and m_forwardInfo is returned even after an exception. Example: deleting Busy "300"
            // and setting Busy "400" gives delete, set, then QfBusy.
            Int64 Id = 0;
            short delaySubQuery = -1;

            CLogger.Info("cid=" + m_countId.ToString() + "-SetAllForwards({0})", m_Device);

            lock (this)
            {
                try
                {
                    if (fwdToDelete != null && !String.IsNullOrEmpty(fwdToDelete.Imm))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfImmediateDelete, String.Empty, ref Id);

                    if (fwdToSet != null && !String.IsNullOrEmpty(fwdToSet.Imm))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfImmediateInternalExternal, fwdToSet.Imm, ref Id);

                    if (fwdToDelete != null && !String.IsNullOrEmpty(fwdToDelete.ImmInt))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfImmediateInternalDelete, String.Empty, ref Id);

                    if (fwdToSet != null && !String.IsNullOrEmpty(fwdToSet.ImmInt))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfImmediateInternal, fwdToSet.ImmInt, ref Id);

                    if (fwdToDelete != null && !String.IsNullOrEmpty(fwdToDelete.ImmExt))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfImmediateExternalDelete, String.Empty, ref Id);

                    if (fwdToSet != null && !String.IsNullOrEmpty(fwdToSet.ImmExt))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfImmediateExternal, fwdToSet.ImmExt, ref Id);

                    // The -1 test lets only the first category with a deletion be recorded;
                    // immediate is checked before no answer and busy.
                    if (delaySubQuery == -1 && fwdToDelete != null)
                    {
                        if (!String.IsNullOrEmpty(fwdToDelete.Imm) || !String.IsNullOrEmpty(fwdToDelete.ImmInt) || !String.IsNullOrEmpty(fwdToDelete.ImmExt))
                            delaySubQuery = (Int16)EQueryForwards.QfImmediate;
                    }

                    if (fwdToDelete != null && !String.IsNullOrEmpty(fwdToDelete.NoAns))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfNoAnswerInternalExternalDelete, String.Empty, ref Id);

                    if (fwdToSet != null && !String.IsNullOrEmpty(fwdToSet.NoAns))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfNoAnswerInternalExternal, fwdToSet.NoAns, ref Id);

                    if (fwdToDelete != null && !String.IsNullOrEmpty(fwdToDelete.NoAnsInt))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfNoAnswerInternalDelete, String.Empty, ref Id);

                    if (fwdToSet != null && !String.IsNullOrEmpty(fwdToSet.NoAnsInt))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfNoAnswerInternal, fwdToSet.NoAnsInt, ref Id);

                    if (fwdToDelete != null && !String.IsNullOrEmpty(fwdToDelete.NoAnsExt))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfNoAnswerExternalDelete, String.Empty, ref Id);

                    if (fwdToSet != null && !String.IsNullOrEmpty(fwdToSet.NoAnsExt))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfNoAnswerExternal, fwdToSet.NoAnsExt, ref Id);

                    if (delaySubQuery == -1 && fwdToDelete != null)
                    {
                        if (!String.IsNullOrEmpty(fwdToDelete.NoAns) || !String.IsNullOrEmpty(fwdToDelete.NoAnsInt) || !String.IsNullOrEmpty(fwdToDelete.NoAnsExt))
                            delaySubQuery = (Int16)EQueryForwards.QfNoAnswer;
                    }

                    if (fwdToDelete != null && !String.IsNullOrEmpty(fwdToDelete.Busy))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfBusyInternalExternalDelete, String.Empty, ref Id);

                    if (fwdToSet != null && !String.IsNullOrEmpty(fwdToSet.Busy))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfBusyInternalExternal, fwdToSet.Busy, ref Id);

                    if (fwdToDelete != null && !String.IsNullOrEmpty(fwdToDelete.BusyInt))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfBusyInternalDelete, String.Empty, ref Id);

                    if (fwdToSet != null && !String.IsNullOrEmpty(fwdToSet.BusyInt))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfBusyInternal, fwdToSet.BusyInt, ref Id);

                    if (fwdToDelete != null && !String.IsNullOrEmpty(fwdToDelete.BusyExt))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfBusyExternalDelete, String.Empty, ref Id);

                    if (fwdToSet != null && !String.IsNullOrEmpty(fwdToSet.BusyExt))
                        SetForward((Int16)EProductFeatures.PfImmediateForward, (Int16)EForwards.FfBusyExternal, fwdToSet.BusyExt, ref Id);

                    if (delaySubQuery == -1 && fwdToDelete != null)
                    {
                        if (!String.IsNullOrEmpty(fwdToDelete.Busy) || !String.IsNullOrEmpty(fwdToDelete.BusyInt) || !String.IsNullOrEmpty(fwdToDelete.BusyExt))
                            delaySubQuery = (Int16)EQueryForwards.QfBusy;
                    }

                    // When nothing was deleted, delaySubQuery is still -1 when it is passed on. Id
                    // ends up holding QueryDevice's value, not the last SetForward result.
                    QueryDevice((Int16)delaySubQuery, ref Id);

                }
                catch (Exception ex)
                {
                    CLogger.Error(ex, true);
                }
            }

            return m_forwardInfo;
        }

        /// <summary>
        /// SetForward records the forwarding of the given type and destination
        /// </summary>
        /// <param device name="intFeature">product feature of the forwarding</param>
        /// <param device name="intForwardType">forwarding type: immediate, busy or no answer, to set or to delete</param>
        /// <param device name="szForwardNum">destination</param>
        /// <returns>error code</returns>
        public override EError SetForward(Int16 intFeature, Int16 intForwardType, String szForwardNum, ref Int64 Id)
        {
            // lock(this) is re-entered when SetAllForwards calls this method, since Monitor allows
            // the same thread to take it again.
            EError retour = (EError)0;

            lock (this)
            {
                try
                {
                    if (m_forwardInfo == null)
                        m_forwardInfo = new CForwardInfo();

                    // This default stays in place, and m_forwardInfo is left untouched, for a type
                    // that matches none of the cases.
                    string forwardValue = "CFIM";

                    // Raw values are grouped with enum members by forward kind. The internal and
                    // external variants all write the general Imm, Busy or NoAns field, and
                    // deletions pass String.Empty, which blanks it. Example: FfBusyInternal with
                    // "400" sets Busy to "400".
                    switch (intForwardType)
                    {
                        case 0:
                        case (short)EForwards.FfImmediateDelete:
                        case (short)EForwards.FfImmediateInternal:
                        case (short)EForwards.FfImmediateInternalDelete:
                        case (short)EForwards.FfImmediateExternal:
                        case (short)EForwards.FfImmediateExternalDelete:
                            forwardValue = "CFIM";
                            m_forwardInfo.Imm = szForwardNum;
                            break;

                        case 2:
                        case 3:
                        case (short)EForwards.FfBusyInternal:
                        case (short)EForwards.FfBusyInternalDelete:
                        case (short)EForwards.FfBusyExternal:
                        case (short)EForwards.FfBusyExternalDelete:
                            forwardValue = "CFBS";
                            m_forwardInfo.Busy = szForwardNum;
                            break;

                        case 4:
                        case 5:
                        case (short)EForwards.FfNoAnswerInternal:
                        case (short)EForwards.FfNoAnswerInternalDelete:
                        case (short)EForwards.FfNoAnswerExternal:
                        case (short)EForwards.FfNoAnswerExternalDelete:
                            forwardValue = "CFNA";
                            m_forwardInfo.NoAns = szForwardNum;
                            break;
                    }

                    CLogger.Info("cid=" + m_countId.ToString() + "-SetForward({0}->{1}, fwd={2}, num={3})", m_Device, intFeature, forwardValue, szForwardNum);
                    // Id is replaced by the value ASTSetForward returns. Exceptions are logged and
                    // reported as ErrorHost, but the m_forwardInfo field written above stays
                    // changed.
                    Id = ASTSetForward(forwardValue, szForwardNum);
                }
                catch (Exception ex)
                {
                    CLogger.Error(ex, true);
                    retour = EError.ErrorHost;
                }
            }
            return retour;
        }
        private long ASTSetForward(string intForwardType, string szForwardNum)
        {
            long Id = 0;
            if(!string.IsNullOrEmpty(szForwardNum))
            {

            }
            else
            {

            }

            return Id;
        }

        /// <summary>
        /// QueryDevice returns the current invoke id
        /// </summary>
        /// <param device name="intFeature">value of EQueryForwards indicates if the a query forward is set for immediate, busy, no answer, all forwards or both EQueryForwards.QfAll or EQueryForwards.QfExt</param>
        /// <returns>error code</returns>
        public override EError QueryDevice(Int16 intFeature, ref Int64 Id)
        {
            // intFeature is only logged; Id is set to m_currentInvId under lock(this), and the
            // method returns 0 unless that throws.
            EError retour = (EError)0;

            CLogger.Info("cid=" + m_countId.ToString() + "-QueryDevice({0}->{1})", m_Device, intFeature);

            lock (this)
            {
                try
                {
                    Id = m_currentInvId;
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    retour = EError.ErrorHost;
                }
            }

            return retour;
        }

        #endregion

        
        #endregion
        #endregion
    }
}
