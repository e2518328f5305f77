/*
 * Turns CSTA delivered, queued and established events from several protocol variants into updates
 * of this device's call model. The variants are phase 1, 2 and 3 ASN.1, plus XML editions 3 and 4.
 * Each public handler reads the event's connection id, logs it and resolves a CGenericConnection
 * through getConnection. It then stamps m_cstaId and passes plain device-id strings to a shared
 * private handler: deliveredEvent, queuedEvent or establishedEvent. The shared handlers set state,
 * direction, speakers and call-log entries, update the CCo, and push generic, queue, supervision
 * and web-client events. When m_autoAnswerFrom is set, they queue OnAutoAnswer on the thread pool,
 * which may answer the call and then clears that setting.
 */
using Telvirex.TWS.GenericClass;
using CSTAp1V3.CSTA_device_identifiers;
using CSTAp2V3.CSTA_device_identifiers;
using CSTAp3V3.CSTA_device_identifiers;
using CSTAp3XMLEd3.Ed3;
using CSTAp3XMLEd4.Ed4;
using System.Collections.Generic;
using TWS_Constants;
using TWS_Logger;
using Unigone.Asn1RT.Type;
using Constants = TWS_Constants.Constants;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice, IGenericDevice
    {
        #region Events
        /// <summary>
        /// Phase 2 delivered event. The call id is read as an octet string and rendered as hex. If
        /// it matches Constants.NO_CONNECTION, the event is logged and dropped before any
        /// connection is looked up or created. The phase 3 handlers in this class make no such
        /// check.
        /// </summary>
        public void onCSTAp2deliveredEvent(CSTAp2V3.CSTA_delivered_event.DeliveredEvent e)
        {
            // The cast requires call() to return an Asn1OctetStringType; any other runtime type
            // throws InvalidCastException here.
            string connectionId = ((Asn1OctetStringType)e.Connection.call()).HexStringValue;
            TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_DELIVERED, m_Device, connectionId);
            // ToUpper lets a lower-case hex rendering still match the constant when the constant
            // is written in upper case.
            if (connectionId.ToUpper() == Constants.NO_CONNECTION)
            {
                TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_DELIVERED_NO_CONNECTION, m_Device, connectionId);
                return;
            }

            CGenericConnection connection = getConnection(e.Connection);
            // m_cstaId is overwritten on every event, so the connection keeps the id string from
            // the latest event that touched it.
            connection.m_cstaId = getConnectionIdToString(e.Connection);

            // Correlator data carried by the event is stored on the connection. Without it,
            // getCorrelatorData receives the connection by ref and so may replace the local
            // reference that is passed on below.
            if (e.HasCorrelatorData())
            {
                setCorrelatorData(connection, e.CorrelatorData);
            }
            else
            {
                getCorrelatorData(ref connection);
            }
            // The timestamp is set after correlator handling and before deliveredEvent runs, so
            // the shared handler and the events it sends work on a connection that already carries
            // it.
            setEventTimeStamp(connection);

            deliveredEvent(connection, getDeviceIdentifier(e.AlertingDevice), getCallingDevice(e.CallingDevice),
                               getCalledDevice(e.CalledDevice), getRedirectionDevice(e.LastRedirectionDevice), getStateReason(e.Cause));
        }

        /// <summary>
        /// Phase 3 ASN.1 delivered event. It has no NO_CONNECTION filter, no correlator handling
        /// and no timestamp, unlike the phase 2 handler.
        /// </summary>
        public void onCSTAp3deliveredEvent(CSTAp3V3.CSTA_delivered_event.DeliveredEvent e)
        {
            // Events whose Cause equals 4 are ignored entirely: nothing is logged and no
            // connection is looked up or created.
            if (e.Cause == 4)
            {
                return;
            }

            string connectionId = getCSTAp3ConnectionIdToString(e.Connection);
            TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_DELIVERED, m_Device, connectionId);

            // The alerting device may come back null or empty; the substitution below covers part
            // of that case.
            string alertingDeviceId = getDeviceIdentifier(e.AlertingDevice);
            if (System.String.IsNullOrEmpty(getDeviceIdentifier(e.AlertingDevice)))
            {
                // When no alerting device is given and LocalConnectionInfo equals 2, the monitored
                // device itself is used. deliveredEvent then finds m_Device == alertingDevice and
                // treats the call as inbound.
                if (e.LocalConnectionInfo == 2)
                {
                    alertingDeviceId = m_Device;
                }
            }

            CGenericConnection connection = getConnection(e.Connection);
            connection.m_cstaId = getConnectionIdToString(e.Connection);

            deliveredEvent(connection, alertingDeviceId, getCallingDevice(e.CallingDevice),
                               getCalledDevice(e.CalledDevice), getRedirectionDevice(e.LastRedirectionDevice), getStateReason(e.Cause));
        }

        /// <summary>
        /// XML edition 3 delivered event. Unlike the ASN.1 handlers, it holds a lock on the
        /// connection object while delegating. Since deliveredEvent then locks
        /// p_genericConnections, the lock order here is connection first, collection second.
        /// </summary>
        public void onCSTAp3deliveredEvent(CSTAp3XMLEd3.Ed3.DeliveredEvent e)
        {
            string connectionId = getCSTAp3ConnectionIdToString(e.Connection);
            TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_DELIVERED, m_Device, connectionId);

            CGenericConnection connection = getConnection(e.Connection);
            connection.m_cstaId = getConnectionIdToString(e.Connection);

            lock (connection)
            {
                // AlertingDevice, CallingDevice and CalledDevice are dereferenced through Choice
                // directly, so each must be present in the event.
                deliveredEvent(connection, getDeviceIdentifier(e.AlertingDevice.Choice.DeviceIdentifier), getCallingDevice(e.CallingDevice.Choice.DeviceIdentifier),
                                getCalledDevice(e.CalledDevice.Choice.DeviceIdentifier), getRedirectionDevice(e.LastRedirectionDevice), CSTAp3XMLEd3_getStateReason(e.Cause));
            }
        }

        /// <summary>
        /// XML edition 4 delivered event. It has the same flow and locking as the edition 3
        /// handler, and its Cause is also mapped through CSTAp3XMLEd3_getStateReason.
        /// </summary>
        public void onCSTAp3deliveredEvent(CSTAp3XMLEd4.Ed4.DeliveredEvent e)
        {
            string connectionId = getCSTAp3ConnectionIdToString(e.Connection);
            TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_DELIVERED, m_Device, connectionId);

            CGenericConnection connection = getConnection(e.Connection);
            connection.m_cstaId = getConnectionIdToString(e.Connection);

            lock (connection)
            {
                deliveredEvent(connection, getDeviceIdentifier(e.AlertingDevice.Choice.DeviceIdentifier), getCallingDevice(e.CallingDevice.Choice.DeviceIdentifier),
                                getCalledDevice(e.CalledDevice.Choice.DeviceIdentifier), getRedirectionDevice(e.LastRedirectionDevice), CSTAp3XMLEd3_getStateReason(e.Cause));
            }
        }

        /// <summary>
        /// Shared delivered logic. The whole update runs under the p_genericConnections lock.
        /// Connection state, m_Delivered and the CCo change together with respect to other code
        /// holding that lock. The call is inbound when the alerting device is this monitored
        /// device, and outbound otherwise.
        /// </summary>
        private void deliveredEvent(CGenericConnection connection, string alertingDevice, string callingDevice,
                                    string calledDevice, string lastRedirectionDevice, EStateReason reason)
        {
            lock (p_genericConnections)
            {
                // A null calling device becomes empty, so the comparisons and call-log setters
                // below always receive a non-null string.
                if (callingDevice == null)
                {
                    callingDevice = string.Empty;
                }

                CGenericCCo cco = this.getCco(connection);

                // For an ISAGENT PBX, a delivered event on a connection that is already RINGING
                // clears m_lcsDispatch. This test must run before the state is overwritten just
                // below.
                if (this.m_pbxType == EPbxType.ISAGENT)
                {
                    if (connection.m_currentState == EConnectionState.RINGING)
                    {
                        this.m_lcsDispatch = false;
                    }
                }

                // Both state and sub-state become RINGING, whereas queuedEvent leaves the
                // sub-state at QUEUED.
                connection.m_currentState = EConnectionState.RINGING;
                connection.m_currentSubState = EConnectionState.RINGING;

                // The queue guid is copied only when this device has one; otherwise the connection
                // keeps whatever value it already held.
                if (this.queueGuid != null)
                {
                    connection.m_queueGuid = this.queueGuid;
                }

                TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_DELIVERED_ALERTING_DEVICE_IS, this.m_Device, alertingDevice);

                // Example: with m_Device "1001" and alerting "1001", the call is INBOUND and the
                // remote party is the calling device. With alerting "1002", it is OUTBOUND and
                // "1002" becomes the remote party.
                if (this.m_Device == alertingDevice)
                {
                    connection.m_connectionDirection = TWS_Constants.EConnectionDirection.INBOUND;
                    this.updateConnectionInfo(ref connection, callingDevice, null);
                    
                    connection.setAltertingSpeakerCallLog(m_domainGuid,connection.m_connectionDirection, alertingDevice);
                    connection.setCallingSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, callingDevice);
                    connection.setCalledSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, calledDevice);
                    connection.setLastRedirectedSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, lastRedirectionDevice);

                    // A non-blank redirection device is recorded as the last redirected speaker.
                    if (!string.IsNullOrWhiteSpace(lastRedirectionDevice))
                    {
                        connection.setLastRedirectedSpeaker(this.m_domainGuid, connection.m_connectionDirection, lastRedirectionDevice);
                    }
                    // With no redirection device, a called device that differs from the alerting
                    // one is recorded instead. Example: a call dialled to 2000 that alerts at 1001
                    // records 2000. This test and the one above never both pass.
                    if (string.IsNullOrWhiteSpace(lastRedirectionDevice) && alertingDevice != calledDevice)
                    {
                        connection.setLastRedirectedSpeaker(this.m_domainGuid, connection.m_connectionDirection, calledDevice);
                    }

                    this.updateCCo(ref connection, ref cco);
                }
                else
                {
                    // Outbound branch: it runs the same speaker and call-log steps as the inbound
                    // branch, but with the alerting device as the remote party.
                    connection.m_connectionDirection = TWS_Constants.EConnectionDirection.OUTBOUND;
                    this.updateConnectionInfo(ref connection, alertingDevice, null);

                    connection.setAltertingSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, alertingDevice);
                    connection.setCallingSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, callingDevice);
                    connection.setCalledSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, calledDevice);
                    connection.setLastRedirectedSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, lastRedirectionDevice);

                    if (!string.IsNullOrWhiteSpace(lastRedirectionDevice))
                    {
                        connection.setLastRedirectedSpeaker(this.m_domainGuid, connection.m_connectionDirection, lastRedirectionDevice);
                    }
                    if (string.IsNullOrWhiteSpace(lastRedirectionDevice) && alertingDevice != calledDevice)
                    {
                        connection.setLastRedirectedSpeaker(this.m_domainGuid, connection.m_connectionDirection, calledDevice);
                    }

                    this.updateCCo(ref connection, ref cco);
                }
                // The called speaker is set only when the called device is non-empty and differs
                // from the alerting device, so a direct call to the ringing phone does not record
                // it twice.
                if (!string.IsNullOrEmpty(calledDevice) && calledDevice != alertingDevice)
                {
                    connection.setCalledSpeaker(this.m_domainGuid, connection.m_connectionDirection, calledDevice);
                }

                // A connection whose previous state was AUTO_ANSWERED is not added to m_Delivered.
                if (connection.m_lastState != EConnectionState.AUTO_ANSWERED)
                {
                    this.m_Delivered.Add(connection);
                }

                connection.m_currentReason = reason;
                // The reason becomes REDIRECTED whenever the redirection device is non-null, even
                // when it is empty. This differs from the IsNullOrWhiteSpace tests above.
                if (lastRedirectionDevice != null)
                {
                    connection.m_currentReason = EStateReason.REDIRECTED;
                }

                // State is applied, then speakers and user are refreshed and the active CCo is
                // recomputed, before the CCo list is sent. Clients therefore receive the
                // post-update view. queuedEvent skips the getGenericActiveCco step.
                connection.setCurrentState();
                this.updateConversationSpeakers(connection);
                connection.updateGenericUser();
                this.getGenericActiveCco();
                this.sendGenericEvent(this.genericCCos);

                // Speaker devices also get a sound event carrying the current ring tone.
                if (this.m_DeviceType == EServiceDeviceType.SPEAKER)
                {
                    CGenericSoundEvent soundEvent = new CGenericSoundEvent(m_currentRingTone);
                    this.sendGenericEvent(soundEvent);
                }

                if (this.queueGuid != null)
                {
                    this.sendGenericQueueEvent(connection);
                }

                // The supervision event carries the CCo state as it stands after updateCCo.
                this.sendGenericSupervisionEvent(connection, cco.m_ccoState);
                updateActiveInfo(ref cco, ref connection);

                if (this != null)
                {
                    this.WebClientSendConnectionEvent(connection);
                }

                // m_lastState is recorded last, so the next event on this connection compares
                // against this one, as the AUTO_ANSWERED test above does.
                connection.m_lastState = connection.m_currentState;
                TWS_Logger.CLogger.Info("[{0}] {1} / {2}", m_Device, m_autoAnswerFrom, cco.m_ccoState);

                // Auto answer is queued on the thread pool rather than run inline. Its sleep and
                // AnswerCall therefore run on a worker thread, while this handler continues and
                // releases the lock.
                if (m_autoAnswerFrom != null)
                {
                    AutoAnswerInfo autoAnswerInfo = new AutoAnswerInfo();
                    autoAnswerInfo.device = this;
                    autoAnswerInfo.cco = cco;
                    System.Threading.ThreadPool.QueueUserWorkItem(OnAutoAnswer, autoAnswerInfo);
                }
            }
        }

        /// <summary>
        /// Answers the alerting call when the auto-answer number matches, in this order: the first
        /// connection's id, then its last redirected user's number, then its first user's number.
        /// Each match clears m_autoAnswerFrom, waits m_waitBeforeAutoAnswer and answers by CCo id.
        /// The found flag stops a second answer.
        /// </summary>
        private void OnAutoAnswer(object o)
        {
            try
            {
                AutoAnswerInfo autoAnswerInfo = o as AutoAnswerInfo;
                Device device = autoAnswerInfo.device;
                CGenericCCo cco = autoAnswerInfo.cco;

                bool found = false;

                if (device != null && device.m_autoAnswerFrom != null && cco != null)
                {
                    TWS_Logger.CLogger.Info("[{0}] {1}", m_autoAnswerFrom, cco.m_ccoState);
                    // Only a CCo in ALERTING state whose first connection exists can be answered;
                    // any other state leaves the call alone.
                    if (cco.m_ccoState == ECCoState.ALERTING && cco.m_Connections != null && cco.m_Connections.Length > 0 && cco.m_Connections[0] != null)
                    {
                        TWS_Logger.CLogger.Info("[Auto answer] Check user connection");
                        if (cco.m_Connections[0].m_connectionId == m_autoAnswerFrom)
                        {
                            device.m_autoAnswerFrom = null;
                            System.Threading.Thread.Sleep(device.m_waitBeforeAutoAnswer);
                            device.AnswerCall(cco.m_ccoId);
                            found = true;
                        }
                        if (cco.m_Connections[0].genericLastRedirectedUser != null && !found && cco.m_Connections[0].genericLastRedirectedUser.m_internalPublicUserNumber == m_autoAnswerFrom)
                        {
                            device.m_autoAnswerFrom = null;
                            System.Threading.Thread.Sleep(device.m_waitBeforeAutoAnswer);
                            device.AnswerCall(cco.m_ccoId);
                            found = true;
                        }
                        if (cco.m_Connections[0].m_Users != null && cco.m_Connections[0].m_Users[0] != null && !found && cco.m_Connections[0].m_Users[0].m_internalPublicUserNumber == device.m_autoAnswerFrom)
                        {
                            device.m_autoAnswerFrom = null;
                            System.Threading.Thread.Sleep(device.m_waitBeforeAutoAnswer);
                            device.AnswerCall(cco.m_ccoId);
                            found = true;
                        }
                    }
                }

                // The setting is cleared whether or not a match was found, so auto answer applies
                // to one delivered or queued event only.
                device.m_autoAnswerFrom = null;
            }
            catch (System.Exception ex)
            {
                // Any exception is logged with its message only and is not rethrown, so the worker
                // thread ends quietly.
                TWS_Logger.CLogger.Error("[{0}] {1}", m_Device, ex.Message);
            }
        }
        
        /// <summary>
        /// Phase 1 queued event. It applies the NO_CONNECTION filter but does no correlator or
        /// timestamp handling, unlike the phase 2 queued handler.
        /// </summary>
        public void onCSTAp1queuedEvent(CSTAp1V3.CSTA_queued_event.QueuedEventInfo e)
        {
            string queuedConnection = ((Asn1OctetStringType)e.QueuedConnection.call()).HexStringValue;
            TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_QUEUED, m_Device, queuedConnection);

            if (queuedConnection.ToUpper() == Constants.NO_CONNECTION)
            {
                TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_QUEUED_NO_CONNECTION, m_Device, queuedConnection);
                return;
            }

            CGenericConnection connection = getConnection(e.QueuedConnection);
            connection.m_cstaId = getConnectionIdToString(e.QueuedConnection);

            // The queue identifier takes the place of the alerting device, and queuedEvent
            // compares it with m_Device.
            queuedEvent(connection, getDeviceIdentifier(e.Queue), getCallingDevice(e.CallingDevice),
                            getCalledDevice(e.CalledDevice), getRedirectionDevice(e.LastRedirectionDevice), getStateReason(e.Cause));
        }

        /// <summary>
        /// Phase 2 queued event. It applies the NO_CONNECTION filter, stores or fetches correlator
        /// data and sets the timestamp in the same order as the phase 2 delivered handler.
        /// </summary>
        public void onCSTAp2queuedEvent(CSTAp2V3.CSTA_queued_event.QueuedEvent e)
        {
            string queuedConnection = ((Asn1OctetStringType)e.QueuedConnection.call()).HexStringValue;
            TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_QUEUED, m_Device, queuedConnection);

            if (queuedConnection.ToUpper() == Constants.NO_CONNECTION)
            {
                TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_QUEUED_NO_CONNECTION, m_Device, queuedConnection);
                return;
            }

            CGenericConnection connection = getConnection(e.QueuedConnection);
            connection.m_cstaId = getConnectionIdToString(e.QueuedConnection);

            if (e.HasCorrelatorData())
            {
                setCorrelatorData(connection, e.CorrelatorData);
            }
            else
            {
                getCorrelatorData(ref connection);
            }
            setEventTimeStamp(connection);

            queuedEvent(connection, getDeviceIdentifier(e.Queue), getCallingDevice(e.CallingDevice),
                            getCalledDevice(e.CalledDevice), getRedirectionDevice(e.LastRedirectionDevice), getStateReason(e.Cause));
        }

        /// <summary>
        /// Phase 3 ASN.1 queued event. It has no NO_CONNECTION filter and, unlike the phase 3
        /// delivered handler, drops no event on any Cause value.
        /// </summary>
        public void onCSTAp3queuedEvent(CSTAp3V3.CSTA_queued_event.QueuedEvent e)
        {
            string queuedConnection = getCSTAp3ConnectionIdToString(e.QueuedConnection);
            TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_QUEUED, m_Device, queuedConnection);

            CGenericConnection connection = getConnection(e.QueuedConnection);
            connection.m_cstaId = getConnectionIdToString(e.QueuedConnection);
            queuedEvent(connection, getDeviceIdentifier(e.Queue), getCallingDevice(e.CallingDevice),
                            getCalledDevice(e.CalledDevice), getRedirectionDevice(e.LastRedirectionDevice), getStateReason(e.Cause));
        }

        /// <summary>
        /// XML edition 3 queued event. Unlike the XML delivered handlers, it takes no lock on the
        /// connection, and queuedEvent takes no lock either.
        /// </summary>
        public void onCSTAp3queuedEvent(CSTAp3XMLEd3.Ed3.QueuedEvent e)
        {
            string queuedConnection = getCSTAp3ConnectionIdToString(e.QueuedConnection);
            TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_QUEUED, m_Device, queuedConnection);

            CGenericConnection connection = getConnection(e.QueuedConnection);
            connection.m_cstaId = getConnectionIdToString(e.QueuedConnection);

            // Queue, CallingDevice and CalledDevice are dereferenced through Choice directly, so
            // each must be present in the event.
            queuedEvent(connection, getDeviceIdentifier(e.Queue.Choice.DeviceIdentifier), getCallingDevice(e.CallingDevice.Choice.DeviceIdentifier),
                            getCalledDevice(e.CalledDevice.Choice.DeviceIdentifier), getRedirectionDevice(e.LastRedirectionDevice), CSTAp3XMLEd3_getStateReason(e.Cause));
        }

        /// <summary>
        /// XML edition 4 queued event, with the same flow as edition 3 and the same edition 3
        /// reason mapping.
        /// </summary>
        public void onCSTAp3queuedEvent(CSTAp3XMLEd4.Ed4.QueuedEvent e)
        {
            string queuedConnection = getCSTAp3ConnectionIdToString(e.QueuedConnection);
            TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_QUEUED, m_Device, queuedConnection);

            CGenericConnection connection = getConnection(e.QueuedConnection);
            connection.m_cstaId = getConnectionIdToString(e.QueuedConnection);

            queuedEvent(connection, getDeviceIdentifier(e.Queue.Choice.DeviceIdentifier), getCallingDevice(e.CallingDevice.Choice.DeviceIdentifier),
                            getCalledDevice(e.CalledDevice.Choice.DeviceIdentifier), getRedirectionDevice(e.LastRedirectionDevice), CSTAp3XMLEd3_getStateReason(e.Cause));
        }

        /// <summary>
        /// Shared queued logic. It takes no p_genericConnections lock, and the call is always
        /// inbound. The remote party is the calling device when this device is the queue; otherwise
        /// it is the queue itself.
        /// </summary>
        private void queuedEvent(CGenericConnection connection, string queue, string callingDevice,
                                string calledDevice, string lastRedirectionDevice, EStateReason reason)
        {
            if (callingDevice == null)
            {
                callingDevice = string.Empty;
            }

            CGenericCCo cco = this.getCco(connection);

            //Etat virtuel correspondant à la mise en queue
            connection.m_currentState = EConnectionState.QUEUED;
            //Etat réel de la communication
            connection.m_currentState = EConnectionState.RINGING;

            // After the two assignments above, m_currentState is RINGING; only the sub-state keeps
            // the QUEUED marker.
            connection.m_currentSubState = EConnectionState.QUEUED;

            if (this.queueGuid != null)
            {
                connection.m_queueGuid = this.queueGuid;
            }

            // When this device is the queue, the redirection is recorded as the last redirected
            // speaker and the CCo is updated. In the other branch, it is recorded as a forwarded
            // speaker and updateCCo is not called.
            if (this.m_Device == queue)
            {
                connection.m_connectionDirection = TWS_Constants.EConnectionDirection.INBOUND;
                this.updateConnectionInfo(ref connection, callingDevice, null);

                // Here the redirection speaker is set before the call-log entries, the reverse of
                // the order used in deliveredEvent.
                if (lastRedirectionDevice != null && lastRedirectionDevice != string.Empty)
                {
                    connection.setLastRedirectedSpeaker(this.m_domainGuid, connection.m_connectionDirection, lastRedirectionDevice);
                }

                connection.setAltertingSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, queue);
                connection.setCallingSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, callingDevice);
                connection.setCalledSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, calledDevice);
                connection.setLastRedirectedSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, lastRedirectionDevice);

                this.updateCCo(ref connection, ref cco);
            }
            else
            {
                connection.m_currentState = EConnectionState.RINGING;
                connection.m_connectionDirection = TWS_Constants.EConnectionDirection.INBOUND;
                this.updateConnectionInfo(ref connection, queue, null);

                if (lastRedirectionDevice != null && lastRedirectionDevice != string.Empty)
                {
                    connection.setForwardedSpeaker(this.m_domainGuid, connection.m_connectionDirection, lastRedirectionDevice);
                }

                connection.setAltertingSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, queue);
                connection.setCallingSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, callingDevice);
                connection.setCalledSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, calledDevice);
                connection.setLastRedirectedSpeakerCallLog(m_domainGuid, connection.m_connectionDirection, lastRedirectionDevice);
            }

            // The same AUTO_ANSWERED exclusion from m_Delivered applies as in deliveredEvent.
            if (connection.m_lastState != EConnectionState.AUTO_ANSWERED)
            {
                this.m_Delivered.Add(connection);
            }

            // The event's reason is kept as given; unlike deliveredEvent, a redirection device
            // does not turn it into REDIRECTED.
            connection.m_currentReason = reason;
            connection.setCurrentState();
            this.updateConversationSpeakers(connection);
            connection.updateGenericUser();
            this.sendGenericEvent(this.genericCCos);

            if (this.m_DeviceType == EServiceDeviceType.SPEAKER)
            {
                CGenericSoundEvent soundEvent = new CGenericSoundEvent(m_currentRingTone);
                this.sendGenericEvent(soundEvent);
            }

            if (this.queueGuid != null)
            {
                this.sendGenericQueueEvent(connection);
            }

            // In the branch where this device is not the queue, cco has not passed through
            // updateCCo, so its state is the one getCco returned.
            this.sendGenericSupervisionEvent(connection, cco.m_ccoState);

            if (this != null)
            {
                this.WebClientSendConnectionEvent(connection);
            }

            connection.m_lastState = connection.m_currentState;
            TWS_Logger.CLogger.Info("[{0}] {1} / {2}", m_Device, m_autoAnswerFrom, cco.m_ccoState);

            // Auto answer is scheduled exactly as in deliveredEvent.
            if (m_autoAnswerFrom != null)
            {
                AutoAnswerInfo autoAnswerInfo = new AutoAnswerInfo();
                autoAnswerInfo.device = this;
                autoAnswerInfo.cco = cco;
                System.Threading.ThreadPool.QueueUserWorkItem(OnAutoAnswer, autoAnswerInfo);
            }
        }

        /// <summary>
        /// Phase 1 established event. It applies the NO_CONNECTION filter and then hands the
        /// answering device to establishedEvent, with no correlator or timestamp handling.
        /// </summary>
        public void onCSTAp1establishedEvent(CSTAp1V3.CSTA_established_event.EstablishedEventInfo e)
        {
            string establishedConnection = ((Asn1OctetStringType)e.EstablishedConnection.call()).HexStringValue;
            TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_ESTABLISHED, m_Device, establishedConnection);

            if (establishedConnection.ToUpper() == Constants.NO_CONNECTION)
            {
                TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_ESTABLISHED_NO, m_Device, establishedConnection);
                return;
            }

            CGenericConnection connection = getConnection(e.EstablishedConnection);
            connection.m_cstaId = getConnectionIdToString(e.EstablishedConnection);

            establishedEvent(connection, getDeviceIdentifier(e.AnsweringDevice), getCallingDevice(e.CallingDevice),
                            getCalledDevice(e.CalledDevice), getRedirectionDevice(e.LastRedirectionDevice), getStateReason(e.Cause));
        }

        /// <summary>
        /// Phase 2 established event. Correlator data is stored only when present, with no
        /// getCorrelatorData fallback, unlike the phase 2 delivered and queued handlers. The
        /// timestamp is always set.
        /// </summary>
        public void onCSTAp2establishedEvent(CSTAp2V3.CSTA_established_event.EstablishedEvent e)
        {
            string establishedConnection = ((Asn1OctetStringType)e.EstablishedConnection.call()).HexStringValue;
            TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_ESTABLISHED, m_Device, establishedConnection);

            if (establishedConnection.ToUpper() == Constants.NO_CONNECTION)
            {
                TWS_Logger.ClTrace.WriteLine(Language.CTI_EVENT_ESTABLISHED_NO, m_Device, establishedConnection);
                return;
            }

            CGenericConnection connection = getConnection(e.EstablishedConnection);
            connection.m_cstaId = getConnectionIdToString(e.EstablishedConnection);
            if (e.HasCorrelatorData())
            {
                setCorrelatorData(connection, e.CorrelatorData);
            }
            setEventTimeStamp(connection);

            establishedEvent(connection, getDeviceIdentifier(e.AnsweringDevice), getCallingDevice(e.CallingDevice),
                                getCalledDevice(e.CalledDevice), getRedirectionDevice(e.LastRedirectionDevice), getStateReason(e.Cause));
        }
        #endregion Events
    }
}
