/*
 * Tracks one monitored telephone device: its calls are kept as connections in
 * p_genericConnections, keyed by connection id, and grouped into call-control objects (CCOs) in
 * p_genericCCos, each holding one connection or a root/child pair. A connection is fetched or
 * created with getConnection and its CCO is found or created with getCco. updateCCo then rebuilds
 * that CCO's connection array from the root/child links and derives its type and state, and
 * removeCCoConnection shrinks the CCO again. Correlator helpers give each connection a call
 * identifier. StartMonitor picks the monitor-start path by PBX type and protocol subtype, and the
 * CSTA phase 1 and 2 variants send a MonitorStart PDU through the provider.
 */
using CSTAp1V3.Remote_Operations_Generic_ROS_PDUs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Logger;
using Unigone.SipAPI.Sdp;
using Unigone.SipAPI.Sdp.Fields;


namespace Telvirex.TWS.Server.CTI
{
    [Serializable]
    public partial class Device : CGenericDevice, IDevice, IGenericDevice
    {
        /// <summary>
        /// Fields tagged NonSerialized are skipped by binary serialization, so a deserialized
        /// Device has them at default values (null, 0, false) and not at their initializers,
        /// because formatter deserialization runs neither initializers nor the constructor.
        /// </summary>
        [NonSerialized]
        public string m_CrossId;
        /// <summary>
        /// Receives the invoke id returned by m_provider.SendPDU for the last MonitorStart; -1
        /// means the PDU was not sent.
        /// </summary>
        [NonSerialized]
        public long m_currentInvId;
        [NonSerialized]
        public string m_szIpVoice;
		[NonSerialized]
		public int m_iPortVoice;
		[NonSerialized]
		public string m_szCodec;
		[NonSerialized]
		public int m_frameRate;
        [NonSerialized]
        private SessionDescription _remoteSDP;
        [NonSerialized]
        public Hashtable m_CSTAConnectionIDs;
        [NonSerialized]
        public Hashtable m_CSTAConferenceConnectionIDs;
        /// <summary>
        /// One reusable PDU object per protocol generation. The start methods overwrite its opcode
        /// and argument before each send, which is why they do so inside lock(m_provider).
        /// </summary>
        [NonSerialized]
        public ROS m_cstap1pdu;
        [NonSerialized]
        public CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS m_cstap2pdu;
        [NonSerialized]
        public CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS m_cstap3pdu;
        [NonSerialized]
        public CSTAp3XMLEd3.PDUS.PDU m_cstap3Ed3pdu;
        [NonSerialized]
        public CSTAp3XMLEd4.PDUS.PDU m_cstap3Ed4pdu;
        [NonSerialized]
        public CSTAp3XMLEd5.PDUS.PDU m_cstap3Ed5pdu;
        /// <summary>
        /// Starts at CTIConstants.CST_UNDEF, not at 0, so an unset sequence can be told apart from
        /// a real one.
        /// </summary>
        [NonSerialized]
        public int m_currentQueryForwardSeq = CTIConstants.CST_UNDEF;
        [NonSerialized]
        public bool m_lcsDispatch = false;
        /// <summary>
        /// The constructor replaces this null with "default".
        /// </summary>
        [NonSerialized]
        public string m_pbxDomain = null;
        [NonSerialized]
        public string m_ctiAccount = null;
        [NonSerialized]
        public string m_currentPhoneSet = null;
        private static Random rnd = new Random();

        /// <summary>
        /// Captured once, when the Device is created, and serialized with it.
        /// newCorrelatorData(connection, ...) and setEventTimeStamp only read it here, so
        /// correlators built from it share one tick count.
        /// </summary>
        private DateTime eventTimeStamp = DateTime.Now;
        [NonSerialized]
        private MediaDescription _mediaDecription;

        [NonSerialized]
        private ConnectionField _connection;
        [NonSerialized]
        private MediaField _mediaField;

        [NonSerialized]
        private ArrayList _mediaFormats;

        private byte[] lastCorrelatorData;
        private object lastCstaHeldConnection;
        /// <summary>
        /// Starts empty and, unlike the tagged fields, is serialized.
        /// </summary>
        public string phoneContext = "";

