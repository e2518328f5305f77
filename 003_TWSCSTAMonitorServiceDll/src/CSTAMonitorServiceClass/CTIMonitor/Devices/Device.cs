/*
 * Processes CSTA retrieved and transferred events for one monitored device, turning each
 * protocol's connection identifiers into the device's generic connections and calls (ccos) and
 * then notifying listeners. Each onCSTA…transferedEvent overload (binary p1, p2 and p3 variants,
 * XML Ed3 and Ed4) reads the primary and secondary old call identifiers and resolves them to
 * generic connections. When two connections are found, the primary stays first if it has a
 * connectionChild and the pair is swapped otherwise, before both go to transferedEvent.
 * transferedEvent either conferences and then removes the connections and emptied ccos from
 * p_genericConnections, p_genericCCos and the CSTA id map, or updates the single transferred
 * connection's other party and speakers. Both paths, like retrievedEvent, send the cco event, a
 * sound event for phones, a supervision event and a web client event, and only then copy
 * m_currentState into m_lastState.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net.Sockets;
using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Logger;
using TWS_Database;

namespace Telvirex.TWS.Server.CTI
{
	#region Device

	public partial class Device : CGenericDevice, IDevice
	{
        #region Events Handler

        #region retrievedEvent

        /// <summary>
        /// States change only when this device is the retrieving one. An AlerT4 cco has every
        /// connection set to Retrieved and the cco set to CallInactive, while any other cco type
        /// updates only the given connection, the cco table and the active info. The reason is
        /// written and all notifications are sent whichever device did the retrieve.
        /// </summary>
        private void retrievedEvent(CGenericConnection connection, string retrievingDevice, EStateReason reason)
        {
            //  Recuperation de la cco associee a ce connection...
            CGenericCCo cco = getCco(connection);

            // Plain string equality against the retrieving device: when another device retrieved,
            // only m_currentReason changes and the notifications below are still sent.
            if (m_Device == retrievingDevice)
            {
                // On nettoie... Soit on retire la totalite de la cco soit on retire que l'n-1 connections...
                if (cco.m_ccoType == ECCoType.AlerT4)
                {
                    // Every connection held by the cco is flipped, not only the one the event
                    // refers to, because an AlerT4 cco is left with no alerting at this device.
                    foreach (CGenericConnection cn in cco.m_Connections)
                    {
                        cn.m_currentState = EConnectionState.Retrieved;
                    }

                    // La cco passe a cc_inactive car on est en alerting pour les autres postes, il n'y a plus de total alerting
                    // sur le poste interrogé.
                    cco.m_ccoState = ECCoState.CallInactive;

                }
                else
                {
                    // On met l'etat actuel a retrieved et on met a jour la table des cconnections
                    connection.m_currentState = EConnectionState.Retrieved;
                    // Connection and cco go by ref, so updateActiveInfo then works on whatever
                    // references updateCCo leaves behind; that is why the cco table is updated
                    // before the active info.
                    updateCCo(ref connection, ref cco);

                    // On met a jour l'info active
                    updateActiveInfo(ref cco, ref connection);
                }
            }

            // En tout cas on met a jour la connection passee en parametre.
            connection.m_currentReason = reason;
            // The whole genericCCos collection is sent, after the state changes above, so
            // listeners receive the updated state of every call on this device.
            sendGenericEvent(genericCCos);

            // A missing m_Users only writes a trace line; processing continues and the
            // notifications below are still sent.
            if (connection.m_Users == null)
            {
                ClTrace.WriteLine("Ref Problem");
            }

            // on le sonne seulement pour des teles
            if (m_DeviceType == EServiceDeviceType.Phone)
            {
                // The sound event carries the current ring tone; devices of any other type skip
                // it.
                CGenericSoundEvent ge = new CGenericSoundEvent(m_currentRingTone);
                sendGenericEvent(ge);
            }

            // In the AlerT4 case the supervision event reports the CallInactive state that was
            // just set on the cco.
            sendGenericSupervisionEvent(connection, cco.m_ccoState);
            if (this != null)
            {
                // Web clients are notified per connection, after the cco and supervision events.
                WebClientSendConnectionEvent(connection);
            }
            // m_lastState is updated only after every notification, so while they are sent it
            // still holds the state from before this event.
            connection.m_lastState = connection.m_currentState;
        }

        #endregion

        #region transferedEvent

        /// <summary>
        /// p1 variant: reads both old call ids as hex strings, ignores the whole event if either is
        /// the null call id, resolves and orders the generic connections, refreshes their m_cstaId
        /// strings and forwards everything to transferedEvent.
        /// </summary>
        public void onCSTAp1transferedEvent(CSTAp1V3.CSTA_transferred_event.TransferedEventInfo e)
        {
            CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID primaryOldCall = e.PrimaryOldCall;
            // The call part of the connection id is an ASN.1 octet string; its hex form is the id
            // that is logged and compared with Constant.NULL_CID.
            String primaryOldCallId = ((Asn1OctetStringType)primaryOldCall.call()).HexStringValue;
            if (!e.HasSecondaryOldCall())
            {
                // Without a secondary old call the trace shows null for it; the event is still
                // handled as a possible conference further down.
                ClTrace.WriteLine("({0}) => Une conference a ete demandee receptionne Transfered Event primaryOldCallId={1}, secondaryOldCallId={2}", m_Device, primaryOldCallId, null);
            }
            else
            {
                ClTrace.WriteLine("({0}) => Une conference a ete demandee receptionne Transfered Event primaryOldCallId={1}, secondaryOldCallId={2}", m_Device, primaryOldCallId, ((Asn1OctetStringType)((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)e.SecondaryOldCall).call()).HexStringValue);
            }

            // On rejette les connections bidons...
            if (primaryOldCallId.ToUpper() == Constant.NULL_CID)
            {
                // Returning here, before any lookup, means an event with the null primary call id
                // changes no connection or cco state.
                ClTrace.WriteLine("({0}) => CID=0, evenement ignore ...", m_Device, primaryOldCallId);
                return;
            }

            CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID secondaryOldCall = null;
            string secondaryOldCallId = null;
            // A null secondary call id also drops the whole event, not just the secondary part, so
            // nothing below runs.
            if (e.HasSecondaryOldCall())
            {
                secondaryOldCall = e.SecondaryOldCall;
                secondaryOldCallId = ((Asn1OctetStringType)((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)e.SecondaryOldCall).call()).HexStringValue;
                if (secondaryOldCallId.ToUpper() == Constant.NULL_CID)
                {
                    ClTrace.WriteLine("({0}) => Secondary old call CID=0, evenement ignore ...", m_Device, secondaryOldCallId);
                    return;
                }

            }

            // The primary is looked up with the one-argument getConnection overload, unlike the
            // XML handlers, which pass false.
            CGenericConnection genConnection1 = getConnection(primaryOldCall);
            CGenericConnection genConnection2 = null;
            
            //Les deux connections sont conservées même si l'on est pas en mode conférence forwardée
            if(secondaryOldCall == null)
            {
                // With a single old call only the CSTA identifier of that call is remapped from
                // the transferred connection list; genConnection2 stays null, so transferedEvent
                // takes the conference path only when this device is the transferring one.
                changeCSTAConnectionIDCall(primaryOldCall, (CSTAp1V3.CSTA_connection_states.ConnectionList)e.TransferredConnections);
            }
            else
            {

                // On recupere les connections generiques avec les cid...
                if (genConnection1.connectionChild != null)
                {
                    genConnection2 = getConnection(secondaryOldCall);
                }
                else
                {
                    genConnection2 = genConnection1;
                    genConnection1 = getConnection(secondaryOldCall);
                }
            }

            if (genConnection1 != null)
            {
                // Runs after changeCSTAConnectionIDCall, so the string reflects whatever CSTA id
                // is now stored under the connection's m_connectionId.
                genConnection1.m_cstaId = getConnectionIdToString((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)getCSTAConnectionID(genConnection1.m_connectionId));
            }

            if (genConnection2 != null)
            {
                genConnection2.m_cstaId = getConnectionIdToString((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)getCSTAConnectionID(genConnection2.m_connectionId));
            }

            // Device ids are converted from SubjectDeviceID, the transferred connection list
            // becomes the other party numbers and the CSTA cause becomes an EStateReason.
            transferedEvent(genConnection1,
            genConnection2,
            getDeviceIdentifier((CSTAp1V3.CSTA_device_identifiers.SubjectDeviceID)e.TransferringDevice),
            getDeviceIdentifier((CSTAp1V3.CSTA_device_identifiers.SubjectDeviceID)e.TransferredDevice),
            getOtherPartiesNumbers((CSTAp1V3.CSTA_connection_states.ConnectionList)e.TransferredConnections),
            getStateReason((CSTAp1V3.CSTA_connection_states.EventCause)e.Cause));
        }

        /// <summary>
        /// p2 variant: the same steps as the p1 handler, and each resolved connection also receives
        /// the event's correlator data, when present, and an event timestamp.
        /// </summary>
        public void onCSTAp2transferedEvent(CSTAp2V3.CSTA_transferred_event.TransferedEvent e)
        {
            CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID primaryOldCall = e.PrimaryOldCall;
            String primaryOldCallId = ((Asn1OctetStringType)primaryOldCall.call()).HexStringValue;
            if (!e.HasSecondaryOldCall())
            {
                ClTrace.WriteLine("({0}) => Une conference a ete demandee receptionne Transfered Event primaryOldCallId={1}, secondaryOldCallId={2}", m_Device, primaryOldCallId, null);
            }
            else
            {
                ClTrace.WriteLine("({0}) => Une conference a ete demandee receptionne Transfered Event primaryOldCallId={1}, secondaryOldCallId={2}", m_Device, primaryOldCallId, ((Asn1OctetStringType)((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)e.SecondaryOldCall).call()).HexStringValue);
            }

            // On rejette les connections bidons...
            if (primaryOldCallId.ToUpper() == Constant.NULL_CID)
            {
                ClTrace.WriteLine("({0}) => CID=0, evenement ignore ...", m_Device, primaryOldCallId);
                return;
            }

            CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID secondaryOldCall = null;
            string secondaryOldCallId = null;
            if (e.HasSecondaryOldCall())
            {
                secondaryOldCall = e.SecondaryOldCall;
                secondaryOldCallId = ((Asn1OctetStringType)((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)e.SecondaryOldCall).call()).HexStringValue;
                if (secondaryOldCallId.ToUpper() == Constant.NULL_CID)
                {
                    ClTrace.WriteLine("({0}) => Secondary old call CID=0, evenement ignore ...", m_Device, secondaryOldCallId);
                    return;
                }

            }

            CGenericConnection genConnection1 = getConnection(primaryOldCall);
            CGenericConnection genConnection2 = null;
			// Les deux connections sont conservées même si l'on est pas en mode conférence forwardée
			if (secondaryOldCall == null)
            {
                changeCSTAConnectionIDCall(primaryOldCall, (CSTAp2V3.CSTA_connection_states.ConnectionList)e.TransferredConnections);
            }
            else
            {

                // On recupere les connections generiques avec les cid...
                if (genConnection1.connectionChild != null)
                {
                    genConnection2 = getConnection(secondaryOldCall);
                }
                else
                {
                    genConnection2 = genConnection1;
                    genConnection1 = getConnection(secondaryOldCall);
                }
            }

            if (genConnection1 != null)
            {
                genConnection1.m_cstaId = getConnectionIdToString((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)getCSTAConnectionID(genConnection1.m_connectionId));
                // Correlator data is copied only when the event carries it; otherwise the
                // connection keeps what it already had.
                if (e.HasCorrelatorData())
                {
                    setCorrelatorData(genConnection1, e.CorrelatorData);
                }
                // The timestamp is set on every resolved connection, whether or not correlator
                // data was present.
                setEventTimeStamp(genConnection1);
            }

            if (genConnection2 != null)
            {
                genConnection2.m_cstaId = getConnectionIdToString((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)getCSTAConnectionID(genConnection2.m_connectionId));
                if (e.HasCorrelatorData())
                {
                    setCorrelatorData(genConnection2, e.CorrelatorData);
                }
                setEventTimeStamp(genConnection2);
            }

            transferedEvent(genConnection1,
            genConnection2,
            getDeviceIdentifier((CSTAp2V3.CSTA_device_identifiers.SubjectDeviceID)e.TransferringDevice),
            getDeviceIdentifier((CSTAp2V3.CSTA_device_identifiers.SubjectDeviceID)e.TransferredDevice),
            getOtherPartiesNumbers((CSTAp2V3.CSTA_connection_states.ConnectionList)e.TransferredConnections),
            getStateReason((CSTAp2V3.CSTA_connection_states.EventCause)e.Cause));
        }

        /// <summary>
        /// p3 variant: no null call id check; it handles a PBX-specific lookup order, and the trace
        /// is written after resolution so it shows the ids finally used.
        /// </summary>
        public void onCSTAp3transferedEvent(CSTAp3V3.CSTA_transferred_event.TransferredEvent e)
        {
            CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID primaryOldCall = e.PrimaryOldCall;
            CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID secondaryOldCall = null;
            string primaryOldCallId = null;
            string secondaryOldCallId = null;


            // A p3 ConnectionID is a choice: the call id comes from callID or from the callID
            // inside Both, and stays null when it is neither.
            if (primaryOldCall.IsCallID())
            {
                primaryOldCallId = ((Asn1OctetStringType)primaryOldCall.callID()).HexStringValue;
            }
            else if (primaryOldCall.IsBoth())
            {
                primaryOldCallId = ((Asn1OctetStringType)primaryOldCall.Both.callID()).HexStringValue;
            }

            if (e.HasSecondaryOldCall())
            {
                secondaryOldCall = e.SecondaryOldCall;
                if (secondaryOldCall.IsCallID())
                {
                    secondaryOldCallId = ((Asn1OctetStringType)secondaryOldCall.callID()).HexStringValue;
                }
                else if (secondaryOldCall.IsBoth())
                {
                    secondaryOldCallId = ((Asn1OctetStringType)secondaryOldCall.Both.callID()).HexStringValue;
                }
                // A secondary old call equal to the primary is treated as absent, so the event is
                // handled as a single connection.
                if(secondaryOldCall.Equals(primaryOldCall))
                {
                    secondaryOldCall = null;
                }
            }

			CGenericConnection genConnection1 = null;
            CGenericConnection genConnection2 = null;

            // Every PBX type except the one tested here looks up the primary with the one-argument
            // overload and keeps the secondary as reported.
            if (m_pbxType != EPbxType.Swisscom_CTI_One2)
			{
				genConnection1 = getConnection(primaryOldCall);
			}
            else
            {
                if (secondaryOldCall != null)
                {
                    // For the tested PBX type an unknown secondary is dropped, so it cannot reach
                    // the two-connection branch below.
                    genConnection2 = getConnection(secondaryOldCall, false);
                    if (genConnection2 == null)
                    {
                        secondaryOldCall = null;
                    }
                }

				genConnection1 = getConnection(primaryOldCall, false);
				// An unknown primary is replaced by the secondary, which becomes the only old
				// call. Example: primary A unknown, secondary B known, gives genConnection1 = B
				// and a single-connection transfer for B.
				if (genConnection1 == null)
				{
					genConnection1 = getConnection(secondaryOldCall, false);
                    primaryOldCallId = secondaryOldCallId;
                    primaryOldCall = secondaryOldCall;
                    secondaryOldCall = null;
				}
			}

            // Logged only after the substitutions above, so the trace shows the identifiers
            // actually used.
            if (secondaryOldCall == null)
            {
                ClTrace.WriteLine("({0}) => Une conference a ete demandee receptionne Transfered Event primaryOldCallId={1}, secondaryOldCallId={2}", m_Device, primaryOldCallId, null);
            }
            else
            {
                ClTrace.WriteLine("({0}) => Une conference a ete demandee receptionne Transfered Event primaryOldCallId={1}, secondaryOldCallId={2}", m_Device, primaryOldCallId, secondaryOldCallId);
            }

            // Same ordering rule as in the other handlers; no m_cstaId refresh or correlator data
            // is applied in this variant.
            if (secondaryOldCall == null)
            {
                changeCSTAConnectionIDCall(primaryOldCall, (CSTAp3V3.CSTA_connection_states.ConnectionList)e.TransferredConnections);
            }
            else
            {
                // On recupere les connections generiques avec les cid...
                if (genConnection1.connectionChild != null)
                {
                    genConnection2 = getConnection(secondaryOldCall);
                }
                else
                {
                    genConnection2 = genConnection1;
                    genConnection1 = getConnection(secondaryOldCall);
                }
            }

			transferedEvent(genConnection1,
				genConnection2,
				getDeviceIdentifier((CSTAp3V3.CSTA_device_identifiers.SubjectDeviceID)e.TransferringDevice),
				getDeviceIdentifier((CSTAp3V3.CSTA_device_identifiers.SubjectDeviceID)e.TransferredToDevice),
				getOtherPartiesNumbers((CSTAp3V3.CSTA_connection_states.ConnectionList)e.TransferredConnections),
				getStateReason((CSTAp3V3.CSTA_connection_states.EventCause)e.Cause));
		}

        /// <summary>
        /// XML Ed3 variant: call ids are plain strings under Choice.Sequence and are not checked
        /// against the null call id; the handler can swap the old calls and split a connection
        /// through its child.
        /// </summary>
        public void onCSTAp3transferedEvent(CSTAp3XMLEd3.Ed3.TransferedEvent e)
        {
            CSTAp3XMLEd3.Ed3.ConnectionID primaryOldCall = e.PrimaryOldCall;
            string primaryOldCallId = primaryOldCall.Choice.Sequence.CallID;

            if (!e.HasSecondaryOldCall())
            {
                ClTrace.WriteLine("({0}) => Une conference a ete demandee receptionne Transfered Event primaryOldCallId={1}, secondaryOldCallId={2}", m_Device, primaryOldCallId, null);
            }
            else
            {
                ClTrace.WriteLine("({0}) => Une conference a ete demandee receptionne Transfered Event primaryOldCallId={1}, secondaryOldCallId={2}", m_Device, primaryOldCallId, e.SecondaryOldCall.Choice.Sequence.CallID);
            }

            CSTAp3XMLEd3.Ed3.ConnectionID secondaryOldCall = null;
            if (e.HasSecondaryOldCall())
            {
                secondaryOldCall = e.SecondaryOldCall;
            }

            // tmpConnectionID remembers which old call is remapped when only one connection takes
            // part.
            CSTAp3XMLEd3.Ed3.ConnectionID tmpConnectionID = primaryOldCall;
            CGenericConnection genConnection1 = getConnection(primaryOldCall, false);

            // If the primary is unknown, the secondary is used first and the old primary becomes
            // the secondary; the next check then finds it unknown and takes the single-connection
            // path with the original secondary.
            if (genConnection1 == null)
            {
                genConnection1 = getConnection(secondaryOldCall, false);
                tmpConnectionID = secondaryOldCall;
                secondaryOldCall = primaryOldCall;
            }

            CGenericConnection genConnection2 = null;

            // The single-connection path is used when there is no secondary or when the secondary
            // does not resolve without the extra lookup argument.
            if (secondaryOldCall == null || getConnection(secondaryOldCall, false) == null)
            {
                changeCSTAConnectionIDCall(tmpConnectionID, (CSTAp3XMLEd3.Ed3.ConnectionList)e.TransferredConnections);
                ClTrace.WriteLine("({0}) =>  Transferred Event, Alone conection... (expected behavior!) firstConnection={1}, secondConnection={2}", m_Device, genConnection1?.m_connectionId ?? "", genConnection2?.m_connectionId ?? "");
            }
            else
            {
                // On recupere les connections generiques avec les cid...
                if (genConnection1.connectionChild != null)
                {
                    genConnection2 = getConnection(secondaryOldCall);

                    // Both ids resolving to the same generic connection means one connection holds
                    // both calls; the second connection is then taken from its connectionChild.
                    if (genConnection2 == genConnection1)
                    {
                        ClTrace.WriteLine("({0}) => Une conference a ete demandee receptionne Transfered Event primaryOldCallId={1}, secondaryOldCallId={2} et ou le premier double state est necessaire !;)", m_Device, primaryOldCallId, e.SecondaryOldCall.Choice.Sequence.CallID);
                        genConnection2 = getConnection(genConnection1.connectionChild);

                        ClTrace.WriteLine("({0}) => Nouvelle connection creee id0={1} id1={2} Sequence; A faire Cross ref ;(", m_Device, genConnection1.m_connectionId, genConnection2.m_connectionId);
                    }
                    else
                    {
                        // Two different connections were found, so the pair is passed on as it is.
                        ClTrace.WriteLine("({0}) =>  Transferred Event, Alone conection... (expected behavior!) firstConnection={1}, secondConnection={2}", m_Device, genConnection1?.m_connectionId ?? "", genConnection2?.m_connectionId ?? "");
                    }
                }
                else
                {
                    // Primary without a child: the two are swapped so the connection found from
                    // the secondary comes first.
                    genConnection2 = genConnection1;
                    genConnection1 = getConnection(secondaryOldCall);
                    ClTrace.WriteLine("({0}) =>  Transferred Event, connections inversees firstConnection={1}, secondConnection={2}", m_Device, genConnection1?.m_connectionId ?? "", genConnection2?.m_connectionId ?? "");
                }
            }

            // Device ids come from Choice.DeviceIdentifier of each SubjectDeviceID, and the cause
            // goes through the Ed3 reason mapping.
            transferedEvent(genConnection1,
            genConnection2,
            getDeviceIdentifier((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.SubjectDeviceID)e.TransferringDevice).Choice.DeviceIdentifier),
            getDeviceIdentifier((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.SubjectDeviceID)e.TransferredToDevice).Choice.DeviceIdentifier),
            getOtherPartiesNumbers(e.TransferredConnections),
            CSTAp3XMLEd3_getStateReason(e.Cause));
        }

        /// <summary>
        /// XML Ed4 variant: the same steps as the Ed3 handler with fewer trace lines; the Ed3
        /// reason mapping is also used for the Ed4 cause.
        /// </summary>
        public void onCSTAp3transferedEvent(CSTAp3XMLEd4.Ed4.TransferedEvent e)
        {
            CSTAp3XMLEd4.Ed4.ConnectionID primaryOldCall = e.PrimaryOldCall;
            string primaryOldCallId = primaryOldCall.Choice.Sequence.CallID;

            if (!e.HasSecondaryOldCall())
            {
                ClTrace.WriteLine("({0}) => Une conference a ete demandee receptionne Transfered Event primaryOldCallId={1}, secondaryOldCallId={2}", m_Device, primaryOldCallId, null);
            }
            else
            {
                ClTrace.WriteLine("({0}) => Une conference a ete demandee receptionne Transfered Event primaryOldCallId={1}, secondaryOldCallId={2}", m_Device, primaryOldCallId, e.SecondaryOldCall.Choice.Sequence.CallID);
            }

            CSTAp3XMLEd4.Ed4.ConnectionID secondaryOldCall = null;
            if (e.HasSecondaryOldCall())
            {
                secondaryOldCall = e.SecondaryOldCall;
            }

            CSTAp3XMLEd4.Ed4.ConnectionID tmpConnectionID = primaryOldCall;
            CGenericConnection genConnection1 = getConnection(primaryOldCall, false);

            if (genConnection1 == null)
            {
                genConnection1 = getConnection(secondaryOldCall, false);
                tmpConnectionID = secondaryOldCall;
                secondaryOldCall = primaryOldCall;
            }

            CGenericConnection genConnection2 = null;

            if (secondaryOldCall == null || getConnection(secondaryOldCall, false) == null)
            {
                // The Ed4 transferred connection list is passed without a cast to the Ed4 overload
                // of changeCSTAConnectionIDCall.
                changeCSTAConnectionIDCall(tmpConnectionID, e.TransferredConnections);
            }
            else
            {
                // On recupere les connections generiques avec les cid...
                if (genConnection1.connectionChild != null)
                {
                    genConnection2 = getConnection(secondaryOldCall);

                    if (genConnection2 == genConnection1)
                    {
                        ClTrace.WriteLine("({0}) => Une conference a ete demandee receptionne Transfered Event primaryOldCallId={1}, secondaryOldCallId={2} et ou le premier double state est necessaire !;)", m_Device, primaryOldCallId, e.SecondaryOldCall.Choice.Sequence.CallID);
                        genConnection2 = getConnection(genConnection1.connectionChild);

                        ClTrace.WriteLine("({0}) => Nouvelle connection creee id0={1} id1={2} Sequence; A faire Cross ref ;(", m_Device, genConnection1.m_connectionId, genConnection2.m_connectionId);
                    }
                }
                else
                {
                    genConnection2 = genConnection1;
                    genConnection1 = getConnection(secondaryOldCall);
                }
            }

            transferedEvent(genConnection1,
            genConnection2,
            getDeviceIdentifier((CSTAp3XMLEd4.Ed4.DeviceID)((CSTAp3XMLEd4.Ed4.SubjectDeviceID)e.TransferringDevice).Choice.DeviceIdentifier),
            getDeviceIdentifier((CSTAp3XMLEd4.Ed4.DeviceID)((CSTAp3XMLEd4.Ed4.SubjectDeviceID)e.TransferredToDevice).Choice.DeviceIdentifier),
            getOtherPartiesNumbers(e.TransferredConnections),
            CSTAp3XMLEd3_getStateReason(e.Cause));
        }

        /// <summary>
        /// A further Ed3 handler that applies the drop-and-promote lookup of the p3 PBX-specific
        /// path to XML events.
        /// </summary>
        public void onCSTAp3transferedEventBad(CSTAp3XMLEd3.Ed3.TransferedEvent e)
        {
            string primaryOldCallId = null;
            string secondaryOldCallId = null;

            CSTAp3XMLEd3.Ed3.ConnectionID primaryOldCall = e.PrimaryOldCall;
            // secondaryOldCall starts out equal to the primary, so with no secondary in the event
            // both lookups below use the primary's identifier.
            CSTAp3XMLEd3.Ed3.ConnectionID secondaryOldCall = e.PrimaryOldCall;

            primaryOldCallId = primaryOldCall.Choice.Sequence.CallID;
            if (e.HasSecondaryOldCall())
            {
                secondaryOldCall = e.SecondaryOldCall;
                // An explicit secondary equal to the primary is cleared, which leads to the
                // single-connection path.
                if(secondaryOldCall.Equals(primaryOldCall))
                {
                    secondaryOldCall = null;
                }
            }

            CGenericConnection genConnection1 = null;
			CGenericConnection genConnection2 = null;

			if (secondaryOldCall != null)
			{
				genConnection2 = getConnection(secondaryOldCall, false);
				// An unknown secondary is dropped before the primary is resolved.
				if (genConnection2 == null)
                {
                    secondaryOldCall = null;
                }
			}

			genConnection1 = getConnection(primaryOldCall, false);
			// An unknown primary is replaced by the secondary, which then becomes the only old
			// call.
			if (genConnection1 == null)
			{
                genConnection1 = getConnection(secondaryOldCall, false);
                primaryOldCallId = secondaryOldCallId;
				primaryOldCall = secondaryOldCall;
                secondaryOldCall = null;
			}

			if (secondaryOldCall == null)
            {
                ClTrace.WriteLine("({0}) => Une conference a ete demandee receptionne Transfered Event primaryOldCallId={1}, secondaryOldCallId={2}", m_Device, primaryOldCallId, null);
            }
            else
            {
                ClTrace.WriteLine("({0}) => Une conference a ete demandee receptionne Transfered Event primaryOldCallId={1}, secondaryOldCallId={2}", m_Device, primaryOldCallId, secondaryOldCallId);
            }

            if (secondaryOldCall == null)
            {
                changeCSTAConnectionIDCall(primaryOldCall, (CSTAp3XMLEd3.Ed3.ConnectionList)e.TransferredConnections);
            }
            else
            {
                // On recupere les connections generiques avec les cid...
                if (genConnection1.connectionChild != null)
                {
                    genConnection2 = getConnection(secondaryOldCall);
                }
                else
                {
                    genConnection2 = genConnection1;
                    genConnection1 = getConnection(secondaryOldCall);
                }
            }

            // Unlike the other XML handlers, the cause goes through getStateReason with an Ed3
            // EventCause cast.
            transferedEvent(genConnection1,
				genConnection2,
				getDeviceIdentifier((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.SubjectDeviceID)e.TransferringDevice).Choice.DeviceIdentifier),
				getDeviceIdentifier((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.SubjectDeviceID)e.TransferredToDevice).Choice.DeviceIdentifier),
				getOtherPartiesNumbers(e.TransferredConnections),
				getStateReason((CSTAp3XMLEd3.Ed3.EventCause)e.Cause));
		}

        /// <summary>
        /// Applies a transfer to the device's state. When this device did the transfer, or when two
        /// connections are given, both connections are marked Conferenced, notified and then
        /// removed together with any cco left in CallNull. Otherwise the single connection gets its
        /// other party and speaker roles updated and stays in place.
        /// </summary>
        private void transferedEvent(CGenericConnection primConnection, CGenericConnection secConnection, string transferringDevice, string transferredDevice, IList otherPartiesNumbers, EStateReason reason)
        {
            //  Recuperation de la cco
            CGenericCCo cco = getCco(primConnection);

            #region FORWARDED CONFERENCE
            //  Si le transfert est effectué depuis notre device :
            // Ou si les connections sont de type conferendes
            #region Conditions if

            ECCoType myCcoType = cco.m_ccoType;

            // Example: a single-connection transfer initiated by this device still takes this path
            // with secConnection null, while one initiated elsewhere goes to the transfer branch.
            if ((transferringDevice == m_Device) || (primConnection != null && secConnection != null))
            {
                // On met a jour la premiere connection
                primConnection.m_currentState = EConnectionState.Conferenced;
                primConnection.m_currentReason = reason;
                primConnection.m_currentSubState = EConnectionState.Initiated;

                // The order is connection info, then the cco table (passed by ref), then
                // setCurrentState, the same order used for the second connection.
                updateConnectionInfo(ref primConnection);
                updateCCo(ref primConnection, ref cco);
                primConnection.setCurrentState();

                // The type read before updateCCo is written back, so a type change made by
                // updateCCo is not kept for this cco.
                cco.m_ccoType = myCcoType;

                CGenericCCo cc = null;
                // On met a jour la seconde connection
                if (secConnection != null)
                {
                    // The second connection's cco may be the same object as the first one or a
                    // different one; both cases are handled at removal time.
                    cc = getCco(secConnection);

                    ECCoType myCcoType2 = cc.m_ccoType;

                    secConnection.m_currentState = EConnectionState.Conferenced;
                    secConnection.m_currentReason = reason;
                    secConnection.m_currentSubState = EConnectionState.Initiated;

                    updateConnectionInfo(ref secConnection);
                    updateCCo(ref secConnection, ref cc);
                    secConnection.setCurrentState();

                    // The original type of the second cco is restored in the same way.
                    cc.m_ccoType = myCcoType2;
                }

                sendGenericEvent(genericCCos);

                // on le sonne seulement pour des teles
                if (m_DeviceType == EServiceDeviceType.Phone)
                {
                    CGenericSoundEvent ge = new CGenericSoundEvent(m_currentRingTone);
                    sendGenericEvent(ge);
                }

                // m_lastState is brought up to date before the call log and web client updates of
                // each connection.
                primConnection.m_lastState = primConnection.m_currentState;
                updateConverssationCallLog(primConnection);
                if (this != null)
                {
                    WebClientSendConnectionEvent(primConnection);
                }

                if (secConnection != null)
                {
                    secConnection.m_lastState = secConnection.m_currentState;

                    updateConverssationCallLog(secConnection);
                    if (this != null)
                    {
                        WebClientSendConnectionEvent(secConnection);
                    }
                }

                // Supervision for the primary uses the primary cco state right after all
                // connection updates.
                sendGenericSupervisionEvent(primConnection, cco.m_ccoState);

                if (queueGuid != null)
                {
                    // Queue events go only to incoming connections not in Offered, and only when
                    // queueGuid is set.
                    if ((primConnection.m_connectionDirection == EConnectionDirection.Incoming) && (primConnection.m_currentState != EConnectionState.Offered))
                        sendGenericQueueEvent(primConnection);

                    if ((secConnection != null) && (secConnection.m_connectionDirection == EConnectionDirection.Incoming) && (secConnection.m_currentState != EConnectionState.Offered))
                        sendGenericQueueEvent(secConnection);
                }

                // On supprime la connections qui vient d'etre conferencee
                p_genericConnections.Remove(primConnection.m_connectionId);
                // Together with the Remove just above, the conferenced connection leaves both the
                // generic table and the CSTA id map, only after all its notifications were sent.
                removeCSTAConnectionID(primConnection.m_connectionId);

                // Si la cco ne vehicule plus d'etat on la supprime
                if (cco.m_ccoState == ECCoState.CallNull)
                {
                    // On supprime la cco
                    p_genericCCos.Remove(cco.m_ccoId);

                    // On la retire aussi de l'active
                    clearActiveInfo(cco);
                }

                if (secConnection != null)
                {
                    // The second connection's supervision event carries the state of the primary
                    // cco, not of its own cco.
                    sendGenericSupervisionEvent(secConnection, cco.m_ccoState);

                    // On supprime la connections qui vient d'etre conferencee
                    p_genericConnections.Remove(secConnection.m_connectionId);
                    removeCSTAConnectionID(secConnection.m_connectionId);

                    // Si la cco ne vehicule plus d'etat on la supprime
                    if ((cc != null) && (cc != cco))
                    {
                        // The second cco is removed only when it is a different object, so a
                        // shared cco is not removed twice. Example: both connections on cco X give
                        // one removal, done above.
                        if (cc.m_ccoState == ECCoState.CallNull)
                        {
                            // On supprime la cco
                            p_genericCCos.Remove(cc.m_ccoId);

                            //	On la retire aussi de l'active
                            clearActiveInfo(cc);
                        }
                    }
                }
            }
            else
            {
                #endregion

                #region TT
                // Traitement de la fonction transfert...
                primConnection.m_currentReason = reason;

                // otherParty stays null when the list has more than two numbers.
                string otherParty = null;

                // On met a jour la connection
                if (otherPartiesNumbers.Count == 2)
                {
                    // With two numbers the one that is not this device wins. Example:
                    // ["201","305"] on device 201 gives 305.
                    if (m_Device == (string)otherPartiesNumbers[0])
                        otherParty = (string)otherPartiesNumbers[1];
                    else
                        otherParty = (string)otherPartiesNumbers[0];
                }
                else if (otherPartiesNumbers.Count == 1)
                {
                    // A single number is taken as the other party even if it is this device.
                    otherParty = (string)otherPartiesNumbers[0];
                }
                else if (otherPartiesNumbers.Count == 0)
                {
                    // With an empty list the transferred device is used, unless the call was
                    // transferred to this device.
                    if (m_Device != transferredDevice)
                        otherParty = transferredDevice;
                }

                // updateConnectionInfo receives otherParty, which may be null in the cases above.
                updateConnectionInfo(ref primConnection, otherParty);

                // Speaker roles are set only when the transferring device is known.
                if (transferringDevice != null)
                {
                    // Si le poste a ete "retourné" à l'envoyeur, il s'agit du last redirected Speaker
                    if (m_Device == transferredDevice)
                    {
                        // A call transferred back to this device records the transferring device
                        // as last redirected speaker; any other target records it as forwarded
                        // speaker.
                        primConnection.setLastRedirectedSpeaker(
                            m_domainGuid,
                            primConnection.m_connectionDirection,
                            transferringDevice
                            );
                    }
                    else
                    {
                        primConnection.setForwardedSpeaker(
                            m_domainGuid,
                            primConnection.m_connectionDirection,
                            transferringDevice
                            );
                    }

                }

                // State is recomputed before the conversation speakers and the generic user are
                // refreshed, so both see the new state.
                primConnection.setCurrentState();
                updateConversationSpeakers(primConnection);

                // Creation de l'utilisateur generique
                primConnection.updateGenericUser();

                sendGenericEvent(genericCCos);

                // on le sonne seulement pour des teles
                if (m_DeviceType == EServiceDeviceType.Phone)
                {
                    CGenericSoundEvent ge = new CGenericSoundEvent(m_currentRingTone);
                    sendGenericEvent(ge);
                }

                sendGenericSupervisionEvent(primConnection, cco.m_ccoState);
                // Unlike the conference path, a queue event is sent here only when the incoming
                // connection is still Offered.
                if ((queueGuid != null) && (primConnection.m_connectionDirection == EConnectionDirection.Incoming) && (primConnection.m_currentState == EConnectionState.Offered))
                    sendGenericQueueEvent(primConnection);

                if (this != null)
                {
                    WebClientSendConnectionEvent(primConnection);
                }
                // The connection stays in the tables; only its last state is updated once
                // notifications are done.
                primConnection.m_lastState = primConnection.m_currentState;
                #endregion
            }
            #endregion
        }
        #endregion

        #endregion
    }
    #endregion
}
