/*
 * Sends answer, alternate and clear-connection requests for one monitored telephony device. The
 * message format is chosen from the device's protocol sub-type and the transport from its PBX
 * type. The string-based entry points resolve a call identifier to a CGenericConnection.
 * AnswerCall(ref) then converts it to the protocol-specific connection identifier and hands it to
 * one of the per-protocol builders. Each builder fills a request, sends it through the shared
 * m_provider while locking it, and records the invoke id in m_currentInvId and the pending
 * operation in m_currentAction; an id of -1 is only traced as "Tx-ERROR". Exceptions are logged
 * and returned as eSERVERERROR instead of propagating.
 */
using System;
using System.Timers;
using System.Collections.Generic;
using Unigone.Asn1RT.Type;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Logger;
using TWS_Interfaces;

// Pdu Only Payload

using CSTAp1V3.Remote_Operations_Generic_ROS_PDUs;

using CSTAp2V3.Remote_Operations_Generic_ROS_PDUs;

using CSTAp3V3.Remote_Operations_Generic_ROS_PDUs;

using System.Threading;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice, IGenericDevice
    {
        #region Telephony Specific Services

        //--------------------------------------------------------------------------------------------------//
        // Method AlternateCall
        //--------------------------------------------------------------------------------------------------//
        public EError CSTAp3AlternateCall(CSTAp3XMLEd4.Ed4.ConnectionID activeConnection, CSTAp3XMLEd4.Ed4.ConnectionID heldConnection)
        {
            // The result reports only caught exceptions; a send that yields invoke id -1 is traced
            // but the method still returns eSUCCESS.
            EError error = EError.eSUCCESS;

            try
            {
                ClTrace.WriteLine("Device [{0}] Sends PDU CSTAp3AlternateCall", m_Device);

                CSTAp3XMLEd4.Ed4.AlternateCall alternateCall = new CSTAp3XMLEd4.Ed4.AlternateCall();
                alternateCall.ActiveCall.SetValue(activeConnection);
                // The held connection is optional; when it is null only ActiveCall is filled in
                // the request.
                if (heldConnection != null)
                {
                    alternateCall.HeldCall.SetValue(heldConnection);
                    alternateCall.ActiveCall.SetValue(activeConnection);
                }

                // Locking the provider keeps the send and the updates of m_currentInvId and
                // m_currentAction together with respect to other code that locks the same
                // provider.
                lock (m_provider)
                {
                    // Only eUBIQ_SCX (SIP INFO to this device) and eLEGTRA, a4630_EMERALD and
                    // eLYNXTRAX_SIP (XML Ed3 framing) send anything. For any other PBX type no PDU
                    // goes out and m_currentInvId keeps its previous value, but the action and the
                    // Tx trace are still recorded.
                    switch (m_pbxType)
                    {
                        case EPbxType.eUBIQ_SCX:
                            m_currentInvId = m_provider.SendSipInfoPDU(m_Device, alternateCall);
                            break;
                        case EPbxType.eLEGTRA:
                        case EPbxType.a4630_EMERALD:
                        case EPbxType.eLYNXTRAX_SIP:
                            m_currentInvId = m_provider.SendXmlEd3PDU(alternateCall);
                            break;
                    }

                    m_currentAction = EDeviceAction.eAlternateCall;
                    DevicePrintPdu(alternateCall, "Tx");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(alternateCall, "Tx-ERROR");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                error = EError.eSERVERERROR;
            }
            return error;
        }

        //--------------------------------------------------------------------------------------------------//
        // Method CSTAp3AlternateCallCME
        //--------------------------------------------------------------------------------------------------//
        public EError CSTAp3AlternateCallCME(ref CGenericConnection activeConnection, ref CGenericConnection heldConnection)
        {
            EError error = EError.eSUCCESS;

            try
            {
                ClTrace.WriteLine("Device [{0}] Sends PDU CSTAp3AlternateCallCME", m_Device);

                // Alternation is carried out as two sequential Ed3 requests sent by SIP INFO. The
                // active connection is held first, the method waits for that response, and then
                // the held connection is retrieved. The ref parameters are read but never
                // reassigned.
                CSTAp3XMLEd3.Ed3.HoldCall holdCall = new CSTAp3XMLEd3.Ed3.HoldCall();
                // getCSTAConnectionID returns an untyped object, so the Ed3 casts assume an Ed3
                // identifier. A different type, or a null connection argument, throws and ends as
                // eSERVERERROR before anything is sent.
                object tID = getCSTAConnectionID(activeConnection.m_connectionId);
                ((CSTAp3XMLEd3.Ed3.ConnectionID)holdCall.CallToBeHeld).SetValue((CSTAp3XMLEd3.Ed3.ConnectionID)tID);
                lock (m_provider)
                {
                    m_currentInvId = m_provider.SendSipInfoPDU(m_Device, holdCall);
                    // Registering the invoke id with the monitor lets the waitResponseEvent call
                    // after the lock block on this particular hold response, so the registration
                    // must come before that wait.
                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);
                    // The hold is tagged eSystemConsultationCall and the retrieve
                    // eSystemConsultationCallAcceptance, not eAlternateCall.
                    m_currentAction = EDeviceAction.eSystemConsultationCall;
                    DevicePrintPdu(holdCall, "Tx");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(holdCall, "Tx-ERROR");
                    }
                }

                // Wait for the Hold Call response
                m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);

                // Wait some time
                Thread.Sleep(150);

                // RetrieveCall
                CSTAp3XMLEd3.Ed3.RetrieveCall retrieve = new CSTAp3XMLEd3.Ed3.RetrieveCall();
                // By this point the hold response has been awaited and a further 150 ms have
                // passed, so the retrieve goes out only after the hold is answered. The retrieve
                // is not registered with addDeviceRequest, and nothing here waits for its
                // response.
                tID = getCSTAConnectionID(heldConnection.m_connectionId);
                ((CSTAp3XMLEd3.Ed3.ConnectionID)retrieve.CallToBeRetrieved).SetValue((CSTAp3XMLEd3.Ed3.ConnectionID)tID);
                lock (m_provider)
                {
                    m_currentInvId = m_provider.SendSipInfoPDU(m_Device, retrieve);
                    m_currentAction = EDeviceAction.eSystemConsultationCallAcceptance;
                    DevicePrintPdu(retrieve, "Tx");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(retrieve, "Tx-ERROR");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                error = EError.eSERVERERROR;
            }
            return error;
        }

        #endregion

        #region Specific queries
        //--------------------------------------------------------------------------------------------------//
        // Method CSTA - Phone Services
        //--------------------------------------------------------------------------------------------------//
        public override EError AnswerCall(string szCco)
        {
            ClTrace.WriteLine("Device [{0}] Sends PDU AnswerCall", m_Device, szCco);
            // A null identifier is rejected before any lookup. If the lookup itself yields null,
            // AnswerCall(ref) rejects it with eBADCALL.
            if (szCco == null)
            {
                return EError.eBADCALL;
            }
            CGenericConnection gC = getGenericConnection(szCco);
            return AnswerCall(ref gC);
        }
        public override EError AnswerCallQueued()
        {
            // Answers whichever connection getQueueDeliveredConnection returns, and reports
            // eBADCALL when there is none.
            CGenericConnection gC = getQueueDeliveredConnection();
            if (gC != null)
            {
                ClTrace.WriteLine("Device [{0}] Queued Device Answers Call [{1}]", m_Device, gC.m_connectionId);
                return AnswerCall(ref gC);
            }
            return EError.eBADCALL;
        }
        public override EError AutoAnswerCallFrom(string szFrom)
        {
            ClTrace.WriteLine("Device [{0}] AutoAnswer From [{1}]", m_Device, szFrom);
            // Only stores the filter value and always returns eSUCCESS; a null argument is stored
            // as it is.
            m_autoAnswerFrom = szFrom;
            return EError.eSUCCESS;
        }

        //--------------------------------------------------------------------------------------------------//
        // Method AnswerCall
        //--------------------------------------------------------------------------------------------------//
        public EError AnswerCall(ref CGenericConnection connection)
        {
            EError error = EError.eSUCCESS;
            // Validation runs in order: a null connection, then the holds below, then a missing
            // protocol identifier. A call can therefore be held even though the answer is later
            // refused for a null identifier.
            if (connection == null)
            {
                ClTrace.WriteLine("Device {0} - [AnswerCall] CGenericConnection=NULL, exit", m_Device);
                return EError.eBADCALL;
            }
            // A queued connection is answered only after the currently active call has been put on
            // hold through HoldCallActive.
            if (connection.m_currentState == EConnectionState.eQUEUED)
            {
                HoldCallActive();
            }

            // For eCME and eOAPI, an established call, if any, is also held before answering. A
            // queued connection on these PBX types can lead to HoldCallActive being called twice.
            if (m_pbxType == EPbxType.eCME || m_pbxType == EPbxType.eOAPI)
            {
                if (getGenericEstablishedCco() != null)
                {
                    HoldCallActive();
                }
            }

            // Turns the generic connection id into the identifier object for the device's
            // protocol. The switch below casts it to the type matching m_ProtocolSubType, so the
            // two must agree; otherwise the cast throws and the result is eSERVERERROR.
            object id = getCSTAConnectionID(connection.m_connectionId);
            if (id == null)
            {
                ClTrace.WriteLine("Device {0} - [AnswerCall(ConnectionID={1}] ConnectionID=NULL, exit", m_Device, connection.m_connectionId);
                return EError.eBADCALL;
            }

            // The lock on this device serialises answer dispatch for the device. Each builder then
            // takes the provider lock inside it, so the order of locks is this device first, then
            // m_provider.
            lock (this)
            {
                try
                {
                    // Sub-types not listed in this switch send nothing and return eSUCCESS.
                    switch (m_ProtocolSubType)
                    {
                        // CSTAp1
                        case EProcoleSubType.eCSTAP1:
                            error = CSTAp1AnswerCall((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)id);
                            break;

                        // CSTAp2
                        case EProcoleSubType.eCSTAP2:
                            error = CSTAp2AnswerCall((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)id);
                            break;

                        // CSTAp3
                        case EProcoleSubType.eCSTAP3:
                            error = CSTAp3AnswerCall((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)id);
                            break;

                        // CSTAp3Ed3
                        case EProcoleSubType.eCSTAP3XMLED3:
                        // Both Ed3 sub-types share the same Ed3 builder.
                        case EProcoleSubType.eCSTAP3XMLED3UCQ:
                            error = CSTAp3AnswerCall((CSTAp3XMLEd3.Ed3.ConnectionID)id);
                            break;

                        // CSTAp3Ed4
                        case EProcoleSubType.eCSTAP3XMLED4:
                            error = CSTAp3AnswerCall((CSTAp3XMLEd4.Ed4.ConnectionID)id);
                            break;

                        // Specifics
                        // Yealink
                        case EProcoleSubType.eYLK:
                            // The eYLK, eAASTRAPHONE and eANDROID builders take an Ed3 identifier
                            // but answer by an HTTP request to the phone. They build it from
                            // m_Device and the provider's HTTP address for the device, not from
                            // the identifier.
                            error = YlkAnswerCall((CSTAp3XMLEd3.Ed3.ConnectionID)id);
                            break;

                        // Aastra Phone
                        case EProcoleSubType.eAASTRAPHONE:
                            error = AastraPhoneAnswerCall((CSTAp3XMLEd3.Ed3.ConnectionID)id);
                            break;

                        case EProcoleSubType.eANDROID:
                            error = AndroidAnswerCall((CSTAp3XMLEd3.Ed3.ConnectionID)id);
                            break;
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    error = EError.eSERVERERROR;
                }
                return error;
            }
        }

        //--------------------------------------------------------------------------------------------------//
        // CSTAp1 AnswerCall
        //--------------------------------------------------------------------------------------------------//
        public EError CSTAp1AnswerCall(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID connection)
        {
            EError error = EError.eSUCCESS;

            try
            {
                ClTrace.WriteLine("Device [{0}] Sends PDU AnswerCall", m_Device);

                // The argument carries only the connection to answer; the invoke envelope comes
                // from the shared m_cstap1pdu.
                CSTAp1V3.CSTA_answer_call.AnswerCallArgument call = new CSTAp1V3.CSTA_answer_call.AnswerCallArgument();
                call.CallToBeAnswered.SetValue(connection);
                lock (m_provider)
                {
                    // m_cstap1pdu is one reused template. Its opcode and argument are overwritten
                    // and sent within the same provider lock, so the sent PDU carries exactly this
                    // pair.
                    m_cstap1pdu.Invoke.Opcode.SetValue(CSTAp1V3.CSTA_answer_call.answerCall_object.operationCode);
                    m_cstap1pdu.Invoke.Argument = call;
                    m_currentInvId = m_provider.SendPDU(m_cstap1pdu);
                    m_currentAction = EDeviceAction.eAnswerCall;

                    DevicePrintPdu(m_cstap1pdu, "Tx");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap1pdu, "Tx-ERROR");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                error = EError.eSERVERERROR;
            }
            return error;
        }

        //--------------------------------------------------------------------------------------------------//
        // CSTAp2 AnswerCall
        //--------------------------------------------------------------------------------------------------//
        public EError CSTAp2AnswerCall(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID connection)
        {
            EError error = EError.eSUCCESS;

            try
            {
                ClTrace.WriteLine("Device [{0}] Sends PDU Call AnswerCall", m_Device);

                CSTAp2V3.CSTA_answer_call.AnswerCallArgument call = new CSTAp2V3.CSTA_answer_call.AnswerCallArgument();
                call.CallToBeAnswered.SetValue(connection);
                lock (m_provider)
                {
                    // Same pattern as the CSTAp1 builder, using the shared m_cstap2pdu template
                    // and the CSTAp2 answerCall opcode.
                    m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_answer_call.answerCall_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = call;
                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
                    m_currentAction = EDeviceAction.eAnswerCall;

                    DevicePrintPdu(m_cstap2pdu, "Tx");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, "Tx-ERROR");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                error = EError.eSERVERERROR;
            }
            return error;
        }

        //--------------------------------------------------------------------------------------------------//
        // CSTAp3 AnswerCall
        //--------------------------------------------------------------------------------------------------//
        public EError CSTAp3AnswerCall(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID connection)
        {
            EError error = EError.eSUCCESS;

            try
            {
                ClTrace.WriteLine("Device [{0}] Sends PDU AnswerCall", m_Device);

                CSTAp3V3.CSTA_answer_call.AnswerCallArgument answerCall = new CSTAp3V3.CSTA_answer_call.AnswerCallArgument();
                // For eBROADSOFT the identifier is completed before sending. A missing Both.CallID
                // is copied from CallID, and the dialing number in Both is forced to this device.
                if (m_pbxType == EPbxType.eBROADSOFT)
                {
                    if (connection.Both.CallID == null)
                    {
                        connection.Both.CallID = connection.CallID;
                    }
                    // Both branches end with DialingNumber equal to m_Device. For example, on
                    // device "200" a null value becomes "200", "201" becomes "200", and "200" is
                    // left alone.
                    if ((connection.Both.DeviceID.StaticID.DeviceIdentifier).DialingNumber == null)
                    {
                        (connection.Both.DeviceID.StaticID.DeviceIdentifier).DialingNumber = m_Device;
                    }
                    else if ((connection.Both.DeviceID.StaticID.DeviceIdentifier.DialingNumber) != m_Device)
                    {
                        connection.Both.DeviceID.StaticID.DeviceIdentifier.DialingNumber = m_Device;
                    }
                }
                answerCall.CallToBeAnswered.SetValue(connection);
                lock (m_provider)
                {
                    // Uses the shared m_cstap3pdu template, set and sent inside the provider lock
                    // just like the CSTAp1 and CSTAp2 builders.
                    m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_answer_call.answerCall_object.operationCode);
                    m_cstap3pdu.Invoke.Argument = answerCall;
                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
                    m_currentAction = EDeviceAction.eAnswerCall;

                    DevicePrintPdu(m_cstap3pdu, "Tx");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap3pdu, "Tx-ERROR");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                error = EError.eSERVERERROR;
            }
            return error;
        }

        //--------------------------------------------------------------------------------------------------//
        // CSTAp3Ed3 AnswerCall
        //--------------------------------------------------------------------------------------------------//
        public EError CSTAp3AnswerCall(CSTAp3XMLEd3.Ed3.ConnectionID connection)
        {
            EError error = EError.eSUCCESS;

            try
            {
                ClTrace.WriteLine("Device [{0}] Sends PDU AnswerCall", m_Device);

                CSTAp3XMLEd3.Ed3.AnswerCall answerCall = new CSTAp3XMLEd3.Ed3.AnswerCall();
                // Only for eLEGTRA, the number in the local DeviceID is replaced by the
                // telURIToTel() result before the identifier is copied into the request. The cast
                // assumes DeviceID is a LocalDeviceID; otherwise it throws and the result is
                // eSERVERERROR.
                if (m_pbxType == EPbxType.eLEGTRA)
                {
                    // Must translate to telURI to tel number and update DeviceID
                    ((CSTAp3XMLEd3.Ed3.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = telURIToTel();
                }

                answerCall.CallToBeAnswered.SetValue(connection);
                lock (m_provider)
                {
                    // The PBX type selects the transport: XML Ed3 framing, HTTP with the PBX link
                    // credentials, a translating send for eBROADCLOUD, or SIP INFO for every other
                    // type.
                    switch (m_pbxType)
                    {
                        case EPbxType.eSIEMENS_SIP:
                        case EPbxType.eLYNXTRAX_SIP:
                        case EPbxType.a4630_EMERALD:
                        case EPbxType.eLEGTRA:
                        case EPbxType.eCSTAXmlTSAPI:
                            m_currentInvId = m_provider.SendXmlEd3PDU(answerCall);
                            break;

                        case EPbxType.eINTERCALL:
                            // The HTTP cases read the credentials through a cast to CProvider. If
                            // m_provider is not a CProvider, the cast yields null and the
                            // resulting exception is reported as eSERVERERROR.
                            m_currentInvId = m_provider.SendHTTPPDU(m_Device, answerCall, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password);
                            break;

                        case EPbxType.eTESTA:
                            m_currentInvId = m_provider.SendHTTPPDU(m_Device, answerCall, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password);
                            break;

                        case EPbxType.eFLOWROUTE:
                            m_currentInvId = m_provider.SendHTTPPDU(m_Device, answerCall, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password);
                            break;

                        case EPbxType.eBROADCLOUD:
                            m_currentInvId = m_provider.TranslateAndSendPDU(answerCall);
                            break;

                        default:
                            // Every PBX type not named above, including ones added to the enum
                            // later, falls back to SIP INFO addressed to m_Device.
                            m_currentInvId = m_provider.SendSipInfoPDU(m_Device, answerCall);
                            break;
                    }
                    m_currentAction = EDeviceAction.eAnswerCall;
                    DevicePrintPdu(answerCall, "Tx");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(answerCall, "Tx-ERROR");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                error = EError.eSERVERERROR;
            }
            return error;
        }

        //--------------------------------------------------------------------------------------------------//
        // CSTAp3 AnswerCall
        //--------------------------------------------------------------------------------------------------//
        public EError CSTAp3AnswerCall(CSTAp3XMLEd4.Ed4.ConnectionID connection)
        {
            EError error = EError.eSUCCESS;

            try
            {
                ClTrace.WriteLine("Device [{0}] Sends PDU AnswerCall", m_Device);

                CSTAp3XMLEd4.Ed4.AnswerCall answerCall = new CSTAp3XMLEd4.Ed4.AnswerCall();

                // Must translate to telURI to tel number and update DeviceID
                ((CSTAp3XMLEd4.Ed4.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = telURIToTel();

                answerCall.CallToBeAnswered.SetValue(connection);
                lock (m_provider)
                {
                    m_currentInvId = m_provider.SendXmlEd4PDU(answerCall);
                    m_currentAction = EDeviceAction.eAnswerCall;
                    DevicePrintPdu(answerCall, "Tx");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(answerCall, "Tx-ERROR");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                error = EError.eSERVERERROR;
            }
            return error;
        }

        //--------------------------------------------------------------------------------------------------//
        // Specifics AnswerCall
        public EError YlkAnswerCall(CSTAp3XMLEd3.Ed3.ConnectionID connection)
        {
            EError error = EError.eSUCCESS;

            try
            {
                ClTrace.WriteLine("Device [{0}] Sends PDU AnswerCall", m_Device);

                // Get the HttpAddress from ChannelInfotmation if available
                string httpAddress = (m_provider as CProvider).getMyHTTPAddress(m_Device);
                // The firmware version reported for the device chooses between the two URL
                // templates below.
                int version = (m_provider as CProvider).getMyVersion(m_Device);

                // Without a usable HTTP address (null, empty or whitespace) nothing is sent and
                // the result is eOUTOFSERVICE.
                if (!string.IsNullOrWhiteSpace(httpAddress))
                {
                    string httpMessage;
                    // Versions below 71 use the servlet key-press URL, and 71 and above use the
                    // cgi-bin global_message key request. Both templates contain the %USER%,
                    // %PASSWORD% and %PHONE% placeholders that are filled in below.
                    if (version < 71) // before yealink v71
                    {
                        httpMessage = "http://%USER%:%PASSWORD%@%PHONE%/servlet?" +
                            "key=F_HANDDOWN&" +
                            "btkeyvalue=BTKEY&" +
                            "btkeytext=&" +
                            "fk0=&" +
                            "fk1=&" +
                            "fk2=&" +
                            "fk3=&" +
                            "fk4=&" +
                            "ppk0=&" +
                            "pppLine=&" +
                            "pureip=1&" +
                            "test_sipq=0";
                    }
                    else
                    { 
                        //     http://<user>:<password>@<phone IP>/cgi-bin/global_message?
                        //     page=get_key
                        //     &device=2
                        //     &fk=0
                        //     &sk=2
                        //     &session=17
                        //     &lines=b1&response=_function_key_response(17,0,2,0xff5f) parameter response, double quote which links value must replace %22
                        httpMessage = "http://%USER%:%PASSWORD%@%PHONE%/cgi-bin/global_message?" +
                            "page=get_key" +
                            "&device=2" +
                            "&fk=0" +
                            "&sk=2" +
                            "&session=17" +
                            "&lines=b1" +
                            "&response=_function_key_response(17,0,2,0xff5f)";
                    }

                    if ((m_provider as CProvider).m_httpDirectRoot)
                    {
                        httpMessage = System.Text.RegularExpressions.Regex.Replace(httpMessage, "^http://[^/@]*@", "http://");
                    }
                    // Substitution runs after the optional stripping. In direct mode %USER% and
                    // %PASSWORD% no longer appear, so only %PHONE% is actually replaced.
                    httpMessage = httpMessage.Replace("%USER%", (m_provider as CProvider).m_pbxLink.Username);
                    httpMessage = httpMessage.Replace("%PASSWORD%", (m_provider as CProvider).m_pbxLink.Password);
                    httpMessage = httpMessage.Replace("%PHONE%", httpAddress);
                    
                    string directHttpMessage = httpMessage;
                    // In direct mode the finished URL is sent through the provider, with the
                    // credentials passed as separate arguments. The invoke id returned is not
                    // stored, so m_currentInvId keeps its previous value while m_currentAction
                    // becomes eSendHttp.
                    if ((m_provider as CProvider).m_httpDirectRoot)
                    {
                        // Send a GET direct HTTP to IP phone (with HTTP Live server)
                        lock (m_provider)
                        {
                            m_provider.SendHTTPPDU(m_Device, directHttpMessage, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password);
                            m_currentAction = EDeviceAction.eSendHttp;
                            DevicePrintPdu(httpMessage, "Tx");
                        }
                    }
                    else
                    {
                        // Send event to Timer conversation, first call, pick up handset
                        CGenericMessageEvent timerMessageEvent = new CGenericMessageEvent("IP-Phone", "Tx-PDU", httpMessage);
                        // Otherwise the URL is not sent from here. It is wrapped in an
                        // "IP-Phone"/"Tx-PDU" generic event addressed to the user's m_UserGuid,
                        // and no provider lock is needed.
                        sendGenericEvent(m_UserGuid, "", timerMessageEvent);
                    }
                }
                else
                {
                    error = EError.eOUTOFSERVICE;
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                error = EError.eSERVERERROR;
            }
            return error;
        }

        //--------------------------------------------------------------------------------------------------//
        // Specifics AnswerCall (Aastra Phone)
        public EError AastraPhoneAnswerCall(CSTAp3XMLEd3.Ed3.ConnectionID connection)
        {
            EError error = EError.eSUCCESS;

            try
            {
                ClTrace.WriteLine("Device [{0}] Sends PDU (AastraPhone) AnswerCall", m_Device);

                // Get the HttpAddress from ChannelInfotmation if available
                string httpAddress = (m_provider as CProvider).getMyHTTPAddress(m_Device);
                int version = (m_provider as CProvider).getMyVersion(m_Device);

                // Uses the same address check as the other HTTP phone builders: without an address
                // the result is eOUTOFSERVICE and no event is raised.
                if (!string.IsNullOrWhiteSpace(httpAddress))
                {
                    string httpMessage = string.Empty;

                    // Send event to Timer conversation, first call, pick up handset
                    CGenericMessageEvent timerMessageEvent = new CGenericMessageEvent("IP-Phone", "Tx-PDU", httpMessage);
                    sendGenericEvent(m_UserGuid, "", timerMessageEvent);
                }
                else
                {
                    error = EError.eOUTOFSERVICE;
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                error = EError.eSERVERERROR;
            }
            return error;
        }

        //--------------------------------------------------------------------------------------------------//
        // Specifics AnswerCall (Android Phone)
        public EError AndroidAnswerCall(CSTAp3XMLEd3.Ed3.ConnectionID connection)
        {
            EError error = EError.eSUCCESS;

            try
            {
                ClTrace.WriteLine("Device [{0}] Sends PDU (AastraPhone) AnswerCall", m_Device);

                // Get the HttpAddress from ChannelInfotmation if available
                string httpAddress = (m_provider as CProvider).getMyHTTPAddress(m_Device);
                int version = (m_provider as CProvider).getMyVersion(m_Device);

                // Without a usable HTTP address the result is eOUTOFSERVICE and nothing is sent.
                if (!string.IsNullOrWhiteSpace(httpAddress))
                {
                    // HTTP address
                    // http://<ip address>:<port>/sipPhone?user=<username>&password=<password>&uri=sip:<number>@<ip address>:<port>
                    //&cmd=action
                    //&device=<name of the device>
                    //&customCmd = HandDown
                    //&id = 1
                    //&key = false

                    // customCmd = HandDown will answer an incoming call
                    // customCmd = HandOff will initate an outgoing new call
                    // key = HandOff only and should be 0 and last value  be 0

                    string httpMessage = string.Empty;
                    // The credentials appear both in the user-info part and in the query, and the
                    // device number appears in the SIP URI and in the device parameter.
                    httpMessage = "http://%USER%:%PASSWORD%@%IPADDRESS%/sipPhone?" +
                      "user=%USER%&" +
                      "password=%PASSWORD%&" +
                      "uri=sip:%TELNUMBER%@%IPADDRESS%&" +
                      "cmd=action&" +
                      "device=%TELNUMBER%&" +
                      "customCmd=HandDown&" +
                      "id=1&" +
                      "key=0";

                    // String.Replace substitutes every occurrence of a placeholder. For device
                    // "200" and host "h", the URL therefore contains "uri=sip:200@h&" and
                    // "device=200&".
                    httpMessage = httpMessage.Replace("%USER%", (m_provider as CProvider).m_pbxLink.Username);
                    httpMessage = httpMessage.Replace("%PASSWORD%", (m_provider as CProvider).m_pbxLink.Password);
                    httpMessage = httpMessage.Replace("%IPADDRESS%", httpAddress);
                    httpMessage = httpMessage.Replace("%TELNUMBER%", m_Device);

                    string directHttpMessage = httpMessage;
                    // Unlike the eYLK builder, the user-info part is kept in direct mode. The
                    // credentials are still passed separately to SendHTTPPDU, and the returned
                    // invoke id is not stored.
                    if ((m_provider as CProvider).m_httpDirectRoot)
                    {
                        // Send a GET direct HTTP to IP phone (with HTTP Live server)
                        lock (m_provider)
                        {
                            m_provider.SendHTTPPDU(m_Device, directHttpMessage, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password);
                            m_currentAction = EDeviceAction.eSendHttp;
                            DevicePrintPdu(directHttpMessage, "Tx");
                        }
                    }
                    else
                    {
                        // Send event to Timer conversation, first call, pick up handset
                        CGenericMessageEvent timerMessageEvent = new CGenericMessageEvent("IP-Phone", "Tx-PDU", httpMessage);
                        sendGenericEvent(m_UserGuid, "", timerMessageEvent);
                    }
                }
                else
                {
                    error = EError.eOUTOFSERVICE;
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                error = EError.eSERVERERROR;
            }
            return error;
        }

        //--------------------------------------------------------------------------------------------------//
        // Method ClearConnection
        //--------------------------------------------------------------------------------------------------//
        public override EError ClearConnection(string szCall)
        {
            // An identifier that resolves to no connection gives eBADCALL without sending
            // anything.
            ClTrace.WriteLine("Device [{0}] Sends PDU ClearConnection Connection [{1}]", m_Device, szCall);
            CGenericConnection gC = getGenericConnection(szCall);
            if (gC != null)
            {
                return ClearConnection(ref gC);
            }
            return EError.eBADCALL;
        }
        public override EError ConferenceClearConnection(string szCall, string szOtherDevice)
        {
            ClTrace.WriteLine("Device [{0}] Sends PDU ConferenceClearConnection onto Connection [{1}], Other Device {2}", m_Device, szCall, szOtherDevice);

            CGenericConnection gC = getGenericConnection(szCall);
            if (gC != null)
            {
                // When the other party is this device, the request becomes a plain clear of the
                // connection. Otherwise the conference variant is used so that the other device's
                // leg is the one named.
                if (szOtherDevice != m_Device)
                {
                    return ConferenceClearConnection(ref gC, szOtherDevice);
                }
                else
                {
                    return ClearConnection(ref gC);
                }
            }
            return EError.eBADCALL;
        }
        public override EError ClearConnectionActive()
        {
            // Clears whatever getGenericActiveConnection returns, and reports eBADCALL when there
            // is no active connection.
            CGenericConnection gC = getGenericActiveConnection();
            if (gC != null)
            {
                ClTrace.WriteLine("Device [{0}] Sends PDU ClearConnectionActive Connection [{1}]", m_Device, gC.m_connectionId);
                return ClearConnection(ref gC);
            }
            return EError.eBADCALL;
        }
        #endregion
    }
}