        /// <summary>
        /// Called when [CCO-Created] [CCO-Deleted]
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public CGenericCCo getCco(CGenericConnection connection)
        {
            // Scans every CCO's m_Connections for an entry with the same connection id and returns
            // the first CCO that holds it. On a miss, a new CCO keyed by the connection id is
            // stored and returned. Any exception is logged and gives null.
            try
            {
                // searching dans les CCOs existantes
                if (p_genericCCos != null)
                {
                    foreach (CGenericCCo cco in p_genericCCos.Values)
					{
						// With m_Connections null, the lifted comparison i < null is false, so
						// that CCO is skipped instead of throwing.
						for (int i = 0; i < cco.m_Connections?.Length; i++)
						{
							if (cco.m_Connections[i] != null &&
								cco.m_Connections[i].m_connectionId == connection.m_connectionId)
							{
								return cco;
							}
						}
					}
				}
				// créer nouvelle CCO
				CGenericCCo new_cco = new CGenericCCo();
                // The new CCO takes the connection id as its own id, so
                // getGenericCco(connectionId) later finds it by direct key.
                new_cco.m_ccoId = connection.m_connectionId;
                if (!p_genericCCos.Contains(connection.m_connectionId))
                {
                    p_genericCCos.Add(connection.m_connectionId, new_cco);
                }
                else
                {
                    // Reached when a CCO is stored under this key but no longer lists the
                    // connection, for example after the three-argument removeCCoConnection
                    // filtered it out. The stale CCO is replaced by the empty one.
                    p_genericCCos[connection.m_connectionId] = new_cco;
                }
                return new_cco;
            }
            catch (Exception e)
            {
                writeException(e, "Device.getCco()");
                return null; // ne doit pas arrivé
            }
        }

        /// <summary>
        /// Called when [Established] [PartyChanged]
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="isCreateAllow">if set to <c>true</c> [is create allow].</param>
        /// <returns></returns>
        public CGenericCCo getCco(CGenericConnection connection, bool isCreateAllow)
		{
			try
			{
				// searching dans les CCOs existantes
				if (p_genericCCos != null)
				{
					foreach (CGenericCCo cco in p_genericCCos.Values)
					{
						for (int i = 0; i < cco.m_Connections?.Length; i++)
						{
							if (cco.m_Connections[i] != null &&
								cco.m_Connections[i].m_connectionId == connection.m_connectionId)
							{
								return cco;
							}
						}
					}
				}
				// Same scan as the one-argument overload. With creation disallowed, a miss returns
				// null and p_genericCCos is left untouched.
				if (isCreateAllow == false)
				{
					// Sortir (pour PartyChanged)
					return null;
				}
				// créer nouvelle CCO
				CGenericCCo new_cco = new CGenericCCo();
				new_cco.m_ccoId = connection.m_connectionId;
				if (!p_genericCCos.Contains(connection.m_connectionId))
				{
					p_genericCCos.Add(connection.m_connectionId, new_cco);
				}
				else
				{
					p_genericCCos[connection.m_connectionId] = new_cco;
				}
				return new_cco;
			}
			catch (Exception e)
			{
				writeException(e, "Device.getCco()");
				return null; // ne doit pas arrivé
			}
		}

		public CGenericConnection getConnection(string connectionId)
		{
			// Creation defaults to on, so for a non-null id a connection is returned even when
			// none was registered yet.
			return getConnection(connectionId, true);
		}

		public CGenericConnection getConnection(string connectionId, bool allowCreate)
        {
            CGenericConnection connection = null;

            // Both tables are created on first use here.
            if (p_genericConnections == null)
            {
                p_genericConnections = new Hashtable();
            }
            if (p_genericCCos == null)
            {
                p_genericCCos = new Hashtable();
            }
            // A null id skips the lookup. With allowCreate false the method then returns null.
            if (connectionId != null && p_genericConnections.ContainsKey(connectionId))
            {
                return (CGenericConnection)p_genericConnections[connectionId];
            }
            else if (allowCreate)
            {
                // The new connection copies the device number and domain from this device and is
                // registered under its id, so later lookups with the same id return this same
                // instance.
                connection = new CGenericConnection(m_domainGuid, m_UserGuid, connectionId);
                connection.m_connectionId = connectionId;
                connection.m_deviceNumber = m_Device;
                connection.m_domainGuid = m_domainGuid;
                connection.m_domainName = m_domainName;
                p_genericConnections.Add(connectionId, connection);
            }
            return connection;
        }

        public CGenericCCo getGenericCco(string ccoId)
        {
            // Only a direct CCO-id key match counts. A connection id that is not also a CCO id
            // gives null, which is why getLastActiveGenericConnection falls back to scanning.
            if (p_genericCCos != null)
            {
                if (p_genericCCos.ContainsKey(ccoId))
                {
                    return (CGenericCCo)p_genericCCos[ccoId];
                }
            }
            return null;
        }

