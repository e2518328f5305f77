/*
 * Sends a retrieve-call request for a device's held call, across several CSTA protocol variants
 * and PBX types. RetrieveCall(string) and RetrieveCallHeld pick a generic connection and pass it
 * to RetrieveCall(ref), which maps it to a protocol-specific connection id and chooses a sender
 * from m_ProtocolSubType and m_pbxType. For some PBX types the sender first holds or clears the
 * currently active call, then waits on the generic monitor for that response before sending the
 * retrieve. Every send runs under lock(m_provider), because the shared PDU objects, m_currentInvId
 * and m_currentAction are overwritten on each send. An invoke id of -1 is logged as a send that
 * could not be made.
 */
using System;
using CSTAp1V3.Remote_Operations_Generic_ROS_PDUs;
using CSTAp1V3.CSTA_answer_call;
using CSTAp1V3.CSTA_call_connection_identifiers;
using CSTAp1V3.CSTA_make_call;
using CSTAp1V3.CSTA_retrieve_call;
using CSTAp1V3.CSTA_transfer_call;
using CSTAp1V3.Remote_Operations_Information_Objects;
using Telvirex.TWS.GenericClass;
using CSTAp1V3.CSTA_divert_call;
using CSTAp1V3.CSTA_clear_connection;
using CSTAp2V3.CSTA_divert_call;
using CSTAp2V3.CSTA_clear_connection;
using CSTAp3V3.CSTA_call_connection_identifiers;
using CSTAp3V3.CSTA_deflect_call;
using CSTAp3V3.CSTA_clear_connection;
using CSTAp3V3.CSTA_hold_call;
using CSTAp3V3.CSTA_make_call;
using CSTAp3V3.CSTA_reconnect_call;
using CSTAp3V3.CSTA_retrieve_call;
using CSTAp3V3.CSTA_transfer_call;
using CSTAp3V3.Remote_Operations_Generic_ROS_PDUs;
using CSTAp3V3.Remote_Operations_Information_Objects;
using CSTAp3XMLEd3.Ed3;
using CSTAp3XMLEd4.Ed4;
using CSTAp3V3;
using System.Threading;
using System.Timers;
using TWS_Constants;
using TWS_Logger;

using Timer = System.Timers.Timer;
using PbxLinks = TWS_Database.CPbxLink;



namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        /// <summary>
        /// Reconnects over CSTA XML Ed3 in two steps. It sends a RetrieveCall for the held
        /// connection, waits on the monitor for that invoke id, then pauses 150 ms. After that it
        /// sends a ClearConnection for the active connection. Before each id is copied into its
        /// request, the local device number inside it is set to m_Device, so the caller's
        /// ConnectionID objects are changed too. Exceptions are logged and turn the result into
        /// (EError)(-1).
        /// </summary>
        public EError CSTAp3ReconnectCallCME(CSTAp3XMLEd3.Ed3.ConnectionID cstaActiveConnection, CSTAp3XMLEd3.Ed3.ConnectionID cstaHeldConnection)
        {
            // Stays 0 on every path that does not throw, including a send that returned -1.
            var result = (EError)0;

            try
            {
                ClTrace.WriteLine("Debut CSTAp3ReconnectCallCME sur {0}", m_Device);

                var input_CSTAp3 = new CSTAp3XMLEd3.Ed3.RetrieveCall();
                ((CSTAp3XMLEd3.Ed3.LocalDeviceID)cstaHeldConnection.Choice.Sequence.DeviceID).Number = m_Device;
                ((CSTAp3XMLEd3.Ed3.ConnectionID)input_CSTAp3.CallToBeRetrieved).SetValue(cstaHeldConnection);

                // The invoke id and the current action are set inside the same lock as the send,
                // so another request on the provider cannot interleave between them.
                lock (m_provider)
                {
                    m_currentInvId = m_provider.SendSipInfoPDU(m_Device, input_CSTAp3);
                    m_currentAction = EDeviceAction.RetrieveCall;
                    DevicePrintPdu(input_CSTAp3, "Sent PDU");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(input_CSTAp3, "Cannot Send PDU");
                    }
                }
                // The clear is built only after this wait on the retrieve's invoke id returns, so
                // the active leg is dropped after the held one has been retrieved.
                m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
                System.Threading.Thread.Sleep(150);

                var cleanInput_CSTAp3 = new CSTAp3XMLEd3.Ed3.ClearConnection();
                ((CSTAp3XMLEd3.Ed3.LocalDeviceID)cstaActiveConnection.Choice.Sequence.DeviceID).Number  = m_Device;
                ((CSTAp3XMLEd3.Ed3.ConnectionID)cleanInput_CSTAp3.ConnectionToBeCleared).SetValue(cstaActiveConnection);

                lock (m_provider)
                {
                    m_currentInvId = m_provider.SendSipInfoPDU(m_Device, cleanInput_CSTAp3);
                    // The clear's invoke id is registered with the generic monitor together with
                    // this device.
                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);
                    m_currentAction = EDeviceAction.ClearConnection;
                    DevicePrintPdu(cleanInput_CSTAp3, "Sent PDU");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(cleanInput_CSTAp3, "Cannot Send PDU");
                    }
                }
            }
            catch (Exception exception)
            {
                CLogger.Error(exception, true);
                result = (EError) (-1);
            }
            return result;
        }
        /// <summary>
        /// Retrieves the connection named by szCco. The lookup result goes to RetrieveCall(ref),
        /// which returns cErrorNoData when it is null.
        /// </summary>
        public override EError RetrieveCall(string szCco)
        {
    ClTrace.WriteLine("RetrieveCall CTI Calédonienne DEV = {0} CCO={1}", m_Device, szCco);

            // For this PBX type, an established call on the device is put on hold before the
            // retrieve is sent.
            if (m_pbxType == EPbxType.SAMSUNG && getGenericEstablishedCco() != null)
            {
                HoldCallActive();
            }

            var connection = getLastActiveGenericConnection(szCco);
            
            return RetrieveCall(ref connection);
        }

        /// <summary>
        /// Retrieves the most recent held connection. When getLastHeldConnection finds none,
        /// cErrorNoData is returned and nothing is sent.
        /// </summary>
        public override EError RetrieveCallHeld()
        {
            var connection = getLastHeldConnection();
            if (connection != null)
            {
    ClTrace.WriteLine("RetrieveCallHeld CTI Calédonienne DEV = {0} CCO={1}", m_Device, connection.m_connectionId);
                return RetrieveCall(ref connection);
            }
            return EError.cErrorNoData;
        }
        /// <summary>
        /// Central dispatcher. It rejects a null connection, may divert to AlternateCallActive, and
        /// maps the generic connection to a CSTA connection id. It then picks the protocol-specific
        /// sender under lock(this). Results are cErrorNoData for a missing connection or id,
        /// (EError)(-1) on an exception, or whatever the chosen sender returns.
        /// </summary>
        public EError RetrieveCall(ref CGenericConnection connection)
        {
            var result = (EError)0;

            if (connection == null)
            {
    ClTrace.WriteLine("RetrieveCall CTI connection null DEV = {0}", m_Device);
                return EError.cErrorNoData;
            }
            if (m_pbxType == EPbxType.AVAYA)
            {
                // A connection that carries a child or root id is handled by AlternateCallActive
                // instead of a retrieve, and that result is returned directly.
                if (!string.IsNullOrWhiteSpace(connection.connectionChild) || !string.IsNullOrWhiteSpace(connection.connectionRoot))
                {
                    return AlternateCallActive();
                }
            }
            

            if( m_pbxType == EPbxType.YEALINK)
            {
                // For this PBX type the active call is held first, whatever connection is being
                // retrieved.
                HoldCallActive();
            }


            // This lookup is required for every subtype, including the phone-based ones that later
            // use the generic connection. Without a CSTA id, nothing is sent.
            var cstaConnection = getCSTAConnectionID(connection.m_connectionId);
            if (cstaConnection == null)
            {
    ClTrace.WriteLine("RetrieveCall CTI getCSTAConnectionID null DEV = {0} ID={1}", m_Device, connection.m_connectionId);
                return EError.cErrorNoData;
            }

            object cstaActiveConnection = null;
            // Only this PBX type needs the active call's CSTA id, which goes to the sender that
            // clears it before retrieving. The id stays null when there is no active connection,
            // and that sender then skips the clear.
            if ( m_pbxType == EPbxType.PANASONIC )
            {
                var activeConnection = getGenericActiveConnection() as CGenericConnection;
                if (activeConnection != null)
                {
                    cstaActiveConnection = getCSTAConnectionID(activeConnection.m_connectionId);
                }
            }
            
            // Serializes retrieve requests on this device object. The provider lock inside each
            // sender is taken separately.
            lock (this)
            {
                try
                {
                    // The 'as' casts give null when the stored id belongs to another protocol's
                    // type. A subtype that matches no case leaves result at 0 and sends nothing.
                    switch (m_ProtocolSubType)
                    {
                        case EProcoleSubType.CSTAp1:
                            result = CSTAp1RetrieveCall(cstaConnection as CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID);
                            break;
                        case EProcoleSubType.CSTAp2:
                            result = CSTAp2RetrieveCall(cstaConnection as CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID);
                            break;
                        case EProcoleSubType.CSTAp3:
                            // For CSTAp3, the PBX type chooses between a hold-then-retrieve, a
                            // clear-then-retrieve and a plain retrieve.
                            if (m_pbxType == EPbxType.AVAYA)
                            {
                                result = CSTAp3RetrieveCallWithOneActiveCall(cstaConnection as CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID );
                            }
                            else if( m_pbxType == EPbxType.PANASONIC)
                            {
                                result = CSTAp3RetrieveCallPanasonicWithOneActiveCall(cstaConnection as CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID, cstaActiveConnection as CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID);
                            }
                            else
                            {
                                result = CSTAp3RetrieveCall(cstaConnection as CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID);
                            }
                            break;
                        case EProcoleSubType.CSTAp3XMLEd3:
                        case EProcoleSubType.CSTAp3SDPEd3:
                            // Example: with subtype CSTAp3SDPEd3 and this PBX type, control goes
                            // to the Ed3 overload of CSTAp3RetrieveCallWithOneActiveCall. Any
                            // other PBX type goes to the plain Ed3 retrieve.
                            if (m_pbxType == EPbxType.IMAGINE)
                            {
                                result = CSTAp3RetrieveCallWithOneActiveCall(cstaConnection as CSTAp3XMLEd3.Ed3.ConnectionID);
                            }
                            else
                            {
                                result = CSTAp3RetrieveCall(cstaConnection as CSTAp3XMLEd3.Ed3.ConnectionID);
                            }
                            break;
                        case EProcoleSubType.CSTAp3XMLEd4:
                            result = CSTAp3RetrieveCall(cstaConnection as CSTAp3XMLEd4.Ed4.ConnectionID);
                            break;

                        case EProcoleSubType.YEALINK:
                            // The phone-based subtypes receive the generic connection itself
                            // rather than the CSTA id.
                            result = YlkRetrieveCall(connection);
                            break;

                        case EProcoleSubType.AASTRA:   
                            result = AastraPhoneRetrieveCall(connection);
                            break;

                        case EProcoleSubType.ANDROID:
                            result = AndroidRetrieveCall(connection);
                            break;
                    }
                }
                catch (Exception exception)
                {
                    // The exception is logged and reported as (EError)(-1). The lock on this is
                    // released on the way out.
                    CLogger.Error(exception, true);
                    result = (EError)(-1);
                }
                return result;
            }
        }
        /// <summary>
        /// Builds a CSTAp1 RetrieveCallArgument for the connection, puts the retrieve opcode and
        /// argument into the shared m_cstap1pdu and sends it. It does not wait for a response.
        /// m_currentInvId and m_currentAction are left recording the request that was just sent.
        /// </summary>
        public EError CSTAp1RetrieveCall(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID connection)
        {
            var result = (EError)0;
            try
            {
    ClTrace.WriteLine("CSTAp1RetrieveCall sur {0}", m_Device);
                var input_CSTAp1 = new CSTAp1V3.CSTA_retrieve_call.RetrieveCallArgument();
                ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)input_CSTAp1.CallToBeRetrieved).SetValue(connection);
                
                // Opcode and argument are written into the shared PDU and sent within one lock, so
                // another thread cannot overwrite the PDU between setting and sending.
                lock (m_provider)
                {
                    ((CSTAp1V3.Remote_Operations_Information_Objects.Code)m_cstap1pdu.Invoke.Opcode).SetValue(CSTAp1V3.CSTA_retrieve_call.retrieveCall_object.operationCode);
                    m_cstap1pdu.Invoke.Argument = input_CSTAp1;
                    m_currentInvId = m_provider.SendPDU(m_cstap1pdu);
                    m_currentAction = EDeviceAction.RetrieveCall;
                    DevicePrintPdu(m_cstap1pdu, "Sent PDU");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap1pdu, "Cannot Send PDU");
                    }
                }
            }
            catch (Exception exception)
            {
                CLogger.Error(exception, true);
                result = (EError)(-1);
            }
            return result;
        }
        /// <summary>
        /// Same steps as CSTAp1RetrieveCall, using the CSTAp2 types and the shared m_cstap2pdu.
        /// </summary>
        public EError CSTAp2RetrieveCall(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID connection)
        {
            var result = (EError)0;
            try
            {
    ClTrace.WriteLine("CSTAp2RetrieveCall sur {0}", m_Device);
                var input_CSTAp2 = new CSTAp2V3.CSTA_retrieve_call.RetrieveCallArgument();
                ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)input_CSTAp2.CallToBeRetrieved).SetValue(connection);

                lock (m_provider)
                {
                    ((CSTAp2V3.Remote_Operations_Information_Objects.Code)m_cstap2pdu.Invoke.Opcode).SetValue(CSTAp2V3.CSTA_retrieve_call.retrieveCall_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = input_CSTAp2;
                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
                    m_currentAction = EDeviceAction.RetrieveCall;
                    DevicePrintPdu(m_cstap2pdu, "Sent PDU");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, "Cannot Send PDU");
                    }
                }
            }
            catch (Exception exception)
            {
                CLogger.Error(exception, true);
                result = (EError)(-1);
            }
            return result;
        }
        
        /// <summary>
        /// Same steps as the CSTAp1 sender, using the CSTAp3 types and the shared m_cstap3pdu. It
        /// sends without waiting for the response.
        /// </summary>
        public EError CSTAp3RetrieveCall(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID connection)
        {
            var result = (EError)0;
            try
            {
    ClTrace.WriteLine("CSTAp3RetrieveCall sur {0}", m_Device);
                var input_CSTAp3 = new CSTAp3V3.CSTA_retrieve_call.RetrieveCallArgument();

                
                ( (CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)input_CSTAp3.CallToBeRetrieved).SetValue(connection);
                
                lock (m_provider)
                {
                    ((CSTAp3V3.Remote_Operations_Information_Objects.Code)m_cstap3pdu.Invoke.Opcode).SetValue(CSTAp3V3.CSTA_retrieve_call.retrieveCall_object.operationCode);
                    m_cstap3pdu.Invoke.Argument = input_CSTAp3;
                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
                    m_currentAction = EDeviceAction.RetrieveCall;
                    DevicePrintPdu(m_cstap3pdu, "Sent PDU");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap3pdu, "Cannot Send PDU");
                    }
                }
            }
            catch (Exception exception)
            {
                CLogger.Error(exception, true);
                result = (EError)(-1);
            }
            return result;
        }

        /// <summary>
        /// Holds the device's established call, if there is one, then retrieves the given
        /// connection, all over CSTAp3. The hold is sent and awaited first, so both calls are not
        /// active at the same moment. The retrieve is sent whether or not a hold was sent.
        /// </summary>
        public EError CSTAp3RetrieveCallWithOneActiveCall(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID connection)
        {
            EError result = EError.cSuccess;
            try
            {
                ClTrace.WriteLine("CSTAp3RetrieveCallWithOneActiveCall devCCOactive {0}", m_Device);
                CSTAp3V3.CSTA_retrieve_call.RetrieveCallArgument input_CSTAp3;
                

                // With no p_activeCCoId, the method goes straight to the retrieve.
                if (p_activeCCoId != null)
                {
                    CGenericConnection connectionToBeExlined = getLastActiveGenericConnection(p_activeCCoId);

                    // Only an established connection is held; a connection in any other state is
                    // left alone.
                    if (connectionToBeExlined != null && connectionToBeExlined.m_currentState == EConnectionState.STC_ESTABLISHED)
                    {
                        ClTrace.WriteLine("CSTAp3RetrieveCallWithOneActiveCall on {0} {1}", m_Device, connectionToBeExlined.m_connectionId);
                        var connectionToBeHeld_cstap3 = getCSTAConnectionID(connectionToBeExlined.m_connectionId);
                        var input_CSTAp3_HoldCall = new CSTAp3V3.CSTA_hold_call.HoldCallArgument();
                        ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)input_CSTAp3_HoldCall.CallToBeHeld).SetValue((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)connectionToBeHeld_cstap3);
                        lock (m_provider)
                        {
                            ((CSTAp3V3.Remote_Operations_Information_Objects.Code)m_cstap3pdu.Invoke.Opcode).SetValue(CSTAp3V3.CSTA_hold_call.holdCall_object.operationCode);
                            m_cstap3pdu.Invoke.Argument = input_CSTAp3_HoldCall;
                            m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
                            // The hold's invoke id is registered with the monitor against this
                            // device.
                            m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);
                            m_currentAction = EDeviceAction.HoldCall;
                            DevicePrintPdu(m_cstap3pdu, "Sent PDU");
                            if (m_currentInvId == -1)
                            {
                                DevicePrintPdu(m_cstap3pdu, "Cannot Send PDU");
                            }
                        }
                        // Waits on the monitor for the hold's invoke id before the retrieve reuses
                        // m_cstap3pdu and m_currentInvId.
                        m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);

                    }

                } 

                ClTrace.WriteLine("CSTAp3RetrieveCall sur {0}", m_Device);
                input_CSTAp3 = new CSTAp3V3.CSTA_retrieve_call.RetrieveCallArgument();
                ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)input_CSTAp3.CallToBeRetrieved).SetValue(connection);
                lock (m_provider)
                {
                    ((CSTAp3V3.Remote_Operations_Information_Objects.Code)m_cstap3pdu.Invoke.Opcode).SetValue(CSTAp3V3.CSTA_retrieve_call.retrieveCall_object.operationCode);
                    m_cstap3pdu.Invoke.Argument = input_CSTAp3;
                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
                    m_currentAction = EDeviceAction.RetrieveCall;
                    DevicePrintPdu(m_cstap3pdu, "Sent PDU");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap3pdu, "Cannot Send PDU");
                    }
                }
            }
            catch (Exception exception)
            {
                CLogger.Error(exception, true);
                result = (EError)(-1);
            }
            return result;
        }
        /// <summary>
        /// Clears the active connection, if one was passed, and waits for that response. It then
        /// retrieves the held connection, so the device is left with the retrieved call as its only
        /// active call.
        /// </summary>
        public EError CSTAp3RetrieveCallPanasonicWithOneActiveCall(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID connection, CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID activeConnection)
        {
            var result = (EError)0;
            try
            {
    ClTrace.WriteLine("CSTAp3ClearConnectionActive+Retrieve sur {0}", m_Device);

                // A null activeConnection skips the clear; the retrieve below is sent in either
                // case.
                if (activeConnection != null)
                {
                var input_CSTAp3 = new CSTAp3V3.CSTA_clear_connection.ClearConnectionArgument();
                ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)input_CSTAp3.ConnectionToBeCleared).SetValue(activeConnection);
                
                lock (m_provider)
                {
                    ((CSTAp3V3.Remote_Operations_Information_Objects.Code)m_cstap3pdu.Invoke.Opcode).SetValue(CSTAp3V3.CSTA_clear_connection.clearConnection_object.operationCode);
                    m_cstap3pdu.Invoke.Argument = input_CSTAp3;
                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
                    m_currentAction = EDeviceAction.ClearConnection;
                    DevicePrintPdu(m_cstap3pdu, "Sent PDU");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap3pdu, "Cannot Send PDU");
                    }
                }
                // Waits for the clear's response before the shared m_cstap3pdu is reused for the
                // retrieve.
                m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
                }

    ClTrace.WriteLine("CSTAp3RetrieveCall sur {0}", m_Device);
                // Built after the clear's wait, so it always follows the clear on the wire.
                var retrieve_CSTAp3 = new CSTAp3V3.CSTA_retrieve_call.RetrieveCallArgument();
                ( (CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID) retrieve_CSTAp3.CallToBeRetrieved).SetValue(connection);
                lock (m_provider)
                {
                    ( (CSTAp3V3.Remote_Operations_Information_Objects.Code) m_cstap3pdu.Invoke.Opcode).SetValue(CSTAp3V3.CSTA_retrieve_call.retrieveCall_object.operationCode);
                    m_cstap3pdu.Invoke.Argument = retrieve_CSTAp3;
                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
                    m_currentAction = EDeviceAction.RetrieveCall;
                    DevicePrintPdu(m_cstap3pdu, "Sent PDU");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap3pdu, "Cannot Send PDU");
                    }
                }
            }
            catch (Exception exception)
            {
                CLogger.Error(exception, true);
                result = (EError)(-1);
            }
            return result;
        }

        /// <summary>
        /// Ed3 variant. It first deals with the device's current call: an established call is held,
        /// and an incoming call still in STC_DELIVERED_IN is cleared. In both cases it waits for
        /// that response. It then sends a RetrieveCall over a transport chosen by m_pbxType.
        /// </summary>
        public EError CSTAp3RetrieveCallWithOneActiveCall(CSTAp3XMLEd3.Ed3.ConnectionID connection)
        {
            EError result = EError.cSuccess;
            try
            {
                ClTrace.WriteLine("CSTAp3RetrieveCallWithOneActiveCall sur {0}", m_Device);
                ClTrace.WriteLine("CSTAp3RetrieveCallWithOneActiveCall devCCOactive {0}", m_Device);
                // The connection returned here decides whether a hold, a clear or neither comes
                // before the retrieve.
                CGenericConnection connectionToBeExlined = getGenericEstablishedConnection();
                
                getGenericDeliveredOutConnection();
 
    
                if (connectionToBeExlined != null)
                {
                    CGenericConnection connexion = connectionToBeExlined;
                    if (connectionToBeExlined.m_currentState == EConnectionState.STC_ESTABLISHED)
                    {
                        ClTrace.WriteLine("CSTAp3RetrieveCallWithOneActiveCall on {0} {1}", m_Device, connexion.m_connectionId);
                        // The local device number in the looked-up id is replaced by telURIToTel()
                        // before the id is copied into the request. The retrieve below does the
                        // same to its own connection.
                        var connectionToBeHeld_cstap3 = getCSTAConnectionID(connexion.m_connectionId) as CSTAp3XMLEd3.Ed3.ConnectionID;
                        var input_CSTAp3_HoldCall = new CSTAp3XMLEd3.Ed3.HoldCall();
                        ((CSTAp3XMLEd3.Ed3.LocalDeviceID)connectionToBeHeld_cstap3.Choice.Sequence.DeviceID).Number = telURIToTel();
                        ((CSTAp3XMLEd3.Ed3.ConnectionID)input_CSTAp3_HoldCall.CallToBeHeld).SetValue(connectionToBeHeld_cstap3);
                        lock (m_provider)
                        {
                            // Hold and clear are always sent with SendXmlEd3PDU, whatever the PBX
                            // type; only the retrieve's transport varies.
                            m_currentInvId = m_provider.SendXmlEd3PDU(input_CSTAp3_HoldCall);
                            m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);
                            m_currentAction = EDeviceAction.HoldCall;
                            DevicePrintPdu(m_cstap3pdu, "Sent PDU");
                            if (m_currentInvId == -1)
                            {
                                DevicePrintPdu(m_cstap3pdu, "Cannot Send PDU");
                            }
                        }
                        m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
                    }
                    else if (connectionToBeExlined.m_currentState == EConnectionState.STC_DELIVERED_IN)
                    {
                        // An incoming call not yet answered (delivered-in) is cleared rather than
                        // held, and its invoke id is registered and awaited in the same way as the
                        // hold.
                        ClTrace.WriteLine("CSTAp3RetrieveCallWithOneActiveCall on {0} {1}", m_Device, connexion.m_connectionId);
                        var connectionToBeClear_cstap3 = getCSTAConnectionID(connexion.m_connectionId) as CSTAp3XMLEd3.Ed3.ConnectionID;
                        var input_CSTAp3_ClearCall = new CSTAp3XMLEd3.Ed3.ClearConnection();
                        ((CSTAp3XMLEd3.Ed3.LocalDeviceID)connectionToBeClear_cstap3.Choice.Sequence.DeviceID).Number = telURIToTel();
                        ((CSTAp3XMLEd3.Ed3.ConnectionID)input_CSTAp3_ClearCall.ConnectionToBeCleared).SetValue(connectionToBeClear_cstap3);
                        lock (m_provider)
                        {
                            m_currentInvId = m_provider.SendXmlEd3PDU(input_CSTAp3_ClearCall);
                            m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);
                            m_currentAction = EDeviceAction.HoldCall;
                            DevicePrintPdu(m_cstap3pdu, "Sent PDU");
                            if (m_currentInvId == -1)
                            {
                                DevicePrintPdu(m_cstap3pdu, "Cannot Send PDU");
                            }
                        }
                        m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);

                    }
                }
                // Sent whether or not a hold or clear came first.
                var input_CSTAp3 = new CSTAp3XMLEd3.Ed3.RetrieveCall();
                ((CSTAp3XMLEd3.Ed3.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = telURIToTel();
                ((CSTAp3XMLEd3.Ed3.ConnectionID)input_CSTAp3.CallToBeRetrieved).SetValue(connection);
                lock (m_provider)
                {
                    // Example: when m_pbxType is one of the four grouped cases, the request goes
                    // through SendXmlEd3PDU. When it is a type not listed, the default case sends
                    // it with SendSipInfoPDU for m_Device.
                    switch( this.m_pbxType )
                    {
                        case EPbxType.AVAYA80:
                            // Uses the username and password of the provider's PBX link. If
                            // m_provider is not a CProvider, or its link is not a CPbxLink, the
                            // 'as' cast yields null and the member access throws. The catch then
                            // returns (EError)(-1).
                            m_currentInvId = m_provider.SendHTTPPDU(m_Device, input_CSTAp3, ((m_provider as CProvider).m_pbxLink as PbxLinks).Username, ((m_provider as CProvider).m_pbxLink as PbxLinks).Password);
                        break;

                        case EPbxType.FREESWITCHFR:
                        case EPbxType.DOCOMO:
                        case EPbxType.MICROSOFT:
                        case EPbxType.IMAGINE:
                            m_currentInvId = m_provider.SendXmlEd3PDU(input_CSTAp3);
                        break;

                        default:
                        m_currentInvId = m_provider.SendSipInfoPDU(m_Device, input_CSTAp3);
                        break;
                    }

                    m_currentAction = EDeviceAction.RetrieveCall;
                    DevicePrintPdu(input_CSTAp3, "Sent PDU");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(input_CSTAp3, "Cannot Send PDU");
                    }
                }
                
            }
            catch (Exception exception)
            {
                // The exception is logged and the result becomes (EError)(-1), even when a hold or
                // clear was already sent.
                CLogger.Error(exception, true);
                result = (EError)(-1);
            }
            return result;
        }
    }
}
