/*
 * Handles conference and failed call events for one monitored device, as reported by five CSTA
 * variants: phase 1, phase 2, phase 3 ASN.1, and XML editions 3 and 4. Each public handler traces
 * the event's call identifiers and resolves them to the device's CGenericConnection objects
 * through getConnection. It turns device fields into identifier strings and the cause into an
 * EStateReason, then passes everything to a shared private method, conferencedEvent or
 * failedEvent. That shared method updates connection and CCo state and publishes it through
 * sendGenericEvent. The conference handlers call changeCSTAConnectionIDCall before the shared
 * step, and the phase 1 and 2 ones then refresh each connection's m_cstaId from
 * m_CSTAConnectionIDs.
 */
using System;
using System.Collections;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Logger;
using CSTAp1 = CSTAp1V3;
using CSTAp2 = CSTAp2V3;
using CSTAp3 = CSTAp3V3;
using CSTAp1Event = CSTAp1V3.CSTA_conferenced_event;
using CSTAp2Event = CSTAp2V3.CSTA_conferenced_event;
using CSTAp3XMLEd3Event = CSTAp3XMLEd3.Ed3.ConferencedEvent;
using CSTAp3XMLEd4Event = CSTAp3XMLEd4.Ed4.ConferencedEvent;

namespace Telvirex.TWS.Server.CTI
{
    /// <summary>
    /// classe DEVICE
    /// </summary>
    public partial class Device : CGenericDevice, IDevice
    {
        #region EVENTS

        #region CSTAp1 EVENT

        //============================================//
        public void onCSTAp1conferencedEvent(CSTAp1Event.ConferencedEventInfo e)
        {
            // Phase 1 conference: the primary old call is read unconditionally and the optional
            // secondary old call only when HasSecondaryOldCall is true, and both hex ids are
            // traced before any check.
            CSTAp1.CSTA_call_connection_identifiers.ConnectionID primCallId = e.PrimaryOldCall;
            string primCallIdHex = primCallId.call().HexStringValue;
            if (!e.HasSecondaryOldCall())
                ClTrace.WriteLine(names[1341], new object[] { base.m_Device, primCallIdHex, null });
            else
                ClTrace.WriteLine(names[1341], new object[] { base.m_Device, primCallIdHex, ((CSTAp1.CSTA_call_connection_identifiers.ConnectionID)e.SecondaryOldCall).call().HexStringValue });
            // A primary id whose upper-case hex equals names[252] is traced with its own message
            // and the event is dropped, so no lookup, id rewrite or state change happens.
            if (primCallIdHex.ToUpper() == names[252])
            {
                ClTrace.WriteLine(names[1347], new object[] { base.m_Device, primCallIdHex });
                return;
            }
            // secCallId stays null when there is no secondary old call, and that null later
            // selects the single-call branch.
            CSTAp1.CSTA_call_connection_identifiers.ConnectionID secCallId = null;
            string secCallIdHex = null;
            if (e.HasSecondaryOldCall())
            {
                secCallId = e.SecondaryOldCall;
                secCallIdHex = ((CSTAp1.CSTA_call_connection_identifiers.ConnectionID)e.SecondaryOldCall).call().HexStringValue;
                // Same early exit as for the primary id, applied to the secondary id before any
                // connection is resolved.
                if (secCallIdHex.ToUpper() == names[252])
                {
                    ClTrace.WriteLine(names[1349], new object[] { base.m_Device, secCallIdHex });
                    return;
                }
            }

            // Connections are resolved from the old call ids before changeCSTAConnectionIDCall is
            // given the conference connection list.
            CGenericConnection primConnection = getConnection(primCallId);
            CGenericConnection secConnection = null;

            if (secCallId != null)
            {
                // The primary old call's connection stays primary only if it has a
                // connectionChild; otherwise the two are swapped. Example: old calls A (no child)
                // and B give primConnection = connection of B and secConnection = connection of A.
                if (primConnection.connectionChild != null)
                {
                    secConnection = getConnection(secCallId);
                }
                else
                {
                    secConnection = primConnection;
                    primConnection = getConnection(secCallId);
                }

                // With two old calls, each one is passed to changeCSTAConnectionIDCall together
                // with the conference connections; with a single old call, only the primary one
                // is.
                changeCSTAConnectionIDCall(primCallId, e.ConferenceConnections);
                changeCSTAConnectionIDCall(secCallId, e.ConferenceConnections);
            }
            else
            {
                changeCSTAConnectionIDCall(primCallId, e.ConferenceConnections);
            }

            // After the rewrite, the m_CSTAConnectionIDs entry under the old hex key supplies the
            // call hex stored as m_cstaId. The guard skips a missing connection, an empty key or a
            // key not in the map, so in the single-call case secCallIdHex is null and nothing
            // happens.
            if (primConnection != null && !String.IsNullOrEmpty(primCallIdHex) && m_CSTAConnectionIDs.ContainsKey(primCallIdHex))
                primConnection.m_cstaId = ((CSTAp1.CSTA_call_connection_identifiers.ConnectionID)m_CSTAConnectionIDs[primCallIdHex]).call().HexStringValue;
            if (secConnection != null && !String.IsNullOrEmpty(secCallIdHex) && m_CSTAConnectionIDs.ContainsKey(secCallIdHex))
                secConnection.m_cstaId = ((CSTAp1.CSTA_call_connection_identifiers.ConnectionID)m_CSTAConnectionIDs[secCallIdHex]).call().HexStringValue;
            // Controller, added party, other parties and cause are reduced to strings, a list and
            // an EStateReason, so conferencedEvent needs no protocol types.
            conferencedEvent(primConnection, secConnection, getDeviceIdentifier(e.ConfController), getDeviceIdentifier(e.AddedParty), getOtherPartiesNumbers(e.ConferenceConnections), getStateReason(e.Cause));
        }