        /// <summary>
        /// Renvoie la derniere CCO active
        /// </summary>
        /// <param name="ccoId"></param>
        /// <returns></returns>
        public CGenericConnection getLastActiveGenericConnection(string ccoId)
        {

            // The id may be a CCO id or a connection id. First it is tried as a key; failing that,
            // every CCO is scanned for a connection with that id. The connection recorded as that
            // CCO's m_lastActiveConnexionId is then returned.
            CGenericCCo cco = getGenericCco(ccoId);
            if (cco == null)
            {
                foreach (CGenericCCo _cco in p_genericCCos.Values)
                {
                    for (int i = 0; i < _cco.m_Connections?.Length; i++)
                    {
                        if (_cco.m_Connections[i] != null && _cco.m_Connections[i].m_connectionId == ccoId)
                        {
                            // There is no break, so when several CCOs hold the id, the last one
                            // met in hashtable enumeration wins.
                            cco = _cco;
                        }
                    }
                }
                if (cco == null) return null;
            }
            return getGenericConnection(cco.m_lastActiveConnexionId);
        }

        public CGenericConnection getHeldGenericConnection(CGenericConnection activeConnection)
        {
            if (activeConnection == null)
            {
                return null;
            }

            // For a root connection the candidate is its child; otherwise it is its root. The
            // candidate is returned only while its state is ecsHeld. Because getConnection creates
            // missing entries, a linked id that is not registered yet gets added to
            // p_genericConnections as a side effect.
            CGenericConnection held_connection = null;

            // sa peu etre le child si root
            if (activeConnection.connectionChild != null)
            {
                held_connection = getConnection(activeConnection.connectionChild);
            }
            // sa peu etre l'autre held root si child ??
            else if (activeConnection.connectionRoot != null)
            {
                held_connection = getConnection(activeConnection.connectionRoot);
            }

            if (held_connection != null &&
                held_connection.m_currentState == EConnectionState.ecsHeld)
            {
                return held_connection;
            }
            else
            {
                return null;
            }
        }

        private void updateActiveInfo(ref CGenericCCo cco, ref CGenericConnection connection)
        {
            // Marks the connection as the CCO's last active one and makes this CCO and connection
            // the device's active pair. getLastActiveGenericConnection later reads
            // m_lastActiveConnexionId.
            cco.m_lastActiveConnexionId = connection.m_connectionId;
            p_activeCCoId = cco.m_ccoId;
            p_genericActiveConnection = connection;
        }

        private void clearActiveInfo(CGenericCCo cco)
        {
            // on efface l'active cco uniquement si c'etait le meme
            if (p_activeCCoId == cco.m_ccoId)
            {
                p_activeCCoId = null;
                p_genericActiveConnection = null;
            }
        }

        /// <summary>
        /// Updates the connection information.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="remoteUser">The remote user.</param>
        /// <param name="remoteUser2">The remote user2.</param>
        private void updateConnectionInfo(ref CGenericConnection connection, string remoteUser = null, string remoteUser2 = null)
        {
            /* gestion diverted: delivered user */
            if (connection.m_currentState != EConnectionState.ecsDelivered && m_Delivered.Contains(connection) == true)
            {
                // A connection stays in m_Delivered only while its state is ecsDelivered. Any
                // other state drops it from the list.
                m_Delivered.Remove(connection);
            }

            /*
             Gestion Held 
             Remove l'element Held
            */
            if (connection.m_currentState != EConnectionState.ecsHeld && m_Held.Contains(connection) == true)
            {
                // Likewise, m_Held keeps only connections whose state is still ecsHeld.
                m_Held.Remove(connection);
            }

            // A null remoteUser leaves speaker slot 0 as it was.
            if (remoteUser != null)
            {
                // opt 1 => remote (celui en face), opt2  => source_user (celui a l'origine de la cnx) remote ici ne veut pas dire grand chose.
                connection.setSpeaker(0, m_domainGuid, connection.m_connectionDirection, remoteUser);
            }
            // Slot 1 is overwritten either way. A call with no intermediary passes no second user,
            // which clears any forwarder left from an earlier event.
            if (remoteUser2 != null)
            {
                // opt 1 => forwarder user; opt2  =>  tres important en cas de diversion ou union de transfert pour avoir le user actif sur les callcleared/Established car du coup en fct de ça sensor transfert part sur destination ou origin ds le hub
                connection.setSpeaker(1, m_domainGuid, connection.m_connectionDirection, remoteUser2);
            }
            else
            {
                // Pas d'intermediaire
                connection.setSpeakerNull(1);
            }
        }

