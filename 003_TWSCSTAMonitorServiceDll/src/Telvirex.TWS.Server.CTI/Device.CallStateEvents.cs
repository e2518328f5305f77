/*
 * Turns CSTA call events (established, diverted, held, retrieved) from several protocol
 * generations (CSTAp1, CSTAp2, CSTAp3 V3 and the XML editions Ed3 and Ed4) into updates on this
 * device's generic connections and CCo objects, then publishes the new state. Each public handler
 * builds a connection id for tracing, resolves the CGenericConnection with getConnection, converts
 * the protocol's device and cause fields into strings and an EStateReason, and hands them to one
 * private method per event kind. The private methods set the connection's state, direction, reason
 * and speakers, attach it to its CCo through updateCCo and updateActiveInfo, and send generic,
 * sound, supervision, queue and web client events. Each of them ends by copying m_currentState
 * into m_lastState. The CSTAp1 and CSTAp2 handlers drop events whose upper-cased connection id
 * equals m_invalidCSTAID.
 */
using System;

using Ed3 = CSTAp3XMLEd3.Ed3;
using Ed4 = CSTAp3XMLEd4.Ed4;

using TWS_Constants;
using TWS_Logger;
using Telvirex.TWS.GenericClass;

namespace Telvirex.TWS.Server.CTI
{
  public partial class Device: CGenericDevice, IDevice
  {
        
     public void onCSTAp3establishedEvent(CSTAp3V3.CSTA_established_event.EstablishedEvent e)
     {
        // The string is used only for the trace line; the lookup below works from the raw
        // connection object.
        string connectionId = getCSTAp3ConnectionIdToString(e.EstablishedConnection);

        ClTrace.WriteLine("CSTAp3 established event: \"{0}\" {1} established ", m_Device, connectionId);

        CGenericConnection curConnection = getConnection(e.EstablishedConnection);
        // The id is stored before establishedEvent runs, so everything that method calls already
        // sees it.
        curConnection.m_cstaId = getConnectionIdToString(e.EstablishedConnection); //Pour le CCO

        // The CSTAp3 V3 fields are passed as they are, while the Ed3 and Ed4 overloads first
        // unwrap them through Choice.DeviceIdentifier.
        establishedEvent(curConnection, getDeviceIdentifier(e.AnsweringDevice), getCallingDevice(e.CallingDevice), getCalledDevice(e.CalledDevice), getRedirectionDevice(e.LastRedirectionDevice), getStateReason(e.Cause));
     }


     /// <summary>
     /// XML Edition 3 variant: the same steps as the V3 overload, but the cause goes through
     /// CSTAp3XMLEd3_getStateReason and processing runs under a lock.
     /// </summary>
     public void onCSTAp3establishedEvent(Ed3.EstablishedEvent e)
     {
         string connectionId = getCSTAp3ConnectionIdToString(e.EstablishedConnection);

         ClTrace.WriteLine("CSTAp3 established event: \"{0}\" {1} established ", m_Device, connectionId);

         CGenericConnection curConnection = getConnection(e.EstablishedConnection);
         curConnection.m_cstaId = getConnectionIdToString(e.EstablishedConnection); //Pour le CCO

         // Locking on the connection object serializes this update with any other code that locks
         // the same connection, for example another event for the same call arriving on another
         // thread.
         lock (curConnection)
         {
             // Answering, calling and called devices are unwrapped through
             // Choice.DeviceIdentifier; LastRedirectionDevice is passed whole to
             // getRedirectionDevice.
             establishedEvent(curConnection,
                 getDeviceIdentifier(e.AnsweringDevice.Choice.DeviceIdentifier),
                 getCallingDevice(e.CallingDevice.Choice.DeviceIdentifier),
                 getCalledDevice(e.CalledDevice.Choice.DeviceIdentifier),
                 getRedirectionDevice(e.LastRedirectionDevice),
                 CSTAp3XMLEd3_getStateReason(e.Cause)
             );
         }
     }