        #endregion CSTAp1 EVENT

        #region CSTAp2 EVENT

        //============================================//
        public void onCSTAp2conferencedEvent(CSTAp2Event.ConferencedEvent e)
        {
            // Phase 2 conference: same flow as phase 1 with phase 2 types and trace messages, plus
            // correlator data and a time stamp on each resolved connection before the shared step.
            CSTAp2.CSTA_call_connection_identifiers.ConnectionID primCallId = e.PrimaryOldCall;
            string primCallIdHex = primCallId.call().HexStringValue;
            if (!e.HasSecondaryOldCall())
                ClTrace.WriteLine(names[1553], new object[] { base.m_Device, primCallIdHex, null });
            else
                ClTrace.WriteLine(names[1553], new object[] { base.m_Device, primCallIdHex, ((CSTAp2.CSTA_call_connection_identifiers.ConnectionID)e.SecondaryOldCall).call().HexStringValue });
            if (primCallIdHex.ToUpper() == names[252])
            {
                ClTrace.WriteLine(names[1587], new object[] { base.m_Device, primCallIdHex });
                return;
            }
            CSTAp2.CSTA_call_connection_identifiers.ConnectionID secCallId = null;
            string secCallIdHex = null;
            if (e.HasSecondaryOldCall())
            {
                secCallId = e.SecondaryOldCall;
                secCallIdHex = ((CSTAp2.CSTA_call_connection_identifiers.ConnectionID)e.SecondaryOldCall).call().HexStringValue;
                if (secCallIdHex.ToUpper() == names[252])
                {
                    ClTrace.WriteLine(names[1625], new object[] { base.m_Device, secCallIdHex });
                    return;
                }
            }

            CGenericConnection primConnection = getConnection(primCallId);
            CGenericConnection secConnection = null;

            if (secCallId != null)
            {
                if (primConnection.connectionChild != null)
                {
                    secConnection = getConnection(secCallId);
                }
                else
                {
                    secConnection = primConnection;
                    primConnection = getConnection(secCallId);
                }

                changeCSTAConnectionIDCall(primCallId, e.ConferenceConnections);
                changeCSTAConnectionIDCall(secCallId, e.ConferenceConnections);
            }
            else
            {
                changeCSTAConnectionIDCall(primCallId, e.ConferenceConnections);
            }

            if (primConnection != null && !String.IsNullOrEmpty(primCallIdHex) && m_CSTAConnectionIDs.ContainsKey(primCallIdHex))
                primConnection.m_cstaId = ((CSTAp2.CSTA_call_connection_identifiers.ConnectionID)m_CSTAConnectionIDs[primCallIdHex]).call().HexStringValue;
            if (secConnection != null && !String.IsNullOrEmpty(secCallIdHex) && m_CSTAConnectionIDs.ContainsKey(secCallIdHex))
                secConnection.m_cstaId = ((CSTAp2.CSTA_call_connection_identifiers.ConnectionID)m_CSTAConnectionIDs[secCallIdHex]).call().HexStringValue;
            // Correlator data is optional in the event; when present it is copied onto every
            // connection that was resolved, and null connections are skipped.
            if (e.HasCorrelatorData())
            {
                if (primConnection != null)
                {
                    setCorrelatorData(primConnection, e.CorrelatorData);
                }
                if (secConnection != null)
                {
                    setCorrelatorData(secConnection, e.CorrelatorData);
                }
            }
            // Time stamps are set only on non-null connections, after the m_cstaId refresh and
            // before the state update.
            if(primConnection != null)
            {
                setEventTimeStamp(primConnection);
            }
            if (secConnection != null) 
            {
                setEventTimeStamp(secConnection);
            }
            conferencedEvent(primConnection, secConnection, getDeviceIdentifier(e.ConfController), getDeviceIdentifier(e.AddedParty), getOtherPartiesNumbers(e.ConferenceConnections), getStateReason(e.Cause));
        }