        /// <summary>
        /// Updates the state of the CCO.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="cco">The CCO.</param>
        private void updateCCoState(ref CGenericConnection connection, ref CGenericCCo cco)
        {
            try
            {
                // Delivered or Blind on an incoming connection gives ringing (eccSonnerie). The
                // same states on an outgoing connection give eccAppel. With any other direction,
                // none of the later branches match Delivered or Blind, so the state is left
                // unchanged.
                if ((connection.m_currentState == EConnectionState.ecsDelivered) ||
                    (connection.m_currentState == EConnectionState.ecsBlind))
                {
                    if (connection.m_connectionDirection == EConnectionDirection.ecnIn)
                    {
                        cco.m_ccoState = ECCoState.eccSonnerie;
                        return;
                    }
                }

                if ((connection.m_currentState == EConnectionState.ecsDelivered) ||
                    (connection.m_currentState == EConnectionState.ecsBlind))
                {
                    if (connection.m_connectionDirection == EConnectionDirection.ecnOut)
                    {
                        cco.m_ccoState = ECCoState.eccAppel;
                        return;
                    }
                }

                // Transferring, Source, Originator, Dialed and Destination all map to eccAppel,
                // Held maps to eccMisEnAttente and Null maps to eccLibre. Any other state leaves
                // m_ccoState as it was. Example: Held gives eccMisEnAttente.
                if (connection.m_currentState == EConnectionState.ecsTransferring)
                {
                    cco.m_ccoState = ECCoState.eccAppel;
                }
                else if (connection.m_currentState == EConnectionState.ecsSource ||
                    connection.m_currentState == EConnectionState.ecsOriginator ||
                    connection.m_currentState == EConnectionState.ecsDialed)
                {
                    cco.m_ccoState = ECCoState.eccAppel;
                }
                else if (connection.m_currentState == EConnectionState.ecsDestination)
                {
                    cco.m_ccoState = ECCoState.eccAppel;
                }
                else if (connection.m_currentState == EConnectionState.ecsHeld)
                {
                    cco.m_ccoState = ECCoState.eccMisEnAttente;
                }
                else if (connection.m_currentState == EConnectionState.ecsNull)
                {
                    cco.m_ccoState = ECCoState.eccLibre;
                }
            }
            catch (Exception e)
            {
                writeException(e, "Device.updateCCoState()");
            }
        }

        private void updateCCoState(ref CGenericConnection connection1, ref CGenericConnection connection2, ref CGenericCCo cco)
        {
            try
            {
                // The checks run in order and the first match returns. A transferring connection
                // on either side puts the pair back to eccAppel before any held rule is tried.
                if ((connection1.m_currentState == EConnectionState.ecsTransferring) ||
                    (connection2.m_currentState == EConnectionState.ecsTransferring))
                {
                    // essaye de remettre en active un Transfer error sur une connection en attente
                    cco.m_ccoState = ECCoState.eccAppel;
                    return;
                }

                // One side held while the other is Source, Originator, Blind, Delivered or Dialed
                // gives eccAppel. Example: conn1 Held and conn2 Delivered give eccAppel.
                if ((connection1.m_currentState == EConnectionState.ecsHeld) &&
                    ((connection2.m_currentState == EConnectionState.ecsSource) ||
                    (connection2.m_currentState == EConnectionState.ecsOriginator) ||
                    (connection2.m_currentState == EConnectionState.ecsBlind) ||
                    (connection2.m_currentState == EConnectionState.ecsDelivered) ||
                    (connection2.m_currentState == EConnectionState.ecsDialed)))
                {
                    cco.m_ccoState = ECCoState.eccAppel;
                    return;
                }
                if ((connection2.m_currentState == EConnectionState.ecsHeld) &&
                    ((connection1.m_currentState == EConnectionState.ecsSource) ||
                    (connection1.m_currentState == EConnectionState.ecsOriginator) ||
                    (connection1.m_currentState == EConnectionState.ecsBlind) ||
                    (connection1.m_currentState == EConnectionState.ecsDelivered) ||
                    (connection1.m_currentState == EConnectionState.ecsDialed)))
                {
                    cco.m_ccoState = ECCoState.eccAppel;
                    return;
                }

                // One side held and the other held or Null gives eccMisEnAttente. Example: conn1
                // Held and conn2 Null give eccMisEnAttente.
                if ((connection1.m_currentState == EConnectionState.ecsHeld) &&
                    ((connection2.m_currentState == EConnectionState.ecsHeld) ||
                    (connection2.m_currentState == EConnectionState.ecsNull)))
                {
                    cco.m_ccoState = ECCoState.eccMisEnAttente;
                    return;
                }
                if ((connection2.m_currentState == EConnectionState.ecsHeld) &&
                    ((connection1.m_currentState == EConnectionState.ecsHeld) ||
                    (connection1.m_currentState == EConnectionState.ecsNull)))
                {
                    cco.m_ccoState = ECCoState.eccMisEnAttente;
                    return;
                }

                // Both Null give eccLibre. Combinations not covered above, such as Held with
                // Destination, leave m_ccoState unchanged.
                if ((connection1.m_currentState == EConnectionState.ecsNull) &&
                    (connection2.m_currentState == EConnectionState.ecsNull))
                {
                    cco.m_ccoState = ECCoState.eccLibre;
                    return;
                }
            }
            catch (Exception e)
            {
                writeException(e, "Device.updateCCoState()");
            }
        }

