using System;
using System.Linq;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Logger;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        /// <summary>The state reason of a phase I or II event cause given as its enumerated value.</summary>
        private EStateReason getStateReason(CSTAp1V3.CSTA_connection_states.EventCause cause)
        {
            return getStateReason((int)cause);
        }

        private EStateReason getStateReason(CSTAp2V3.CSTA_connection_states.EventCause cause)
        {
            return getStateReason((int)cause);
        }

        #region deliveredEvent

        public void onCSTAp1deliveredEvent(CSTAp1V3.CSTA_delivered_event.DeliveredEventInfo e)
        {
            // The hex call id is taken straight from the PDU and compared upper-cased, so
            // lower-case hex from the PBX still matches the invalid id.
            string connectionId = e.Connection.call().HexStringValue;
            ClTrace.WriteLine("Device {0}: CSTAp1 deliveredEvent call {1}", m_Device, connectionId);
            if (connectionId.ToUpper() == m_invalidCSTAID)
            {
                return;
            }

            // The cleared handlers pass false and test the result for null; here the result is
            // used directly.
            CGenericConnection connection = getConnection(e.Connection);
            // The stored CSTA id is refreshed from every delivered event, so the connection
            // follows the id the PBX uses now.
            connection.m_cstaId = getConnectionIdToString(e.Connection);

            // Each device field of the PDU is converted by its own helper before the shared
            // deliveredEvent handler receives plain values.
            deliveredEvent(connection, getDeviceIdentifier(e.AlertingDevice), getCallingDevice(e.CallingDevice),
                           getCalledDevice(e.CalledDevice), getRedirectionDevice(e.LastRedirectionDevice), getStateReason(e.Cause));
        }

        #endregion deliveredEvent

        #region originatedEvent

        public void onCSTAp3originatedEvent(CSTAp3V3.CSTA_originated_event.OriginatedEvent e)
        {
            string callId = getCSTAp3ConnectionIdToString(e.OriginatedConnection);
            ClTrace.WriteLine("Device {0}: CSTAp3 originatedEvent call {1}", m_Device, callId);
            // An originated event on the invalid call id is ignored before a connection is looked
            // up or changed.
            if (callId.ToUpper() == m_invalidCSTAID)
            {
                return;
            }

            CGenericConnection connection = getConnection(e.OriginatedConnection);
            connection.m_cstaId = getConnectionIdToString(e.OriginatedConnection);
            originatedEvent(connection, getCalledDevice(e.CalledDevice), getStateReason(e.Cause));
        }

        public void onCSTAp3originatedEvent(CSTAp3XMLEd3.Ed3.OriginatedEvent e)
        {
            string callId = getCSTAp3ConnectionIdToString(e.OriginatedConnection);
            ClTrace.WriteLine("Device {0}: CSTAp3Ed3 originatedEvent call {1}", m_Device, callId);

            CGenericConnection connection = getConnection(e.OriginatedConnection);
            connection.m_cstaId = getConnectionIdToString(e.OriginatedConnection);
            // Edition 3 wraps the called device in a choice; its DeviceIdentifier is unwrapped
            // first, and the cause goes through the edition 3 reason mapping.
            originatedEvent(connection, getCalledDevice(e.CalledDevice.Choice.DeviceIdentifier), CSTAp3XMLEd3_getStateReason(e.Cause));
        }

        public void onCSTAp3originatedEvent(CSTAp3XMLEd4.Ed4.OriginatedEvent e)
        {
            string callId = getCSTAp3ConnectionIdToString(e.OriginatedConnection);
            ClTrace.WriteLine("Device {0}: CSTAp3Ed4 originatedEvent call {1}", m_Device, callId);

            CGenericConnection connection = getConnection(e.OriginatedConnection);
            connection.m_cstaId = getConnectionIdToString(e.OriginatedConnection);
            // Edition 4 uses the same edition 3 cause mapping as edition 3.
            originatedEvent(connection, getCalledDevice(e.CalledDevice.Choice.DeviceIdentifier), CSTAp3XMLEd3_getStateReason(e.Cause));
        }

        /// <summary>
        /// The device's call goes out to the called device: the connection is the originator's, in its call (the one a service
        /// initiated event opened, a consultation or transfer included).
        /// </summary>
        private void originatedEvent(CGenericConnection connection, string calledDevice, EStateReason reason)
        {
            // The same lock as connectionClearedEvent, so an originated and a cleared event of
            // this device never change its connections at the same time.
            lock (p_genericConnections)
            {
                CGenericCCo cco = getCco(connection);

                connection.m_currentState = EConnectionState.ecsOriginator;
                connection.m_currentSubState = EConnectionState.ecsOriginator;
                connection.m_connectionDirection = EConnectionDirection.ecnOut;
                connection.m_currentReason = reason;
                // The queue id is copied only when the device serves a queue; otherwise the
                // connection keeps the value it had.
                if (queueGuid != null)
                {
                    connection.m_queueGuid = queueGuid;
                }

                // The called device is stored on the connection before the call log speakers are
                // set from it and before the call is updated from the connection.
                updateConnectionInfo(ref connection, calledDevice);
                connection.setCallingSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, m_Device);
                connection.setCalledSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, calledDevice);
                updateCCo(ref connection, ref cco);

                connection.setCurrentState();
                updateConversationSpeakers(connection);
                connection.updateGenericUser();
                // The active call is recomputed before sendGenericEvent, so the event carries the
                // call list as this event left it.
                getGenericActiveCco();
                sendGenericEvent(genericCCos);
                sendGenericSupervisionEvent(connection, cco.m_ccoState);
                updateActiveInfo(ref cco, ref connection);
                WebClientSendConnectionEvent(connection);

                // m_lastState is set only after every event has been sent, so during them it still
                // holds the state before this event.
                connection.m_lastState = connection.m_currentState;
            }
        }

        #endregion originatedEvent

        #region connectionClearedEvent

        public void onCSTAp1connectionClearedEvent(CSTAp1V3.CSTA_connection_cleared_event.ConnectionClearedEventInfo e)
        {
            ClTrace.WriteLine("Device {0}: CSTAp1 connectionClearedEvent call {1}", m_Device, e.DroppedConnection.call().HexStringValue);
            connectionClearedEvent(getConnection(e.DroppedConnection, false), getDeviceIdentifier(e.ReleasingDevice), getStateReason(e.Cause));
        }

        public void onCSTAp2connectionClearedEvent(CSTAp2V3.CSTA_connection_cleared_event.ConnectionClearedEvent e)
        {
            ClTrace.WriteLine("Device {0}: CSTAp2 connectionClearedEvent call {1}", m_Device, e.DroppedConnection.call().HexStringValue);
            // Passing false returns null for an unknown connection; the timestamp is set only on a
            // known one, and connectionClearedEvent returns at once on null.
            CGenericConnection connection = getConnection(e.DroppedConnection, false);
            if (connection != null)
            {
                setEventTimeStamp(connection);
            }

            connectionClearedEvent(connection, getDeviceIdentifier(e.ReleasingDevice), getStateReason(e.Cause));
        }

        public void onCSTAp3connectionClearedEvent(CSTAp3V3.CSTA_connection_cleared_event.ConnectionClearedEvent e)
        {
            ClTrace.WriteLine("Device {0}: CSTAp3 connectionClearedEvent call {1}", m_Device, getCSTAp3ConnectionIdToString(e.DroppedConnection));
            connectionClearedEvent(getConnection(e.DroppedConnection, false), getDeviceIdentifier(e.ReleasingDevice), getStateReason(e.Cause));
        }

        public void onCSTAp3connectionClearedEvent(CSTAp3XMLEd3.Ed3.ConnectionClearedEvent e)
        {
            ClTrace.WriteLine("Device {0}: CSTAp3Ed3 connectionClearedEvent call {1}", m_Device, getCSTAp3ConnectionIdToString(e.DroppedConnection));
            // Edition 3 and 4 unwrap the releasing device from its choice before it is compared
            // with the device's number.
            connectionClearedEvent(getConnection(e.DroppedConnection, false), getDeviceIdentifier(e.ReleasingDevice.Choice.DeviceIdentifier),
                                   CSTAp3XMLEd3_getStateReason(e.Cause));
        }

        public void onCSTAp3connectionClearedEvent(CSTAp3XMLEd4.Ed4.ConnectionClearedEvent e)
        {
            ClTrace.WriteLine("Device {0}: CSTAp3Ed4 connectionClearedEvent call {1}", m_Device, getCSTAp3ConnectionIdToString(e.DroppedConnection));
            connectionClearedEvent(getConnection(e.DroppedConnection, false), getDeviceIdentifier(e.ReleasingDevice.Choice.DeviceIdentifier),
                                   CSTAp3XMLEd3_getStateReason(e.Cause));
        }

        /// <summary>
        /// A party left the device's call. When the device itself left (or the releasing party is unknown, or the device's calls end
        /// with the other party's: auto clear, a queue), its connection ends: the call log is saved and the connection leaves its call.
        /// When another party left a conference, it leaves the conference; when the other party of a plain call left, the connection
        /// waits for the device to hang up.
        /// </summary>
        private void connectionClearedEvent(CGenericConnection connection, string releasingDevice, EStateReason reason)
        {
            // A cleared event for an unknown connection, or one whose call is not found, changes
            // nothing.
            if (connection == null)
            {
                return;
            }

            lock (p_genericConnections)
            {
                CGenericCCo cco = getCco(connection, false);
                if (cco == null)
                {
                    return;
                }

                ClTrace.WriteLine("Device {0}: connectionClearedEvent call {1} released by {2}", m_Device, connection.m_connectionId, releasingDevice);
                // For example, with device 201 a release by 305 counts as the other party; a
                // release by 201 or an empty releaser counts as the device itself.
                bool otherParty = !String.IsNullOrEmpty(releasingDevice) && releasingDevice != m_Device;
                connection.m_currentReason = reason;

                // When another party leaves a conference that still has more than one speaker,
                // only that speaker is removed; the device's connection stays connected and its
                // state and m_lastState are left unchanged.
                if (otherParty && cco.m_ccoType == ECCoType.CONFERENCE && connection.getSpeakersLength() > 1)
                {
                    connection.removeSpeaker(releasingDevice);
                    updateConversationSpeakers(connection);
                    connection.updateGenericUser();
                    getGenericActiveCco();
                    sendGenericEvent(genericCCos);
                    return;
                }

                // For example, if 305 hangs up a plain call of 201 with no auto clear and no
                // queue, the connection becomes OtherPartyDisconnected and stays in its call until
                // the device's own cleared event brings ecsNull.
                connection.m_currentState = otherParty && !m_autoClearedOnDisconnect && queueGuid == null
                    ? EConnectionState.ECS_OtherPartyDisconnected
                    : EConnectionState.ecsNull;
                connection.m_currentSubState = connection.m_currentState;
                // The connection is taken out of the delivered and held lists in both cases, so it
                // no longer counts as ringing or held.
                m_Delivered.Remove(connection);
                m_Held.Remove(connection);
                updateCCo(ref connection, ref cco);

                connection.setCurrentState();
                updateConversationSpeakers(connection);
                connection.updateGenericUser();
                getGenericActiveCco();
                sendGenericEvent(genericCCos);
                // Queue devices also report the end to the queue's listeners.
                if (queueGuid != null)
                {
                    sendGenericQueueEvent(connection);
                }

                sendGenericSupervisionEvent(connection, cco.m_ccoState);
                connection.m_lastState = connection.m_currentState;

                // Only an ended connection is saved to the call log and removed from its call; the
                // call itself is dropped, and its active info cleared, once it has no non-null
                // connection left.
                if (connection.m_currentState == EConnectionState.ecsNull)
                {
                    updateConverssationCallLog(connection);
                    removeCCoConnection(ref cco, ref connection);
                    if (!cco.m_Connections.Any(c => c != null))
                    {
                        p_genericCCos.Remove(cco.m_ccoId);
                        clearActiveInfo(cco);
                    }

                    // The active call and call list are sent again so clients see the connection,
                    // and perhaps the call, gone.
                    getGenericActiveCco();
                    sendGenericEvent(genericCCos);
                    // The web client gets null once the device has no connection left, and the
                    // ended connection otherwise.
                    WebClientSendConnectionEvent(p_genericConnections.Count == 0 ? null : connection);
                }
            }
        }

        /// <summary>The connection the PBX no longer knows ends at the device.</summary>
        public void RemoveConnection(string connectionId)
        {
            // The device is given as the releaser, so the connection takes the ecsNull path and
            // its log is saved.
            connectionClearedEvent(getConnection(connectionId, false), m_Device, EStateReason.ESR_Unknown);
            // These removals run even when connectionClearedEvent returned early because the
            // connection or its call was not found.
            p_genericConnections.Remove(connectionId);
            removeCSTAConnectionID(connectionId);
        }

        /// <summary>The connection of that device leaves the call; the call keeps the others.</summary>
        private void keepConnectionOnCCo(CGenericCCo cco, string device)
        {
            // The last connection whose first speaker has that raw number is taken; when none has
            // it, nothing changes.
            CGenericConnection left = cco.m_Connections.LastOrDefault(c => c != null && c.getSpeaker(0)?.m_rawUserNumber == device);
            if (left == null)
            {
                return;
            }

            // The array is rebuilt without that connection, so the call keeps only the others.
            cco.m_Connections = cco.m_Connections.Where(c => c != left).ToArray();
            foreach (CGenericConnection connection in cco.m_Connections.Where(c => c != null))
            {
                // Root and child links to the removed id are cleared, so no remaining connection
                // points to it.
                if (connection.connectionRoot == left.m_connectionId)
                {
                    connection.connectionRoot = null;
                }
                if (connection.connectionChild == left.m_connectionId)
                {
                    connection.connectionChild = null;
                }
            }

            // The connection also leaves the device's tables; unlike connectionClearedEvent, no
            // state change, call log or client event follows.
            p_genericConnections.Remove(left.m_connectionId);
            removeCSTAConnectionID(left.m_connectionId);
        }

        #endregion connectionClearedEvent
    }
}