        #endregion CSTAp2 EVENT

        #region CSTAp3 EVENT

        //============================================//
        public void onCSTAp3conferencedEvent(CSTAp3.CSTA_conferenced_event.ConferencedEvent e)
        {
            // Phase 3 ASN.1 conference: ids come from callID(). Unlike phases 1 and 2, there is no
            // names[252] early exit and no m_cstaId refresh, but resolution, role swap and id
            // rewrite are the same.
            CSTAp3.CSTA_call_connection_identifiers.ConnectionID primCallId = e.PrimaryOldCall;
            string primCallIdHex = primCallId.callID().HexStringValue;
            if (!e.HasSecondaryOldCall())
                ClTrace.WriteLine(names[1764], new object[] { base.m_Device, primCallIdHex, null });
            else
                ClTrace.WriteLine(names[1764], new object[] { base.m_Device, primCallIdHex, ((CSTAp3.CSTA_call_connection_identifiers.ConnectionID)e.SecondaryOldCall).callID().HexStringValue });

            CSTAp3.CSTA_call_connection_identifiers.ConnectionID secCallId = null;
            if (e.HasSecondaryOldCall())
            {
                secCallId = e.SecondaryOldCall;
            }

            CGenericConnection primConnection = getConnection(primCallId);
            CGenericConnection secConnection = null;

            if (secCallId != null)
            {
                if (primConnection.connectionChild != null)
                {
                    secConnection = getConnection(secCallId);
                }
                else
                {
                    secConnection = primConnection;
                    primConnection = getConnection(secCallId);
                }

                changeCSTAConnectionIDCall(primCallId, e.ConferenceConnections);
                changeCSTAConnectionIDCall(secCallId, e.ConferenceConnections);
            }
            else
            {
                changeCSTAConnectionIDCall(primCallId, e.ConferenceConnections);
            }

            // In phase 3 the controller passed on is the event's ConferencingDevice.
            conferencedEvent(primConnection, secConnection, getDeviceIdentifier(e.ConferencingDevice), getDeviceIdentifier(e.AddedParty), getOtherPartiesNumbers(e.ConferenceConnections), getStateReason(e.Cause));
        }

        #endregion CSTAp3 EVENT

        #region CSTAp3 XMLEd3 EVENT