        private void updateCCo(ref CGenericConnection connection, ref CGenericCCo cco)
        {
            try
            {
                // With neither link set, the CCO is rebuilt as a one-element array. A Destination
                // connection or one with more than one speaker makes it eccMonoconversation, Null
                // makes it eccInactive, and anything else makes it eccSimple.
                if (String.IsNullOrWhiteSpace(connection.connectionChild) &&
                    String.IsNullOrWhiteSpace(connection.connectionRoot))
                {
                    cco.m_Connections = new CGenericConnection[1];
                    cco.m_Connections[0] = connection;

                    if ((connection.m_currentState == EConnectionState.ecsDestination) ||
                        (connection.getSpeakersLength() > 1))
                    {
                        // dans ce cas la on affiche l'enregistrement trafic ...
                        cco.m_ccoType = ECCoType.eccMonoconversation;
                    }
                    else if (connection.m_currentState == EConnectionState.ecsNull)
                    {
                        cco.m_ccoType = ECCoType.eccInactive;
                    }
                    else
                    {
                        cco.m_ccoType = ECCoType.eccSimple;
                    }

                    updateCCoState(ref connection, ref cco);
                }
                else if (!String.IsNullOrWhiteSpace(connection.connectionChild))
                {
                    // The connection is a root, so it goes at index 0 and its child, created if
                    // missing, at index 1. If both links are set, this branch wins over the root
                    // branch.
                    CGenericConnection conn2 = getConnection(connection.connectionChild);

                    cco.m_Connections = new CGenericConnection[2];
                    cco.m_Connections[0] = connection;
                    cco.m_Connections[1] = conn2;

                    if ((connection.m_currentState == EConnectionState.ecsNull) &&
                        (conn2.m_currentState == EConnectionState.ecsNull))
                    {
                        cco.m_ccoType = ECCoType.eccInactive;
                    }
                    else
                    {
                        cco.m_ccoType = ECCoType.eccDuale;
                    }

                    updateCCoState(ref connection, ref conn2, ref cco);
                }
                else if (!String.IsNullOrWhiteSpace(connection.connectionRoot))
                {
                    // The connection is a child, so its root goes first. The two-connection
                    // updateCCoState always receives them in [root, child] order. In both branches
                    // the type is eccInactive only when both connections are Null, and eccDuale
                    // otherwise.
                    CGenericConnection conn1 = getConnection(connection.connectionRoot);

                    cco.m_Connections = new CGenericConnection[2];
                    cco.m_Connections[0] = conn1;
                    cco.m_Connections[1] = connection;

                    if ((connection.m_currentState == EConnectionState.ecsNull) &&
                        (conn1.m_currentState == EConnectionState.ecsNull))
                    {
                        cco.m_ccoType = ECCoType.eccInactive;
                    }
                    else
                    {
                        cco.m_ccoType = ECCoType.eccDuale;
                    }

                    updateCCoState(ref conn1, ref connection, ref cco);
                }
            }
            catch (Exception e)
            {
                writeException(e, "Device.updateCCoState()");
            }
        }

        private void removeCCoConnection(ref CGenericCCo cco, ref CGenericConnection connection)
        {
            // The trace prints up to two connection ids and writes "null" for missing slots or a
            // short array.
            TWS_Logger.ClTrace.WriteLine("removeCCoConnection device<{0}>  ccoId<{1}> c0.id <{2}>  c1.id <{3}>",
                m_Device,
                cco.m_ccoId,
                cco.m_Connections.Length >= 1 && cco.m_Connections[0] != null ? cco.m_Connections[0].m_connectionId : "null",
                cco.m_Connections.Length == 2 && cco.m_Connections[1] != null ? cco.m_Connections[1].m_connectionId : "null");

            // For a dual or monoconversation CCO, the surviving partner is unlinked on both sides.
            // It is then re-run through updateCCo, which rebuilds m_Connections as a
            // single-connection CCO and recomputes its type and state, and it becomes the last
            // active connection. A monoconversation with no partner keeps a one-element array
            // whose slot is null.
            if (cco.m_ccoType == ECCoType.eccDuale || cco.m_ccoType == ECCoType.eccMonoconversation)
            {
                cco.m_Connections = new CGenericConnection[1];
                if (connection.connectionRoot != null)
                {
                    CGenericConnection root_conn = getConnection(connection.connectionRoot);
                    if (root_conn != null)
                    {
                        root_conn.connectionChild = null;
                        connection.connectionRoot = null;
                        updateCCo(ref root_conn, ref cco);
                        cco.m_lastActiveConnexionId = root_conn.m_connectionId;
                    }
                }
                else if (connection.connectionChild != null)
                {
                    CGenericConnection child_conn = getConnection(connection.connectionChild);
                    if (child_conn != null)
                    {
                        child_conn.connectionRoot = null;
                        connection.connectionChild = null;
                        updateCCo(ref child_conn, ref cco);
                        cco.m_lastActiveConnexionId = child_conn.m_connectionId;
                    }
                }
            }
            else
            {
                // Any other CCO type is left with an empty array.
                cco.m_Connections = new CGenericConnection[0];
            }
            // In every branch, the removed connection leaves the device table and its CSTA
            // connection-id mapping is removed.
            p_genericConnections.Remove(connection.m_connectionId);
            removeCSTAConnectionID(connection.m_connectionId);
        }