     /// <summary>
     /// XML Edition 4 variant, with the same steps as Edition 3. The cause is converted with the
     /// Edition 3 helper.
     /// </summary>
     public void onCSTAp3establishedEvent(Ed4.EstablishedEvent e)
     {
         string connectionId = getCSTAp3ConnectionIdToString(e.EstablishedConnection);

         ClTrace.WriteLine("CSTAp3 established event: \"{0}\" {1} established ", m_Device, connectionId);

         CGenericConnection curConnection = getConnection(e.EstablishedConnection);
         curConnection.m_cstaId = getConnectionIdToString(e.EstablishedConnection); //Pour le CCO

         lock (curConnection)
         {
             establishedEvent(curConnection,
                 getDeviceIdentifier(e.AnsweringDevice.Choice.DeviceIdentifier),
                 getCallingDevice(e.CallingDevice.Choice.DeviceIdentifier),
                 getCalledDevice(e.CalledDevice.Choice.DeviceIdentifier),
                 getRedirectionDevice(e.LastRedirectionDevice),
                 CSTAp3XMLEd3_getStateReason(e.Cause)
             );
         }
    }

     /// <summary>
     /// Shared logic for every established event. It finds the CCo and marks the connection
     /// connected, then takes one of three paths. When this device answered, the call is inbound,
     /// which can also merge a consultation into the held active CCo. When another party answered
     /// on a consult CCo, the consultation is collapsed. In every other case the call is outbound.
     /// Unless the consult path returns early, it then sets the reason and state, sends the events
     /// and records m_lastState.
     /// </summary>
     private void establishedEvent(CGenericConnection connection,string answeringDevice, string callingDevice, string calledDevice, string lastRedirectionDevice,EStateReason reason)
     {
        CGenericCCo genericCCo = null;

        // On icsOverCstaV2 PBXs getCco is called with false as its second argument; all other PBX
        // types use the one-argument form.
        if (m_pbxType != EPbxType.icsOverCstaV2)
        {
            genericCCo = getCco(connection);
        }
        else
        {
            genericCCo = getCco(connection,false);
        }

        // With no CCo the method returns before touching the connection, so its state stays as it
        // was and no event is sent.
        if (genericCCo == null)
        {
            return;
        }

        // The state is set before the branches so that updateCCo and updateActiveInfo in every
        // path see a connected connection.
        connection.m_currentState = EConnectionState.cnConnected;

        if (m_Device == answeringDevice) //Cas du component
        {
            
            // The answering device is this monitored device, so the connection is treated as
            // incoming.
            connection.m_connectionDirection = EConnectionDirection.IN;
            
            //Cas des transfert sur Coco de l'agent monitoré
            //Si le cco est de type supervisé sur un appel actif
            var activeCco = this.getGenericActiveCco();
            // Consultation merge: an active CCo exists and the call was not picked up. A pickup
            // never joins the existing active call.
            if (activeCco != null && reason != EStateReason.srCallPickup)
            {
                //Alors nous récupérons la connexion actuelle
                CGenericConnection activeConnection = activeCco.m_Connections[0];

                if (activeConnection != null)
                {
                    //Si cette connexion est en état cstaHeld
                    //Ce test permet d'exclure affichage de la conférence chez les agents.
                    if (activeConnection.m_currentState == EConnectionState.cnHeld)
                    {
                        // A one-element array or an empty second slot means the active call has a
                        // single leg.
                        if ((activeCco.m_Connections.Length == 1) || (activeCco.m_Connections[1] == null))
                        {
                            //cas ou la conection active n'est pas une conférence.
                            //Si la connexion n'est pas une connexion consultation
                            if (activeConnection.m_currentReason == EStateReason.srConsultation ||
                                reason == EStateReason.srConsultation)
                            {
                                // Links the new leg to the held one. Example: an agent puts call A
                                // on hold as a consultation and the consulted party answers call
                                // B; B.connectionRoot becomes A's id, A.connectionChild becomes
                                // B's id, and B is then handled inside A's CCo.
                                connection.connectionRoot = activeConnection.m_connectionId;
                                activeConnection.connectionChild = connection.m_connectionId;

                                genericCCo = activeCco;

                                connection.m_currentReason = EStateReason.srConsultation;

                                // Drops the CCo that getCco created under the new connection's id,
                                // so the call is tracked only through the active CCo chosen above.
                                p_genericCCos.Remove(connection.m_connectionId);


                            }
                        }
                    }

                }
            }
            // For an incoming call the remote party is the calling device.
            updateConnectionInfo(ref connection, callingDevice);


            //Ajout des locuteurs de la source
            connection.setAnsweringSpeakerCallLog(
                m_domainGuid,
                connection.m_connectionDirection,
                answeringDevice
            );
            connection.setCallingSpeakerCallLog(
                m_domainGuid,
                connection.m_connectionDirection,
                callingDevice
            );
            connection.setCalledSpeakerCallLog(
                m_domainGuid,
                connection.m_connectionDirection,
                calledDevice
            );
            connection.setLastRedirectedSpeakerCallLog(
                m_domainGuid,
                connection.m_connectionDirection,
                lastRedirectionDevice
            );
            // The connection is attached to the CCo first; updateActiveInfo then reads the updated
            // CCo.
            updateCCo(ref connection, ref genericCCo);
            updateActiveInfo(ref genericCCo, ref connection);
        }
        else if (genericCCo.m_ccoType == ECCoType.cctConsult) //Le consultational devient une consultation
        {
           
            //Cas des conférence où un membre
            //Libère sa connexion active pour revenir à sa conférence
            //La consultational
            //In 'est donc plus en consultational donc il faut passé un objet CGenericConnection
            //consultation
            if (genericCCo.m_Connections.Length == 2)
            {
                // Both legs are put into transfer with a held-normal reason before the CCo is
                // marked released and published.
                foreach (
                    CGenericConnection consultedConnection in genericCCo.m_Connections
                )
                {
                    consultedConnection.m_currentState = EConnectionState.cnTransfert;
                    consultedConnection.m_currentReason = EStateReason.srHeldNormal;
                }

                genericCCo.m_ccoState = ECCoState.cctReleased;
                genericCCo.m_ccoType = ECCoType.cctConsult;

                //Event device
                sendGenericEvent(genericCCos);

                //On garde la connexion qui n'a pas émis l'événément dans le cco
                keepConnectionOnCCo(genericCCo, answeringDevice);

                //Parfois nous récupérons deux connexion du même cco
                if (genericCCo.m_Connections.Length == 1)
                {
                    // The remaining leg becomes a normal connected call in a supervised CCo. This
                    // branch publishes its own event and returns, so it skips the shared tail
                    // below (reason, speakers, supervision and web client updates).
                    genericCCo.m_Connections[0].m_currentState = EConnectionState.cnConnected;
                    genericCCo.m_Connections[0].m_currentReason = EStateReason.srNone;
                    genericCCo.m_Connections[0].m_eventReason = EEventReason.settingup;
                    genericCCo.m_ccoType = ECCoType.cctSupervised;
                    genericCCo.m_ccoState = ECCoState.cctConnected;
                    updateActiveInfo(ref genericCCo, ref genericCCo.m_Connections[0]);

                    //Event device
                    sendGenericEvent(genericCCos);
                    return;
                }
            }
        }
        else
        {
            // Neither case above matched, so this device placed the call and the answering device
            // is the remote party.
            connection.m_connectionDirection = EConnectionDirection.OUT;
            updateConnectionInfo(ref connection, answeringDevice);

            //Ajout des locuteurs de la source
            connection.setAnsweringSpeakerCallLog(
                m_domainGuid,
                connection.m_connectionDirection,
                answeringDevice
            );
            connection.setCallingSpeakerCallLog(
                m_domainGuid,
                connection.m_connectionDirection,
                callingDevice
            );
            connection.setCalledSpeakerCallLog(
                m_domainGuid,
                connection.m_connectionDirection,
                calledDevice
            );
            connection.setLastRedirectedSpeakerCallLog(
                m_domainGuid,
                connection.m_connectionDirection,
                lastRedirectionDevice
            );
            // Same order as the inbound path: attach to the CCo, then refresh the active info.
            updateCCo(ref connection, ref genericCCo);
            updateActiveInfo(ref genericCCo,ref connection);
        }

        // The destination is added as a speaker only when the number dialled differs from the one
        // that answered. Example: a call to 2000 answered by 2001 adds 2000; a call to 2000
        // answered by 2000 adds nothing.
        if (!string.IsNullOrEmpty(calledDevice) && calledDevice != answeringDevice)
        {
            //Ajout du locuteur pour la destination
            connection.setCalledSpeaker(
                m_domainGuid,
                connection.m_connectionDirection,
                calledDevice
            );
        }

        // The event's reason is assigned after the branches, so it replaces any reason set above,
        // including srConsultation from the merge path.
        connection.m_currentReason = reason;

        // The derived state, conversation speakers and generic user are refreshed before the
        // events are sent, so listeners receive current values.
        connection.setCurrentState();

        updateConversationSpeakers(connection);

        connection.updateGenericUser();

        sendGenericEvent(genericCCos);

        // A connection without users is only traced; processing continues.
        if(connection.m_Users == null)
        {
            ClTrace.WriteLine("Events : connection.m_Users = null");
        }
        // if switch to proprietary sound line, send event
        if (this.m_DeviceType == EServiceDeviceType.outbondLine)
        {
            // Devices of type outbondLine also receive the current ring tone as a sound event.
            CGenericSoundEvent soundEvent = new CGenericSoundEvent(m_currentRingTone);
            sendGenericEvent(soundEvent);
        }

        // The supervision event carries the CCo's state, not the connection's.
        sendGenericSupervisionEvent(connection,genericCCo.m_ccoState);

        // Queue notifications are sent only for incoming calls, and only when the device has a
        // queue GUID.
        if (queueGuid != null && connection.m_connectionDirection == EConnectionDirection.IN)
        {
            sendGenericQueueEvent(connection);
        }

        if(this !=null)
        {
            WebClientSendConnectionEvent(connection);
        }


        // Recorded last, so the next event sees this state as the previous one.
        connection.m_lastState = connection.m_currentState;
     }



     
     /// <summary>
     /// CSTAp1 handler: the connection id is the hex form of the call part of the ConnectionID.
     /// </summary>
     public void onCSTAp1divertedEvent(CSTAp1V3.CSTA_diverted_event.DivertedEventInfo e)
     {
        string connectionId = ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)e.Connection).call().HexStringValue;