        //============================================//
        public void onCSTAp3conferencedEvent(CSTAp3XMLEd3Event e)
        {
            // XML edition 3: call ids are plain strings read from Choice.Sequence.CallID, and the
            // trace uses the same names[1764] message as phase 3.
            CSTAp3XMLEd3.Ed3.ConnectionID primCallId = e.PrimaryOldCall;
            string primCallIdHex = primCallId.Choice.Sequence.CallID;
            if (!e.HasSecondaryOldCall())
                ClTrace.WriteLine(names[1764], new object[] { base.m_Device, primCallIdHex, null });
            else
                ClTrace.WriteLine(names[1764], new object[] { base.m_Device, primCallIdHex, ((CSTAp3XMLEd3.Ed3.ConnectionID)e.SecondaryOldCall).Choice.Sequence.CallID });

            CSTAp3XMLEd3.Ed3.ConnectionID secCallId = null;
            if (e.HasSecondaryOldCall())
            {
                secCallId = e.SecondaryOldCall;
            }

            CGenericConnection primConnection = getConnection(primCallId);
            CGenericConnection secConnection = null;

            if (secCallId != null)
            {
                if (primConnection.connectionChild != null)
                {
                    secConnection = getConnection(secCallId);
                }
                else
                {
                    secConnection = primConnection;
                    primConnection = getConnection(secCallId);
                }

                changeCSTAConnectionIDCall(primCallId, e.ConferenceConnections);
                changeCSTAConnectionIDCall(secCallId, e.ConferenceConnections);
            }
            else
            {
                changeCSTAConnectionIDCall(primCallId, e.ConferenceConnections);
            }

            // Device identifiers are unwrapped from each field's Choice before conversion, and the
            // cause goes through CSTAp3XMLEd3_getStateReason.
            conferencedEvent(primConnection, secConnection, getDeviceIdentifier(e.ConferencingDevice.Choice.DeviceIdentifier), getDeviceIdentifier(e.AddedParty.Choice.DeviceIdentifier),
                                    getOtherPartiesNumbers(e.ConferenceConnections), CSTAp3XMLEd3_getStateReason(e.Cause));
        }

        #endregion CSTAp3 XMLEd3 EVENT

        #region CSTAp3 XMLEd4 EVENT

        //============================================//
        public void onCSTAp3conferencedEvent(CSTAp3XMLEd4Event e)
        {
            // XML edition 4 follows edition 3 step by step with Ed4 types, and its cause is also
            // converted by CSTAp3XMLEd3_getStateReason.
            CSTAp3XMLEd4.Ed4.ConnectionID primCallId = e.PrimaryOldCall;
            string primCallIdHex = primCallId.Choice.Sequence.CallID;
            if (!e.HasSecondaryOldCall())
                ClTrace.WriteLine(names[1764], new object[] { base.m_Device, primCallIdHex, null });
            else
                ClTrace.WriteLine(names[1764], new object[] { base.m_Device, primCallIdHex, ((CSTAp3XMLEd4.Ed4.ConnectionID)e.SecondaryOldCall).Choice.Sequence.CallID });

            CSTAp3XMLEd4.Ed4.ConnectionID secCallId = null;
            if (e.HasSecondaryOldCall())
            {
                secCallId = e.SecondaryOldCall;
            }

            CGenericConnection primConnection = getConnection(primCallId);
            CGenericConnection secConnection = null;

            if (secCallId != null)
            {
                if (primConnection.connectionChild != null)
                {
                    secConnection = getConnection(secCallId);
                }
                else
                {
                    secConnection = primConnection;
                    primConnection = getConnection(secCallId);
                }

                changeCSTAConnectionIDCall(primCallId, e.ConferenceConnections);
                changeCSTAConnectionIDCall(secCallId, e.ConferenceConnections);
            }
            else
            {
                changeCSTAConnectionIDCall(primCallId, e.ConferenceConnections);
            }

            conferencedEvent(primConnection, secConnection, getDeviceIdentifier(e.ConferencingDevice.Choice.DeviceIdentifier), getDeviceIdentifier(e.AddedParty.Choice.DeviceIdentifier),
                                     getOtherPartiesNumbers(e.ConferenceConnections), CSTAp3XMLEd3_getStateReason(e.Cause));
        }

        #endregion CSTAp3 XMLEd4 EVENT