        private void removeCCoConnection(CGenericCCo cco, string connectionId, string user)
        {
            TWS_Logger.ClTrace.WriteLine("removeCCoConnection device<{0}>  ccoId<{1}> c0.id <{2}>  c1.id <{3}>",
               m_Device,
               cco.m_ccoId,
               cco.m_Connections.Length >= 1 && cco.m_Connections[0] != null ? cco.m_Connections[0].m_connectionId : "null",
               cco.m_Connections.Length == 2 && cco.m_Connections[1] != null ? cco.m_Connections[1].m_connectionId : "null");

            
            // Keeps every entry whose id differs, and keeps null slots. Unlike the ref overload,
            // it does not touch links, p_genericConnections or the CSTA id mapping.
            cco.m_Connections = Array.FindAll(cco.m_Connections, c => c == null || c.m_connectionId != connectionId);
        }

        private string newCorrelatorData()
        {
            return ShortId.Generate(true, false);
        }

        private string newCorrelatorData(CGenericConnection connection, DateTime eventTimeStamp)
        {
            // Builds "cstaId:ticks" from the device's eventTimeStamp. Example: cstaId "1234" with
            // Ticks 638000000000000000 gives "1234:638000000000000000".
            return connection.m_cstaId + ":" + eventTimeStamp.Ticks;
        }

        private string getCorrelatorData(ref CGenericConnection connection)
        {
            // The id is generated once and stored on the connection, so later calls return the
            // same value. A whitespace-only id counts as missing.
            if (String.IsNullOrWhiteSpace(connection.m_correlatorId))
            {
                // solution de contournement temporaire pour unicité des callId 
                connection.m_correlatorId = newCorrelatorData(connection, eventTimeStamp);
            }
            return connection.m_correlatorId;
        }

        private void setCorrelatorData(CGenericConnection connection, byte[] CorrelatorData)
        {
            if (CorrelatorData != null)
            {
                // Incoming correlator bytes are decoded as UTF-8. An empty array gives an empty
                // string, which getCorrelatorData would later replace with a generated id.
                connection.m_correlatorId = System.Text.Encoding.UTF8.GetString(CorrelatorData);
            }
            else
            {
                // solution temporaire pour être sûre de toujours avoir un callid
                connection.m_correlatorId = newCorrelatorData(connection, eventTimeStamp);
            }
        }

        private void setEventTimeStamp(CGenericConnection connection)
        {
            // Only the Avaya UCID PBX type gets a timestamp: a Windows FILETIME in UTC (100 ns
            // ticks since 1601) written as a decimal string. Other types leave m_eventTimeStamp
            // untouched.
            if (m_pbxType == EPbxType.typeAvayaUCID)
            {
                connection.m_eventTimeStamp = eventTimeStamp.ToFileTimeUtc().ToString();
            }
        }

        public Device()
		{
			// Creates one PDU object per supported CSTA flavour so the start methods can reuse
			// them.
			m_pbxDomain = "default";
            m_cstap1pdu = new ROS();
            m_cstap2pdu = new CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS();
            m_cstap3pdu = new CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS();
            m_cstap3Ed3pdu = new CSTAp3XMLEd3.PDUS.PDU();
            m_cstap3Ed4pdu = new CSTAp3XMLEd4.PDUS.PDU();
            m_cstap3Ed5pdu = new CSTAp3XMLEd5.PDUS.PDU();
		}

        /// <summary>
        /// Reports this device's current m_CrossId, with the previous one, to the application's
        /// monitor viewed as CMonitor. StartMonitor passes null as the old id right after setting
        /// m_CrossId to the device number.
        /// </summary>
        public void updateMyCrossId(string providerId, string szOldCrossId)
        {
            (p_genericApplication.m_genericMonitor as CMonitor).updateMyCrossId(providerId, m_Device, m_CrossId, szOldCrossId);
        }