        ClTrace.WriteLine("CSTAp1 diverted event: \"{0}\" {1} diverted ",m_Device,connectionId);

        // ne concerne pas les invites
        if (connectionId.ToUpper() == m_invalidCSTAID)
        {
            // Events whose upper-cased id equals m_invalidCSTAID are traced and ignored; they do
            // not concern a call.
            ClTrace.WriteLine("CSTAp1 divertedEvent is diverting device: \"{0}\" {1} diverted is not a call do nothing  this divert event", m_Device, connectionId);
            return;
        }

        // A connection is looked up only for events that passed the filter above.
        CGenericConnection curConnection = getConnection(e.Connection);

        // In this protocol the new destination is read through getCalledDevice; the CSTAp2 and
        // CSTAp3 handlers use getDeviceIdentifier.
        divertedEvent(curConnection, getDeviceIdentifier(e.DivertingDevice), getCalledDevice(e.NewDestination), getStateReason(e.Cause));
     }

    /// <summary>
    /// CSTAp2 handler: it filters the same way as CSTAp1, and it also copies correlator data and
    /// stamps the event time before delegating.
    /// </summary>
    public void onCSTAp2divertedEvent(CSTAp2V3.CSTA_diverted_event.DivertedEvent e)
    {
                string connectionId = ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)e.Connection).call().HexStringValue;

                ClTrace.WriteLine("CSTAp2 diverted event: \"{0}\" {1} diverted ", m_Device, connectionId);

                // ne concerne pas les invites
                if (connectionId.ToUpper() == m_invalidCSTAID)
                {
                    ClTrace.WriteLine("CSTAp2 divertedEvent is diverting device: \"{0}\" {1} diverted is not a call do nothing  this divert event", m_Device, connectionId);
                    return;
                }

                CGenericConnection curConnection = getConnection(e.Connection);

                // Correlator data is copied only when the event carries it, so any existing value
                // is kept otherwise.
                if (e.HasCorrelatorData())
                    setCorrelatorData(curConnection, e.CorrelatorData);

                // The timestamp is set before divertedEvent, so the events it sends carry it.
                setEventTimeStamp(curConnection);
                divertedEvent(curConnection, getDeviceIdentifier(e.DivertingDevice), getDeviceIdentifier(e.NewDestination), getStateReason(e.Cause));


    }


     /// <summary>
     /// The CSTAp3 handlers perform no m_invalidCSTAID check.
     /// </summary>
     public void onCSTAp3divertedEvent(CSTAp3V3.CSTA_diverted_event.DivertedEvent e)
     {
         string connectionId = getCSTAp3ConnectionIdToString(e.Connection);

         ClTrace.WriteLine("CSTAp3 diverted event: \"{0}\" {1} diverted ", m_Device, connectionId);

         CGenericConnection curConnection = getConnection(e.Connection);

         divertedEvent(curConnection, getDeviceIdentifier(e.DivertingDevice), getDeviceIdentifier(e.NewDestination), getStateReason(e.Cause));
     }

     public void onCSTAp3divertedEvent(Ed3.DivertedEvent e)
     {
         string connectionId = getCSTAp3ConnectionIdToString(e.Connection);

         ClTrace.WriteLine("CSTAp3 diverted event: \"{0}\" {1} diverted ", m_Device, connectionId);

         CGenericConnection curConnection = getConnection(e.Connection);

         // Runs under the same per-connection lock as the XML established handlers.
         lock (curConnection)
         {
             divertedEvent(curConnection, getDeviceIdentifier(e.DivertingDevice.Choice.DeviceIdentifier), getDeviceIdentifier(e.NewDestination.Choice.DeviceIdentifier), CSTAp3XMLEd3_getStateReason(e.Cause));
         }
     }

     public void onCSTAp3divertedEvent(Ed4.DivertedEvent e)
     {
         string connectionId = getCSTAp3ConnectionIdToString(e.Connection);

         ClTrace.WriteLine("CSTAp3 diverted event: \"{0}\" {1} diverted ", m_Device, connectionId);

         CGenericConnection curConnection = getConnection(e.Connection);

         lock (curConnection)
         {
             divertedEvent(curConnection, getDeviceIdentifier(e.DivertingDevice.Choice.DeviceIdentifier), getDeviceIdentifier(e.NewDestination.Choice.DeviceIdentifier), CSTAp3XMLEd3_getStateReason(e.Cause));
         }
    }


    /// <summary>
    /// Processes a divert made by this device. It marks the connection as transferred and
    /// delivered, records the forwarded destination and publishes every event type. It then
    /// detaches the connection from the CCo, and closes the CCo once it is released.
    /// </summary>
    private void divertedEvent(CGenericConnection connection, string divertingDevice, string newDestination, EStateReason reason)
    {
        // Recupération du CCO connecté à l'objet CConnections
        CGenericCCo genericCCo = getCco(connection);

        // le message ne concerne pas ce chorusDevice
        if (m_Device != divertingDevice)
            return;

        // MAJ de l'etat de la connexion
        connection.m_currentState = EConnectionState.cnTransfert;
        // The sub-state distinguishes a diverted call from other transfer states.
        connection.m_currentSubState = EConnectionState.cnDestinationDelivered;

        // MAJ de la direction
        if (m_Device == divertingDevice)
            connection.m_connectionDirection = EConnectionDirection.IN;
        else
            connection.m_connectionDirection = EConnectionDirection.OUT;

        // noeud forwardedToUri (Appel dévié)
        connection.genericForwardedUser = new CGenericUser(m_domainGuid, connection.m_connectionDirection, newDestination);
        // Flagged so the forwarded user is refreshed later.
        connection.genericForwardedUser.m_needUpdate = true;

        // MAJ de la raison
        connection.m_currentReason = reason;
        // Unlike the established path, no remote device is passed here.
        updateConnectionInfo(ref connection);

        updateCCo(ref connection, ref genericCCo);

        connection.setCurrentState();
        updateConversationSpeakers(connection);
        connection.updateGenericUser();

        // The CCo event is sent while the connection is still attached to the CCo; it is removed
        // further down.
        sendGenericEvent(genericCCos);

        // WhiteLabel
        if(this.m_DeviceType == EServiceDeviceType.outbondLine)
        {
            CGenericSoundEvent soundEvent = new CGenericSoundEvent(m_currentRingTone);
            sendGenericEvent(soundEvent);
        }
        // m_lastState is recorded before the queue and call log updates, which therefore already
        // see it as the previous state.
        sendGenericSupervisionEvent(connection, genericCCo.m_ccoState);
        connection.m_lastState = connection.m_currentState;

        // si notification fileAttente
        if (queueGuid != null)
        {
            sendGenericQueueEvent(connection);
        }
        updateConverssationCallLog(connection);

        if (this != null)
        {
            WebClientSendConnectionEvent(connection);
        }

        // S'il appartient a la liste des connexion en attente de réponse
        if (m_Delivered.Contains(connection))
        {
            // On le retire de la liste connexion retentive
            m_Delivered.Remove(connection);
        }

        // After the connection is removed, the CCo type and state checked below reflect what is
        // left in the CCo.
        removeCCoConnection(ref genericCCo, ref connection);

        // Supervised CCos are published again so that listeners see the leg removed.
        if (genericCCo.m_ccoType == ECCoType.cctSupervised) //Seulement Supervised
        {
            sendGenericEvent(genericCCos);
        }

        if (genericCCo.m_ccoState == ECCoState.cctReleased) //Close CCO
        {
            // A released CCo is removed by its own id and its active info is cleared.
            p_genericCCos.Remove(genericCCo.m_ccoId);
            clearActiveInfo(genericCCo);
        }


        // With no connections left, a null connection is sent so the web client can show that no
        // call remains.
        if (p_genericConnections.Count == 0)
        {
            CGenericConnection vTemp = null;
            WebClientSendConnectionEvent(vTemp);
        }

    }


     /// <summary>
     /// CSTAp1 held handler: the id filter and delegation follow the diverted handlers; the local
     /// connection state is passed on.
     /// </summary>
     public void onCSTAp1heldEvent(CSTAp1V3.CSTA_held_event.HeldEventInfo e)
     {
        string connectionId = ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)e.HeldConnection).call().HexStringValue;
               
        ClTrace.WriteLine("CSTAp1 held event: \"{0}\" {1} held",m_Device,connectionId);

        // ne concerne pas les invites
        if (connectionId.ToUpper() == m_invalidCSTAID)
        {
            ClTrace.WriteLine("CSTAp1 held event: \"{0}\" {1} held is not a call do nothing already", m_Device, connectionId);
            return;
        }

        CGenericConnection curConnection = getConnection(e.HeldConnection);

        heldEvent(curConnection, getDeviceIdentifier(e.HoldingDevice), getStateReason(e.Cause), getLocalConnectionState(e.LocalConnectionInfo));
     }

    public void onCSTAp2heldEvent(CSTAp2V3.CSTA_held_event.HeldEvent e)
    {
        string connectionId = ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)e.HeldConnection).call().HexStringValue;
               
        ClTrace.WriteLine("CSTAp2 held event: \"{0}\" {1} held",m_Device,connectionId);

        // ne concerne pas les invites
        if (connectionId.ToUpper() == m_invalidCSTAID)
        {
            ClTrace.WriteLine("CSTAp2 held event: \"{0}\" {1} held is not a call do nothing already", m_Device, connectionId);
            return;
        }

        CGenericConnection curConnection = getConnection(e.HeldConnection);

        heldEvent(curConnection, getDeviceIdentifier(e.HoldingDevice), getStateReason(e.Cause), getLocalConnectionState(e.LocalConnectionInfo));
    }

     /// <summary>
     /// The CSTAp3 held handlers skip the invalid id filter and pass the raw connection object to
     /// getConnection.
     /// </summary>
     public void onCSTAp3heldEvent(CSTAp3V3.CSTA_held_event.HeldEvent e)
     {
         string connectionId = getCSTAp3ConnectionIdToString(e.HeldConnection);

         ClTrace.WriteLine("CSTAp3 held event: \"{0}\" {1} held",m_Device,connectionId);

         CGenericConnection curConnection = getConnection(e.HeldConnection);

         heldEvent(curConnection, getDeviceIdentifier(e.HoldingDevice), getStateReason(e.Cause), getLocalConnectionState(e.LocalConnectionInfo));
     }

     public void onCSTAp3heldEvent(Ed3.HeldEvent e)
     {
         string connectionId = getCSTAp3ConnectionIdToString(e.HeldConnection);

         ClTrace.WriteLine("CSTAp3 held event: \"{0}\" {1} held", m_Device, connectionId);

         CGenericConnection curConnection = getConnection(e.HeldConnection);

         heldEvent(curConnection, getDeviceIdentifier(e.HoldingDevice.Choice.DeviceIdentifier), CSTAp3XMLEd3_getStateReason(e.Cause), getLocalConnectionState(e.LocalConnectionInfo));
     }

     public void onCSTAp3heldEvent(Ed4.HeldEvent e)
     {
         string connectionId = getCSTAp3ConnectionIdToString(e.HeldConnection);

         ClTrace.WriteLine("CSTAp3 held event: \"{0}\" {1} held", m_Device, connectionId);

         CGenericConnection curConnection = getConnection(e.HeldConnection);

         heldEvent(curConnection, getDeviceIdentifier(e.HoldingDevice.Choice.DeviceIdentifier), CSTAp3XMLEd3_getStateReason(e.Cause), getLocalConnectionState(e.LocalConnectionInfo));
     }

    /// <summary>
    /// Holding is handled in one of two ways. When this device holds, either every leg of a consult
    /// CCo is held or its own connection is held. When the other party holds, only the CCo is
    /// updated. The reason is then set according to the protocol subtype, and held connections are
    /// recorded in m_Held before the events are sent.
    /// </summary>
    private void heldEvent(CGenericConnection connection, string holdingDevice, EStateReason reason, EConnectionState localConnectionState)
    {
        CGenericCCo genericCCo = getCco(connection);

        if (m_Device == holdingDevice)
        {
            // On a consult CCo every leg is held and the CCo moves to cctHeld, with no updateCCo
            // or updateActiveInfo call.
            if (genericCCo.m_ccoType == ECCoType.cctConsult) //Cas consultational
            {
                foreach (CGenericConnection consultedConnection in genericCCo.m_Connections)
                {
                    consultedConnection.m_currentState = EConnectionState.cnHeld;
                }

                genericCCo.m_ccoState = ECCoState.cctHeld;
            }
            else
            {
                connection.m_currentState = EConnectionState.cnHeld;
                updateCCo(ref connection, ref genericCCo);
                updateActiveInfo(ref genericCCo, ref connection);
            }
        }
        else
        {
            // Remote hold: on LorvoDex PBXs, a local state reported as connected overrides the
            // connection's state. Other PBXs keep the state unchanged.
            if (m_pbxType == EPbxType.LorvoDex && localConnectionState == EConnectionState.cnConnected)
                connection.m_currentState = EConnectionState.cnConnected;
            
            updateCCo(ref connection, ref genericCCo);
        }

        // On cstaV1 and cstaV2 a hold made by the other party is always reported as srHeldRemote,
        // whatever cause the PBX sent. Other subtypes keep the converted cause.
        if(m_ProtocolSubType == EProcoleSubType.cstaV1 ||m_ProtocolSubType == EProcoleSubType.cstaV2)
            connection.m_currentReason = (m_Device == holdingDevice) ? reason : EStateReason.srHeldRemote;
        else
        {
            connection.m_currentReason = reason;
        }

        // The connection is added only if it ended up held, which covers both held branches above
        // when it belongs to the consult CCo.
        if (connection.m_currentState == EConnectionState.cnHeld)
            m_Held.Add(connection);

        sendGenericEvent(genericCCos);

        // if switch to proprietary sound line, send event
        if (this.m_DeviceType == EServiceDeviceType.outbondLine)
        {
            CGenericSoundEvent soundEvent = new CGenericSoundEvent(m_currentRingTone);
            sendGenericEvent(soundEvent);
        }

        if(this !=null)
        {
            WebClientSendConnectionEvent(connection);
        }

        // m_lastState is updated after every event is sent, as in the other handlers.
        connection.m_lastState = connection.m_currentState;
    }


     /// <summary>
     /// CSTAp1 retrieved handler: it filters and resolves the connection the same way as the held
     /// handler, then delegates to retrievedEvent.
     /// </summary>
     public void onCSTAp1retrievedEvent(CSTAp1V3.CSTA_retrieved_event.RetrievedEventInfo e)
     {
        string connectionId = ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)e.RetrievedConnection).call().HexStringValue;

        ClTrace.WriteLine("CSTAp1 retrieved event: \"{0}\" {1} retrieved ",m_Device,connectionId);

        // ne concerne pas le invite
        if (connectionId.ToUpper() == m_invalidCSTAID)
        {
            ClTrace.WriteLine("CSTAp1 retrieved event: \"{0}\" {1} retrieved is not a call do nothing already", m_Device, connectionId);
            return;
        }

        CGenericConnection curConnection= getConnection(e.RetrievedConnection);

        retrievedEvent(curConnection, getDeviceIdentifier(e.RetrievingDevice), getStateReason(e.Cause));
     }

    public void onCSTAp2retrievedEvent(CSTAp2V3.CSTA_retrieved_event.RetrievedEvent e)
    {
        string connectionId = ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)e.RetrievedConnection).call().HexStringValue;
               
        ClTrace.WriteLine("CSTAp2 retrieved event: \"{0}\" {1} retrieved ",m_Device,connectionId);

        // ne concerne pas le invite
        if (connectionId.ToUpper() == m_invalidCSTAID)
        {
            ClTrace.WriteLine("CSTAp2 retrieved event: \"{0}\" {1} retrieved is not a call do nothing already", m_Device, connectionId);
            return;
        }

        CGenericConnection curConnection= getConnection(e.RetrievedConnection);

        retrievedEvent(curConnection, getDeviceIdentifier(e.RetrievingDevice), getStateReason(e.Cause));
    }


     /// <summary>
     /// The CSTAp3 retrieved handlers convert the fields and delegate without the invalid id
     /// filter.
     /// </summary>
     public void onCSTAp3retrievedEvent(CSTAp3V3.CSTA_retrieved_event.RetrievedEvent e)
     {
         string connectionId = getCSTAp3ConnectionIdToString(e.RetrievedConnection);

         ClTrace.WriteLine("CSTAp3 retrieved event: \"{0}\" {1} retrieved ", m_Device, connectionId);

         CGenericConnection curConnection = getConnection(e.RetrievedConnection);

         retrievedEvent(curConnection, getDeviceIdentifier(e.RetrievingDevice), getStateReason(e.Cause));
     }

     /// <summary>
     /// The Ed3 and Ed4 overloads unwrap RetrievingDevice through Choice.DeviceIdentifier and
     /// convert the cause with the Edition 3 helper, without a lock.
     /// </summary>
     public void onCSTAp3retrievedEvent(Ed3.RetrievedEvent e)
     {
         string connectionId = getCSTAp3ConnectionIdToString(e.RetrievedConnection);

         ClTrace.WriteLine("CSTAp3 retrieved event: \"{0}\" {1} retrieved ", m_Device, connectionId);

         CGenericConnection curConnection = getConnection(e.RetrievedConnection);

         retrievedEvent(curConnection, getDeviceIdentifier(e.RetrievingDevice.Choice.DeviceIdentifier), CSTAp3XMLEd3_getStateReason(e.Cause));
     }

     public void onCSTAp3retrievedEvent(Ed4.RetrievedEvent e)
     {
         string connectionId = getCSTAp3ConnectionIdToString(e.RetrievedConnection);

         ClTrace.WriteLine("CSTAp3 retrieved event: \"{0}\" {1} retrieved ", m_Device, connectionId);

         CGenericConnection curConnection = getConnection(e.RetrievedConnection);

         retrievedEvent(curConnection, getDeviceIdentifier(e.RetrievingDevice.Choice.DeviceIdentifier), CSTAp3XMLEd3_getStateReason(e.Cause));
     }
    }
}