        private void conferencedEvent(CGenericConnection primConnection, CGenericConnection secConnection, string confController,
                                                string addedParty, IList otherPartiesNumbers, EStateReason reason)
        {
            // conferencedEvent runs one of two paths. The controller path applies when this device
            // is the controller and two calls were merged; the participant path covers the other
            // cases.
            CGenericCCo cco = null;

            // ccoToUse is the primary connection's CCo. cco becomes the secondary connection's CCo
            // when there is one, otherwise both point to the same object, and the later cco !=
            // ccoToUse checks rely on that.
            CGenericCCo ccoToUse = cco = getCco(primConnection);
            if (secConnection != null)
            {
                cco = getCco(secConnection);
            }

            // Controller path: taken only when confController equals m_Device exactly and a
            // secondary connection exists.
            if (confController == base.m_Device && secConnection != null)
            {
                string ccoId = secConnection.m_connectionId;

                // First publish: both connections are marked CONNECTED with reason CONFERENCED and
                // a new CCallAction, both CCos are set NOT_ACTIVE, and the connections are saved
                // and sent. Receivers therefore see the separate calls close before the conference
                // appears.
                primConnection.m_currentState = EConnectionState.CONNECTED;
                secConnection.m_currentState = EConnectionState.CONNECTED;

                primConnection.m_currentReason = EStateReason.CONFERENCED;
                secConnection.m_currentReason = EStateReason.CONFERENCED;

                primConnection.m_callAction = new CCallAction();
                secConnection.m_callAction = new CCallAction();

                ccoToUse.m_ccoState = ECCoState.NOT_ACTIVE;
                if (cco != ccoToUse)
                {
                    cco.m_ccoState = ECCoState.NOT_ACTIVE;
                }

                CGenericConnection.save(primConnection);
                CGenericConnection.save(secConnection);
                base.sendGenericEvent(this.genericCCos);

                // The secondary CCo is removed from p_genericCCos only after the first send, so
                // that send still carries it as NOT_ACTIVE.
                if (cco != ccoToUse)
                {
                    p_genericCCos.Remove(cco.m_ccoId);
                }

                // Second publish: the surviving CCo becomes an ACTIVE CONFERENCE whose
                // m_Connections array holds exactly the two connections, both HELD, with the
                // primary at index 0 passed to updateActiveInfo.
                ccoToUse.m_ccoState = ECCoState.ACTIVE;
                ccoToUse.m_ccoType = ECCoType.CONFERENCE;

                primConnection.m_currentState = EConnectionState.HELD;
                secConnection.m_currentState = EConnectionState.HELD;

                ccoToUse.m_Connections = new CGenericConnection[2];

                ccoToUse.m_Connections[0] = primConnection;
                ccoToUse.m_Connections[1] = secConnection;

                updateActiveInfo(ref ccoToUse, ref ccoToUse.m_Connections[0]);
                base.sendGenericEvent(this.genericCCos);
            }
            else
            {
                // Participant path: only the primary connection changes, becoming PARTICIPATING
                // with the event's reason, while its CCo becomes an ACTIVE CONFERENCE.
                ccoToUse.m_ccoState = ECCoState.ACTIVE;
                ccoToUse.m_ccoType = ECCoType.CONFERENCE;
                primConnection.m_currentState = EConnectionState.PARTICIPATING;
                primConnection.m_currentReason = reason;

                string party1 = null;
                string party2 = null;

                // With a single number it is taken as party1 even if it equals m_Device. With
                // several numbers, entries equal to m_Device are skipped and the first two others
                // are kept. Example: [m_Device, "201", "202", "203"] gives party1 "201" and party2
                // "202". An empty list leaves both null.
                if (otherPartiesNumbers.Count == 1)
                {
                    party1 = (string)otherPartiesNumbers[0];
                }
                else if (otherPartiesNumbers.Count > 1)
                {
                    for (int i = 0; i < otherPartiesNumbers.Count; i++)
                    {
                        if ((string)otherPartiesNumbers[i] != base.m_Device)
                        {
                            if (party1 == null)
                            { party1 = (string)otherPartiesNumbers[i]; }
                            else if (party2 == null)
                            { party2 = (string)otherPartiesNumbers[i]; }
                        }

                        if (party1 != null && party2 != null)
                        { break; }
                    }
                }

                // Party info, current state, conversation speakers and generic user are all
                // updated before the send, so the published event carries them.
                updateConnectionInfo(ref primConnection, party1, party2);
                primConnection.setCurrentState();
                base.updateConversationSpeakers(primConnection);
                primConnection.updateGenericUser();

                base.sendGenericEvent(this.genericCCos);

                // A sound event with m_currentRingTone follows only for TELECOMSWITCHEXTENSION
                // devices.
                if (base.m_DeviceType == EServiceDeviceType.TELECOMSWITCHEXTENSION)
                {
                    CGenericSoundEvent s = new CGenericSoundEvent(m_currentRingTone);
                    base.sendGenericEvent(s);
                }

                // The supervision event gets the CCo state, then m_lastState records the state
                // just published for the next event.
                base.sendGenericSupervisionEvent(primConnection, ccoToUse.m_ccoState);
                primConnection.m_lastState = primConnection.m_currentState;
            }
        }