        public override void StartMonitor(bool allwaysSend)
        {
            // reset m_CSTAConnectionIDs
            TWS_Logger.ClTrace.WriteLine("==== StartCTIMonitor == device = {0}", m_Device);

            if (m_CSTAConnectionIDs != null) { m_CSTAConnectionIDs.Clear(); }

            // The CSTA connection-id table is cleared before this check, so it is reset even when
            // the call returns here. Devices already in errConfigError are skipped unless
            // allwaysSend forces a retry.
            if (m_LastError == EServerError.errConfigError && allwaysSend == false)
            {
                return;  // utile plus les loop sur les allcated exclues les nok.
            }

            // Tested before the protocol check, so FreeSWITCH devices report as started whatever
            // their protocol type.
            if (m_pbxType == EPbxType.PBX_FREESWITCH)
            {
                monitorStarted(m_provider.m_Id, m_Device); // Freeswitch's events name the device itself: nothing to ask the PBX
                return;
            }

            // Only CSTA and Direct SMDR devices go further. The auto-answer sources are reset
            // after this gate, so other protocols keep theirs.
            if (m_ProtocolType != EProtocol.protocolCSTA &&
                m_ProtocolType != EProtocol.protocolDirectSMDR)
            {
                TWS_Logger.ClTrace.WriteLine("==== StartMonitor Device<{0}> Is allocated but Protocole is not CSTA or Direct SMDR", m_Device);
                return;
            }
            // reset fwdUser && fwdCaller
            m_autoAnswerFrom = null;
            m_autoAnswerFromCaller = null;

            // An Agilent keyphone uses the Snom CSTA phase 3 start over a CSTA link, and over a
            // Direct SMDR link only when m_CDevice.IsOneNumber is true. Otherwise nothing is sent.
            if (m_pbxType == EPbxType.typeAGILENTKEYPHONE)
            {
                if (m_ProtocolType == EProtocol.protocolCSTA)
                {   // CSTAp3 computer link
                    CSTAp3Snom_StartCTIMonitor(allwaysSend);
                }
                else if (m_CDevice.IsOneNumber == true)
                {   // CSTAp3 standard client link
                    CSTAp3Snom_StartCTIMonitor(allwaysSend);
                }
            }
            else if (m_pbxType == EPbxType.typeSNOMCTI)
            {
                if (m_ProtocolType == EProtocol.protocolCSTA)
                {   // CSTAp3 computer link
                    CSTAp3Snom_StartCTIMonitor(allwaysSend);
                }
            }
            else if (m_pbxType == EPbxType.typeSNOMCTISurHauteur || m_pbxType == EPbxType.typeGRANDTELECALAO || m_pbxType == EPbxType.typeAVAYAFSTEK)
            {
                m_CrossId = m_Device;
                m_LastError = EServerError.errConfigError;
                updateMyCrossId(m_provider.m_Id, null);
                WebClientSendServerErrorEvent(m_LastError);
                return; // API JSON WEB ne necessite pas de monitoring
            }
            else if (m_pbxType == EPbxType.typeElephantMultimedia)
            {
                m_CrossId = m_Device;
                m_LastError = EServerError.errConfigError;
                updateMyCrossId(m_provider.m_Id, null);
                WebClientSendServerErrorEvent(m_LastError);
                return; // API JWT ne necessite pas de monitoring
            }
            else
            {
                // Other PBX types are chosen by protocol subtype. Phase 2 VoIP users get the VoIP
                // monitor, and subtypes not listed do nothing.
                switch (m_ProtocolSubType)
                {
                    case EProcoleSubType.pst_CSTAp1:
                        CSTAp1_StartCTIMonitor(allwaysSend);
                        break;

                    case EProcoleSubType.pst_CSTAp2:
                        if (m_DeviceType == EServiceDeviceType.servicedevicetypeVoIP_User)
                        {
                            CSTAp2_StartVoipMonitor(allwaysSend);
                        }
                        else
                        {
                            CSTAp2_StartCTIMonitor(allwaysSend);
                        }
                        break;

                    case EProcoleSubType.pst_CSTAp3:
                        CSTAp3_StartCTIMonitor(allwaysSend);
                        break;

                    case EProcoleSubType.pst_CSTAp3CMEXML:
                        CSTAp3CmeXml_StartCTIMonitor(allwaysSend);
                        break;

                    case EProcoleSubType.pst_CSTAp3Ed3XML:
                        CSTAp3Ed3Xml_StartCTIMonitor(allwaysSend);
                        break;

                    case EProcoleSubType.pst_CSTAp3Ed4XML:
                        CSTAp3Ed4Xml_StartCTIMonitor(allwaysSend);
                        break;

                    // Unlike the web-API PBX types, these phone subtypes get a cross id without
                    // m_LastError being set to errConfigError.
                    case EProcoleSubType.PROCOL_IP_YEALINK:
                    case EProcoleSubType.PROCOL_IP_GET_XAML:
                    case EProcoleSubType.PROCOL_IP_ANDROID:
                        m_CrossId = m_Device; // the phone's HTTP callbacks name the device: nothing to monitor at a PBX
                        updateMyCrossId(m_provider.m_Id, null);
                        break;

                    default:
                        break;
                }
            }
        }

