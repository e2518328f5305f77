/*
 * Builds CSTA request messages for one monitored device and sends them through m_provider: parking
 * a call, dialing a facility, taking a snapshot of the device's calls, and querying or changing an
 * agent's state. The public entry points lock the Device instance and switch on m_ProtocolSubType
 * to pick a protocol-specific private builder; a subtype with no case sends nothing and returns
 * the default result. Each builder fills an argument object, then, while holding the m_provider
 * lock, puts the opcode and argument on the device's reused PDU, sends it, stores the invoke id in
 * m_currentInvId and traces the PDU. Every builder except the park request registers that invoke
 * id with the generic monitor and blocks in waitResponseEvent; the snapshot methods then read the
 * reply back from the monitor. Exceptions are logged and turned into an error code, -1 or an empty
 * list rather than rethrown.
 */
using Telvirex.TWS.GenericClass;
using System;
using System.Collections.Generic;

using TWS_Constants;
using TWS_Logger;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice, IGenericDevice
    {
        /// <summary>
        /// Envoi la requête de mise en attente d'un appel
        /// </summary>
        /// <param name="connection">Appel en cours</param>
        /// <returns>code d'erreur</returns>
        public EError CSTAp2ParkCall(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID connection, string szTo)
        {
            // eRet stays Normal unless an exception is thrown, so a send that returns -1 is only
            // traced and still reports Normal.
            EError eRet = EError.Normal;
            try
            {
                ClTrace.WriteLine(Language.Get(347), m_Device);

                // CallToPark takes the caller's existing connection and ParkTo takes szTo as a
                // plain dialing number.
                CSTAp2V3.CSTA_park_call.ParkCallArgument UParkCall = new CSTAp2V3.CSTA_park_call.ParkCallArgument();
                UParkCall.CallToPark.SetValue(connection);
                UParkCall.ParkTo.DeviceIdentifier.DeviceIdentifier.DialingNumber = szTo;

                // The m_provider lock keeps opcode, argument, send and the m_currentInvId update
                // together, so another caller locking the same provider cannot replace the PDU
                // contents between encoding and sending.
                lock (m_provider)
                {
                    // Codage des arguments
                    m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_park_call.parkCall_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = UParkCall;

                    // Envoi du message
                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
                    // A t on envoyé qq chose ?
                    m_currentAction = EDeviceAction.ParkCall;
                    // The first trace is written after every send; the second is added only when
                    // SendPDU returned -1.
                    DevicePrintPdu(m_cstap2pdu, Language.Get(220));
                    // This request is neither registered with the monitor nor waited on, so the
                    // method returns as soon as the PDU has been handed to the provider.
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, Language.Get(221));
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while building or sending is logged and reported as
                // ExceptionGenerique.
                CLogger.Error(e, true);
                eRet = EError.ExceptionGenerique;
            }
            return eRet;
        }


        /// <summary>
        /// Send the facility to the device
        /// </summary>
        /// <param name="szArg">Argument for the device, like phone number or endpoint reference</param>
        public override EError SendFacility(String prefix, String szArg)
        {
            // A protocol subtype with no matching case below leaves eRet at Normal and sends
            // nothing.
            EError eRet = EError.Normal;

            ClTrace.WriteLine(Language.Get(348), m_Device, prefix, szArg);

            // Locking the device serializes public operations on this instance; the MakeCall
            // builders may take the m_provider lock inside it, so the order is device first, then
            // provider.
            lock (this)
            {
                try
                {
                    // Each case dials prefix and szArg joined into one string, e.g. prefix "0" and
                    // szArg "123" dial "0123"; the CSTAP2 builder also receives false as a second
                    // argument.
                    switch (m_ProtocolSubType)
                    {
                        case EProcoleSubType.TypeCSTAP1: eRet = CSTAp1MakeCall(prefix + szArg); break;
                        case EProcoleSubType.TypeCSTAP2: eRet = CSTAp2MakeCall(prefix + szArg, false); break;
                        case EProcoleSubType.TypeCSTAP3: eRet = CSTAp3MakeCall(prefix + szArg); break;

                        // Both ED3 XML variants, three and four, share the same builder.
                        case EProcoleSubType.TypeCSTAP3XMLED3THREEPAE:
                        case EProcoleSubType.TypeCSTAP3XMLED3FOURPAE:
                            eRet = CSTAp3Ed3XmlMakeCall(prefix + szArg); break;

                        case EProcoleSubType.TypeCSTAP3XMLED4THREEPAE: eRet = CSTAp3Ed4XmlMakeCall(prefix + szArg); break;
                        case EProcoleSubType.TypeCSTAP3XMLYLK: eRet = YlkMakeCall(prefix + szArg); break;
                        case EProcoleSubType.TypeCSTAP3XMLAASTRAPHONE: eRet = AastraPhoneMakeCall(prefix + szArg); break;
                        case EProcoleSubType.TypeCSTAP3XMLANDROID: eRet = AndroidMakeCall(prefix + szArg); break;
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    eRet = EError.ExceptionGenerique;
                }

                return eRet;
            }
        }

        /// <summary>
        /// Query information about the device
        /// </summary>
        public List<string> CSTAp1SnapshotDeviceInfo()
        {
            // The list starts empty and is returned empty when an exception occurs or when the
            // reply holds no usable call ids.
            List<string> listCallId = new List<string>();

            try
            {
                ClTrace.WriteLine(Language.Get(349), m_Device);

                // The snapshot is taken of this device itself, identified by its dialing number
                // m_Device.
                CSTAp1V3.CSTA_snapshot_device.SnapshotDeviceArgument UArgument = new CSTAp1V3.CSTA_snapshot_device.SnapshotDeviceArgument();

                // SnapshotObject
                UArgument.SnapshotObject.DialingNumber = m_Device;

                lock (m_provider)
                {
                    m_cstap1pdu.Invoke.Opcode.SetValue(CSTAp1V3.CSTA_snapshot_device.snapshotDevice_object.operationCode);
                    m_cstap1pdu.Invoke.Argument = UArgument;
                    // The invoke id is taken from the provider before sending so that it can be
                    // written into the PDU and registered with the monitor first, which means the
                    // monitor already knows the request when the reply arrives.
                    m_currentInvId = m_provider.getNextInvId();
                    m_cstap1pdu.Invoke.InvokeId.Present = m_currentInvId;

                    // The extra true argument to addDeviceRequest is passed only by the two
                    // snapshot requests in this file.
                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this, true);

                    // On fixe l'action en cours
                    m_currentAction = EDeviceAction.SnapshotDevice;

                    DevicePrintPdu(m_cstap1pdu, Language.Get(220));

                    // The id returned by SendPDU replaces the one set above; the wait and the
                    // lookup below both use this returned value.
                    m_currentInvId = m_provider.SendPDU(m_cstap1pdu);

                    // The wait happens while the m_provider lock is still held, so other requests
                    // that need the same provider lock cannot start until the reply arrives or the
                    // wait ends.
                    m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
                }

                // The request object is found by invoke id and cast to CRequestQueue, and its
                // response is cast to the CSTAP1 ROS type; a response of any other type gives a
                // null pdu, which the next test skips.
                CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS pdu = (m_genericApplication.m_genericMonitor.findDeviceRequestObject(m_currentInvId) as CRequestQueue).response as CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS;

                if (pdu != null)
                {
                    // Only a ReturnResult carrying a SnapshotDeviceResult is read; an error reply
                    // or a different result leaves the list empty.
                    if (pdu.IsReturnResult() && pdu.ReturnResult.Result.Result is CSTAp1V3.CSTA_snapshot_device.SnapshotDeviceResult)
                    {
                        CSTAp1V3.CSTA_snapshot_device.SnapshotDeviceResult argument = pdu.ReturnResult.Result.Result as CSTAp1V3.CSTA_snapshot_device.SnapshotDeviceResult;
                        if (argument != null)
                        {
                            // The trace records the number of snapshot entries, which can exceed
                            // the number of ids returned.
                            ClTrace.WriteLine(Language.Get(350), m_Device, argument.Sequence_.SnapshotData.Count);
                            for (int i = 0; i < argument.Sequence_.SnapshotData.Count; i++)
                            {
                                CSTAp1V3.CSTA_status_reporting.SnapshotDeviceData._element_ item = argument.Sequence_.SnapshotData.Get(i);
                                // Entries without a CallIdentifier are skipped, and blank hex
                                // strings are dropped; e.g. three entries where one has no call id
                                // yield two strings, and equal ids are added once per entry.
                                if (item.CallIdentifier != null)
                                {
                                    string szCallId = item.CallIdentifier.call().HexStringValue;
                                    if (!String.IsNullOrWhiteSpace(szCallId))
                                    {
                                        listCallId.Add(szCallId);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
            }
            return listCallId;
        }

        /// <summary>
        /// Query information about the device
        /// </summary>
        public List<string> CSTAp3SnapshotDeviceInfo()
        {
            // As with the CSTAP1 snapshot, the list is returned empty on any exception or on a
            // reply with no usable connection ids.
            List<string> listCallId = new List<string>();

            try
            {
                ClTrace.WriteLine(Language.Get(351), m_Device);

                // In the CSTAP3 argument the dialing number sits under DeviceIdentifier rather
                // than directly on SnapshotObject.
                CSTAp3V3.CSTA_snapshot_device.SnapshotDeviceArgument UArgument = new CSTAp3V3.CSTA_snapshot_device.SnapshotDeviceArgument();

                // SnapshotObject
                UArgument.SnapshotObject.DeviceIdentifier.DialingNumber = m_Device;

                lock (m_provider)
                {
                    m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_snapshot_device.snapshotDevice_object.operationCode);
                    m_cstap3pdu.Invoke.Argument = UArgument;
                    // The id comes from getNextInvId, is written into the PDU and registered
                    // before sending, in the same order as the CSTAP1 snapshot.
                    m_currentInvId = m_provider.getNextInvId();
                    m_cstap3pdu.Invoke.InvokeId.Present = m_currentInvId;

                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this, true);

                    // On fixe l'action en cours
                    m_currentAction = EDeviceAction.SnapshotDevice;
                    DevicePrintPdu(m_cstap3pdu, Language.Get(220));
                    // Here the -1 test reads the id obtained from getNextInvId, because SendPDU
                    // has not yet replaced it.
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap3pdu, Language.Get(221));
                    }


                    // The send result overwrites m_currentInvId and is the id used for waiting and
                    // for the reply lookup.
                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);

                    m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
                }

                // The pdu is used below without a null test, so a missing request object or a
                // non-ROS response raises an exception that the catch turns into an empty list.
                CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS pdu = (m_genericApplication.m_genericMonitor.findDeviceRequestObject(m_currentInvId) as CRequestQueue).response as CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS;

                if (pdu.IsReturnResult() && pdu.ReturnResult.Result.Result is CSTAp3V3.CSTA_snapshot_device.SnapshotDeviceResult)
                {
                    CSTAp3V3.CSTA_snapshot_device.SnapshotDeviceResult argument = pdu.ReturnResult.Result.Result as CSTAp3V3.CSTA_snapshot_device.SnapshotDeviceResult;
                    if (argument != null)
                    {
                        ClTrace.WriteLine(Language.Get(352), m_Device, argument.CrossRefIDorSnapshotData.SnapshotData.Count);
                        for (int i = 0; i < argument.CrossRefIDorSnapshotData.SnapshotData.Count; i++)
                        {
                            CSTAp3V3.CSTA_status_reporting.SnapshotDeviceData._element_ item = argument.CrossRefIDorSnapshotData.SnapshotData.Get(i);
                            // CSTAP3 entries are keyed by ConnectionIdentifier, turned into a
                            // string by getCSTAp3ConnectionIdToString, instead of the CSTAP1 hex
                            // call id; blank strings are dropped.
                            if (item.ConnectionIdentifier != null)
                            {
                                string szCallId = getCSTAp3ConnectionIdToString(item.ConnectionIdentifier);
                                if (!String.IsNullOrWhiteSpace(szCallId))
                                {
                                    listCallId.Add(szCallId);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
            }
            return listCallId;
        }

        /// <summary>
        /// Query agent state in device
        /// </summary>
        /// <returns>agent state or -1 error</returns>
        public override int QueryAgentState()
        {
            // The trace is written before the device lock is taken.
            ClTrace.WriteLine(Language.Get(353), m_Device);

            lock (this)
            {
                try
                {
                    // Only CSTAP1 and CSTAP2 send a query, and the invoke id they return is
                    // discarded; other subtypes send nothing and fall through to the event and
                    // return below.
                    switch (m_ProtocolSubType)
                    {
                        case EProcoleSubType.TypeCSTAP1: CSTAp1QueryAgentState(); break;
                        case EProcoleSubType.TypeCSTAP2: CSTAp2QueryAgentState(); break;
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                }
            }

            // AvayaAES
            if (m_pbxType == EPbxType.TypeAVAYAAES)
            {
                // On envoi l'alarme
                CGenericAgentEvent ev = new CGenericAgentEvent();
                // For an Avaya AES PBX an agent event is built from the current m_agentState, cast
                // to EPresenceAgent and sent by name, with m_agentGroup and this device's number
                // as agent id; this happens whether or not the query above succeeded.
                ev.AgentState = ((EPresenceAgent)m_agentState).ToString();
                ev.AgentGroup = m_agentGroup;
                ev.AgentID = m_Device;

                // On envoi l'événement à tout le monde
                sendGenericEvent(ev);
            }

            // The result is the m_agentState field, which this method does not itself write; the
            // query only sends and waits.
            return m_agentState;
        }

        /// <summary>
        /// Set the agent state for the device.
        /// </summary>
        /// <param name="state">state of the agent</param>
        /// <returns>ok or ko</returns>
        public override EError SetAgentState(String agentID, int state)
        {
            // Only CSTAP2 has a case, so on every other subtype the method returns Normal without
            // sending anything.
            EError eRet = EError.Normal;

            ClTrace.WriteLine(Language.Get(354), m_Device);

            lock (this)
            {
                try
                {
                    // The int is cast to EPresenceAgent with no range test; a value matching none
                    // of the cases below selects no requested state.
                    EPresenceAgent p_state = (EPresenceAgent)state;

                    switch (m_ProtocolSubType)
                    {
                        case EProcoleSubType.TypeCSTAP2: eRet = CSTAp2SetAgentState(agentID, p_state); break;
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    eRet = EError.ExceptionGenerique;
                }

                return eRet;
            }
        }

        /// <summary>
        /// Agent login is handled for CSTAP2 only; other subtypes return Normal, and every argument
        /// is passed through unchanged to the builder.
        /// </summary>
        public override EError AgentLogin(String agentDevice, String agentID, String agentGroup, String password)
        {
            EError eRet = EError.Normal;

            ClTrace.WriteLine(Language.Get(355), m_Device);

            lock (this)
            {
                try
                {
                    switch (m_ProtocolSubType)
                    {
                        case EProcoleSubType.TypeCSTAP2: eRet = CSTAp2LoginAgent(agentDevice, agentID, agentGroup, password); break;
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    eRet = EError.ExceptionGenerique;
                }

                return eRet;
            }
        }

        /// <summary>
        /// Agent logout is handled for CSTAP2 only and, unlike login, takes no agent device,
        /// because the builder uses this device's own number.
        /// </summary>
        public override EError AgentLogout(String agentID, String password)
        {
            EError eRet = EError.Normal;

            ClTrace.WriteLine(Language.Get(356), m_Device);

            lock (this)
            {
                try
                {
                    switch (m_ProtocolSubType)
                    {
                        case EProcoleSubType.TypeCSTAP2: eRet = CSTAp2LogoutAgent(agentID, password); break;
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    eRet = EError.ExceptionGenerique;
                }

                return eRet;
            }
        }

        //
        // Private functions
        //

        #region Private functions

        /// <summary>
        /// Change agent state.
        /// </summary>
        /// <param name="p">new state is p</param>
        /// <returns>ok or ko</returns>
        private EError CSTAp2SetAgentState(String agentID, EPresenceAgent p)
        {
            // Normal is returned once the send and the wait finish without an exception; the
            // content of the reply is not checked.
            EError eRet = EError.Normal;
            try
            {
                ClTrace.WriteLine(Language.Get(357), m_Device);

                CSTAp2V3.CSTA_set_feature.SetFeatureArgument UArgument = new CSTAp2V3.CSTA_set_feature.SetFeatureArgument();

                // Device
                UArgument.Device.DialingNumber = m_Device;

                #region Select(p)
                // Exactly one requested state is set: Busy, NotReady, Ready and WorkingAfterCall
                // only assign null to their member, while LoggedIn and LoggedOut carry the agent
                // id as ASCII bytes.
                switch (p)
                {
                    // Avaya Aes (L,I) / Aastra Openpcs
                    case EPresenceAgent.State_Busy:
                        {
                            UArgument.Feature.RequestedAgentState.AgentBusy = null;
                        }
                        break;

                    // HiPath
                    case EPresenceAgent.State_LoggedOut:
                        {
                            // Encoding.ASCII.GetBytes throws on a null agentID, which the catch
                            // reports as ExceptionGenerique; characters outside ASCII are encoded
                            // as '?'.
                            UArgument.Feature.RequestedAgentState.AgentLoggedOut.AgentID = System.Text.Encoding.ASCII.GetBytes(agentID);
                        }
                        break;

                    case EPresenceAgent.State_LoggedIn:
                        {
                            // Login Avaya Aes (L,I) / Aastra Openpcs
                            UArgument.Feature.RequestedAgentState.AgentLoggedIn.AgentID = System.Text.Encoding.ASCII.GetBytes(agentID);
                            UArgument.Device.DialingNumber = m_Device;
                        }
                        break;

                    case EPresenceAgent.State_NotReady:
                        {
                            UArgument.Feature.RequestedAgentState.AgentNotReady = null;
                        }
                        break;

                    case EPresenceAgent.State_Ready:
                        {
                            UArgument.Feature.RequestedAgentState.AgentReady = null;
                        }
                        break;

                    case EPresenceAgent.State_WorkingAfterCall:
                        {
                            UArgument.Feature.RequestedAgentState.AgentWorkingAfterCall = null;
                        }
                        break;
                }
                #endregion

                // Unlike the snapshot requests, the PDU is sent first and the monitor is then
                // registered with the id that SendPDU returned.
                lock (m_provider)
                {
                    // Codage des arguments
                    m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_set_feature.setFeature_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = UArgument;

                    // Envoi du message
                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);

                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);

                    DevicePrintPdu(m_cstap2pdu, Language.Get(220));
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, Language.Get(221));
                    }
                }
                // The wait for the reply happens after the m_provider lock is released, so other
                // requests may be sent while this one is waiting.
                m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                eRet = EError.ExceptionGenerique;
            }
            return eRet;
        }

        /// <summary>
        /// Login uses agentDevice as the target device rather than m_Device, and sends the group as
        /// a dialing number.
        /// </summary>
        private EError CSTAp2LoginAgent(String agentDevice, String agentID, String agentGroup, String password)
        {
            EError eRet = EError.Normal;
            try
            {
                ClTrace.WriteLine(Language.Get(357), m_Device);

                CSTAp2V3.CSTA_set_feature.SetFeatureArgument UArgument = new CSTAp2V3.CSTA_set_feature.SetFeatureArgument();

                // Device
                UArgument.Device.DialingNumber = agentDevice;

                UArgument.Feature.RequestedAgentState.AgentLoggedIn.AgentID = System.Text.Encoding.ASCII.GetBytes(agentID);
                UArgument.Feature.RequestedAgentState.AgentLoggedIn.Group.DialingNumber = agentGroup;
                // A null agentID or password makes GetBytes throw, which the catch turns into
                // ExceptionGenerique before anything is sent.
                UArgument.Feature.RequestedAgentState.AgentLoggedIn.Password = System.Text.Encoding.ASCII.GetBytes(password);

                lock (m_provider)
                {
                    // Codage des arguments
                    m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_set_feature.setFeature_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = UArgument;

                    // Envoi du message
                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);

                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);

                    DevicePrintPdu(m_cstap2pdu, Language.Get(220));
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, Language.Get(221));
                    }
                }
                m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                eRet = EError.ExceptionGenerique;
            }
            return eRet;
        }

        /// <summary>
        /// Logout targets m_Device and sends the agent id and password as ASCII bytes, using the
        /// same send, register and wait order as login.
        /// </summary>
        private EError CSTAp2LogoutAgent(String agentID, String password)
        {
            EError eRet = EError.Normal;
            try
            {
                ClTrace.WriteLine(Language.Get(357), m_Device);

                CSTAp2V3.CSTA_set_feature.SetFeatureArgument UArgument = new CSTAp2V3.CSTA_set_feature.SetFeatureArgument();

                // Device
                UArgument.Device.DialingNumber = m_Device;

                UArgument.Feature.RequestedAgentState.AgentLoggedOut.AgentID = System.Text.Encoding.ASCII.GetBytes(agentID);
                UArgument.Feature.RequestedAgentState.AgentLoggedOut.Password = System.Text.Encoding.ASCII.GetBytes(password);

                lock (m_provider)
                {
                    // Codage des arguments
                    m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_set_feature.setFeature_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = UArgument;

                    // Envoi du message
                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);

                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);

                    DevicePrintPdu(m_cstap2pdu, Language.Get(220));
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, Language.Get(221));
                    }
                }
                m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                eRet = EError.ExceptionGenerique;
            }
            return eRet;
        }

        /// <summary>
        /// Envoi le message 'private function QueryAgentState'
        /// </summary>
        /// <returns>l'id de questionnement</returns>
        private long CSTAp1QueryAgentState()
        {
            // The result is the invoke id returned by SendPDU, which can itself be -1, or -1 when
            // an exception is caught.
            try
            {
                ClTrace.WriteLine(Language.Get(358), m_Device);

                CSTAp1V3.CSTA_query_device.QueryDeviceArgument UArgument = new CSTAp1V3.CSTA_query_device.QueryDeviceArgument();

                // Device
                UArgument.Device.DialingNumber = m_Device;

                // Feature
                UArgument.Feature = 5;

                // The query is sent and then registered under the id that SendPDU returned, and
                // the wait runs outside the lock.
                lock (m_provider)
                {
                    // Codage des arguments
                    m_cstap1pdu.Invoke.Opcode.SetValue(CSTAp1V3.CSTA_query_device.queryDevice_object.operationCode);
                    m_cstap1pdu.Invoke.Argument = UArgument;

                    // Envoi du message
                    m_currentInvId = m_provider.SendPDU(m_cstap1pdu);

                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);

                    DevicePrintPdu(m_cstap1pdu, Language.Get(220));
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap1pdu, Language.Get(221));
                    }
                }
                m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                return -1;
            }
            return m_currentInvId;
        }

        /// <summary>
        /// The same agent-state query as the CSTAP1 version, built with the CSTAP2 argument type
        /// and sent through m_cstap2pdu; it returns the invoke id, or -1 on an exception.
        /// </summary>
        private long CSTAp2QueryAgentState()
        {
            try
            {
                ClTrace.WriteLine(Language.Get(357), m_Device);

                CSTAp2V3.CSTA_query_device.QueryDeviceArgument UArgument = new CSTAp2V3.CSTA_query_device.QueryDeviceArgument();

                // Device
                UArgument.Device.DialingNumber = m_Device;

                // Feature
                UArgument.Feature = 5;

                lock (m_provider)
                {
                    // Codage des arguments
                    m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_query_device.queryDevice_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = UArgument;

                    // Envoi du message
                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);

                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);

                    DevicePrintPdu(m_cstap2pdu, Language.Get(220));
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, Language.Get(221));
                    }
                }
                m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                return -1;
            }
            return m_currentInvId;
        }
        #endregion
    }
}