        #region CSTAp1 EVENT

        //============================================//
        public void onCSTAp1failedEvent(CSTAp1.CSTA_failed_event.FailedEventInfo e)
        {
            // Phase 1 failure: the failed connection's hex id is traced, and the same names[252]
            // check as in the conference handler drops the event.
            string callID = ((CSTAp1.CSTA_call_connection_identifiers.ConnectionID)e.FailedConnection).call().HexStringValue;
            ClTrace.WriteLine(names[1889], new object[] { base.m_Device, callID });
            if (callID.ToUpper() == names[252])
            {
                ClTrace.WriteLine(names[1974], new object[] { base.m_Device, callID });
                return;
            }

            // A null result from getConnection ends handling without any trace or state change.
            CGenericConnection conn = getConnection(e.FailedConnection, false);

            if (conn != null)
            {
                failedEvent(conn, getDeviceIdentifier(e.FailingDevice), getCalledDevice(e.CalledDevice), getStateReason(e.Cause));
            }
        }

        #endregion CSTAp1 EVENT

        #region CSTAp2 EVENT

        //============================================//
        public void onCSTAp2failedEvent(CSTAp2.CSTA_failed_event.FailedEvent e)
        {
            string callID = ((CSTAp2.CSTA_call_connection_identifiers.ConnectionID)e.FailedConnection).call().HexStringValue;
            ClTrace.WriteLine(names[2072], new object[] { base.m_Device, callID });
            if (callID.ToUpper() == names[252])
            {
                ClTrace.WriteLine(names[2160], new object[] { base.m_Device, callID });
                return;
            }

            CGenericConnection conn = getConnection(e.FailedConnection, false);

            if (conn != null)
            {
                // Phase 2 stamps the event time on the connection before failedEvent updates its
                // state.
                setEventTimeStamp(conn);
                failedEvent(conn, getDeviceIdentifier(e.FailingDevice), getCalledDevice(e.CalledDevice), getStateReason(e.Cause));
            }
        }

        #endregion CSTAp2 EVENT

        #region CSTAp3 EVENT

        //============================================//
        public void onCSTAp3failedEvent(CSTAp3.CSTA_failed_event.FailedEvent e)
        {
            string callID;
            // Phase 3 gets the call id through getCSTAp3ConnectionIdToString, and there is no
            // names[252] check.
            callID = getCSTAp3ConnectionIdToString(e.FailedConnection);

            ClTrace.WriteLine(names[2267], new object[] { base.m_Device, callID });
            CGenericConnection conn = getConnection(e.FailedConnection, false);
            // Détermination du device failed dans le cas d'un service call.
            String failingDeviceIdentifier = getDeviceIdentifier(e.FailingDevice);
            // An empty or null failing-device identifier is replaced by the calling device, so
            // failedEvent can still match it against m_Device.
            if (String.IsNullOrEmpty(failingDeviceIdentifier))
            {
                failingDeviceIdentifier = getCallingDevice(e.CallingDevice);
            }
            if (conn != null)
            {
                failedEvent(conn, failingDeviceIdentifier, getCalledDevice(e.CalledDevice), getStateReason(e.Cause));
            }
        }

        #endregion CSTAp3 EVENT