        public void CSTAp1_StartCTIMonitor(bool allwaysSend)
		{
			try
			{
				CSTAp1V3.CSTA_monitor_start.MonitorStartArgument arg = new CSTAp1V3.CSTA_monitor_start.MonitorStartArgument();

				// While the provider is not up and the call is not forced, the method returns
				// without sending or logging anything.
				if (m_provider.m_Status != EProviderStatus.provStatusUp && allwaysSend == false)
				{
					return;
				}
				else
				{
					TWS_Logger.ClTrace.WriteLine("  sending MonitorStart - cp={0},device={1}", m_cpNumber, m_Device);
				}

                // set device number dans CTI route
                // JIRA TWS-1055
                ((CSTAp1V3.CSTA_device_identifiers.DeviceID)(arg.MonitorObject.Device)).DialingNumber = m_Device;

				// The shared m_cstap1pdu has its opcode and argument set and is sent under the
				// provider lock, so another sender locking the same provider cannot swap the
				// argument between setting it and SendPDU.
				lock (m_provider)
				{
					m_cstap1pdu.Invoke.Opcode.SetValue(CSTAp1V3.CSTA_monitor_start.monitorStart_object.operationCode);
                    m_cstap1pdu.Invoke.Argument = arg;
					m_currentInvId = m_provider.SendPDU(m_cstap1pdu);
					DevicePrintPdu(m_cstap1pdu, "PDU envoyŲ");

					// A -1 invoke id means SendPDU did not send. The PDU is printed a second time,
					// marked as not sent.
					if (m_currentInvId == -1)
					{
						DevicePrintPdu(m_cstap1pdu, "PDU non envoyŲ");
					}
				}
			}
			catch (Exception e)
			{
				// Errors go to the trace and the event log and are not rethrown, so StartMonitor
				// carries on as if the start were sent.
				TWS_Logger.ClTrace.WriteLine("  MonitorStart error for <{0}> {1}", m_Device, e.Message);
				TWS_Logger.ClTraceEvt.WriteEvt("MonitorStart error for <{0}> {1} {2} {3}",
					System.Diagnostics.EventLogEntryType.Error, m_Device, e.Message, e.Source, e.StackTrace);
			}
		}

		/// <summary>
		/// Same flow as the phase 1 start, but with phase 2 types and the shared m_cstap2pdu.
		/// </summary>
		public void CSTAp2_StartCTIMonitor(bool allwaysSend)
		{
			try
			{
				CSTAp2V3.CSTA_monitor_start.MonitorStartArgument arg = new CSTAp2V3.CSTA_monitor_start.MonitorStartArgument();

				if (m_provider.m_Status != EProviderStatus.provStatusUp && allwaysSend == false)
				{
					return;
				}
				else
				{
					TWS_Logger.ClTrace.WriteLine("  sending MonitorStart - cp={0},device={1}", m_cpNumber, m_Device);
				}

				// set device number dans CTI route
				// JIRA TWS-1055
				((CSTAp2V3.CSTA_device_identifiers.DeviceID)(arg.MonitorObject.Device)).DialingNumber = m_Device;

				// The lock serves the same purpose as in the phase 1 start. m_currentInvId is
				// overwritten here too, so it always reflects the most recent MonitorStart,
				// whichever phase sent it.
				lock (m_provider)
				{
					m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_monitor_start.monitorStart_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = arg;
					m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
					DevicePrintPdu(m_cstap2pdu, "PDU envoyŲ");

					if (m_currentInvId == -1)
					{
						DevicePrintPdu(m_cstap2pdu, "PDU non envoyŲ");
					}
				}
			}
			catch (Exception e)
			{
				TWS_Logger.ClTrace.WriteLine("  MonitorStart error for <{0}> {1}", m_Device, e.Message);
				TWS_Logger.ClTraceEvt.WriteEvt("MonitorStart error for <{0}> {1} {2} {3}",
					System.Diagnostics.EventLogEntryType.Error, m_Device, e.Message, e.Source, e.StackTrace);
			}
		}
	}
}