        #region CSTAp3 XMLEd EVENT

        //============================================//
        public void onCSTAp3failedEvent(CSTAp3XMLEd3.Ed3.FailedEvent e)
        {
            // For a GENERIC pbx type the event is ignored before any trace or lookup.
            if (base.m_pbxType == EPbxType.GENERIC) return; //// si pas de pbk prise en charge
            string callID;
            callID = getCSTAp3ConnectionIdToString(e.FailedConnection);
            ClTrace.WriteLine(names[2267], new object[] { base.m_Device, callID });
            CGenericConnection conn = getConnection(e.FailedConnection, false);
            if (conn != null)
            {
                failedEvent(conn, getDeviceIdentifier(e.FailingDevice.Choice.DeviceIdentifier), getCalledDevice(e.CalledDevice.Choice.DeviceIdentifier), CSTAp3XMLEd3_getStateReason(e.Cause));
            }
        }

        /// <summary>
        /// XML edition 4 failure mirrors edition 3 with Ed4 types, including the GENERIC early
        /// return and the edition 3 cause conversion.
        /// </summary>
        public void onCSTAp3failedEvent(CSTAp3XMLEd4.Ed4.FailedEvent e)
        {
            if (base.m_pbxType == EPbxType.GENERIC) return; //// si pas de pbk prise en charge
            string callID;
            callID = getCSTAp3ConnectionIdToString(e.FailedConnection);
            ClTrace.WriteLine(names[2267], new object[] { base.m_Device, callID });
            CGenericConnection conn = getConnection(e.FailedConnection, false);
            if (conn != null)
            {
                failedEvent(conn, getDeviceIdentifier(e.FailingDevice.Choice.DeviceIdentifier), getCalledDevice(e.CalledDevice.Choice.DeviceIdentifier), CSTAp3XMLEd3_getStateReason(e.Cause));
            }
        }

        #endregion CSTAp3 XMLEd EVENT

        private void failedEvent(CGenericConnection conn, String failedingDevice, String calledDevice, EStateReason reason)
        {
            // A connection without a CCo is left untouched, since the later steps need the CCo.
            CGenericCCo cco = getCco(conn, false);
            if (cco == null) return;
            // The called device is always recorded as the first party. The CCo is refreshed
            // through updateCCo only when this device is the failing one.
            if (base.m_Device == failedingDevice)
            {
                updateConnectionInfo(ref conn, calledDevice, null);
                updateCCo(ref conn, ref cco);
            }
            else
            {
                updateConnectionInfo(ref conn, calledDevice, null);
            }
            // The reason is set before setCurrentState derives the state. An UNAVAILABLE reason
            // then overrides the state to FAILED.
            conn.m_currentReason = reason;
            conn.setCurrentState();
            conn.updateGenericUser();
            if (conn.m_currentReason == EStateReason.UNAVAILABLE)
            {
                conn.m_currentState = EConnectionState.FAILED;
            }

            // On FREESWITCH and HELIOSWITCH the connection is restated as an OFFERED outbound
            // NEW_CALL and the CCo as ACTIVE, overriding any FAILED state set above.
            if (base.m_pbxType == EPbxType.FREESWITCH || base.m_pbxType == EPbxType.HELIOSWITCH)
            {
                conn.m_currentState = EConnectionState.OFFERED;
                conn.m_connectionDirection = EConnectionDirection.OUTBOUND;
                conn.m_eventReason = EEventReason.NEW_CALL;
                cco.m_ccoState = ECCoState.ACTIVE;
            }
            // The generic event is sent before updateActiveInfo runs, and m_lastState then takes
            // the state that was published.
            base.sendGenericEvent(this.genericCCos);
            updateActiveInfo(ref cco, ref conn);
            conn.m_lastState = conn.m_currentState;
            // On ASTERISK the failure is followed by connectionClearedEvent with INVALID_NUMBER,
            // whatever reason the event carried.
            if (base.m_pbxType == EPbxType.ASTERISK)
            {
                connectionClearedEvent(conn, failedingDevice, EStateReason.INVALID_NUMBER);
            }
        }

        #endregion EVENTS
    }
}
