/*
 * Builds and sends call-control requests for a monitored device: consultation calls and call
 * diversion. The public divert entry points each pick a CGenericConnection (by id, the active one
 * or the queue-delivered one). DivertCall(ref ...) then maps it to the protocol-level connection
 * object and dispatches on m_ProtocolSubType to a per-protocol builder that fills a CSTA argument
 * or an XML PDU. Consultation calls start from a caller-supplied XML connection id, or for the
 * HTTP-driven variants from text templates. Provider sends run under a lock on m_provider and
 * update the shared fields m_currentInvId and m_currentAction, and exceptions inside the builders
 * are logged and returned as EError codes.
 */
using CSTAp1V3;
using CSTAp2V3;
using CSTAp3V3;
using Unigone.Asn1RT.Type;
using System;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;

using TWS_Logger;
using TWS_Constants;
using Telvirex.TWS.GenericClass;
using TWS_Interfaces;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        /// <summary>
        /// Builds an XML Ed3 ConsultationCall from the held call and the target, then picks the
        /// transport from m_pbxType. It writes telURIToTel() into the device number of the caller's
        /// own connection object before copying it into ExistingCall, so the caller sees that
        /// change.
        /// </summary>
        public EError CSTAp3ConsultationCall(CSTAp3XMLEd3.Ed3.ConnectionID connection, string szTo)
        {
            // Zero means the request was built and handed to the provider without an exception; it
            // says nothing about the PBX accepting it.
            EError res = 0;

            try
            {
                ClTrace.WriteLine(LM.Trace, MT.DeviceConsultationCallAvaya, m_Device, szTo);

                CSTAp3XMLEd3.Ed3.ConsultationCall consultationCall = new CSTAp3XMLEd3.Ed3.ConsultationCall();

                ((CSTAp3XMLEd3.Ed3.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = telURIToTel();
                ((CSTAp3XMLEd3.Ed3.ConnectionID)consultationCall.ExistingCall).SetValue(connection);
                ((CSTAp3XMLEd3.Ed3.DeviceID)consultationCall.ConsultedDevice).Number = telURIToDialString(szTo);

                // Sending and the updates to m_currentInvId and m_currentAction run in one block,
                // so other code locking the same provider cannot interleave between them.
                lock (m_provider)
                {
                    switch (m_pbxType)
                    {
                        // These three PBX types go over HTTP with the PBX link credentials. If
                        // m_provider is not a CProvider, the cast yields null and the resulting
                        // exception ends in CSTAConsultCallErr.
                        case EPbxType.ALIOS:
                        case EPbxType.ALMS:
                        case EPbxType.FXJS:
                            m_currentInvId = m_provider.SendHTTPPDU(m_Device, consultationCall, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password);
                            break;
                        // These types take the same PDU as an XML Ed3 message with no device or
                        // credentials attached.
                        case EPbxType.AVAYA:
                        case EPbxType.SPIRIT:
                        case EPbxType.AMPS:
                        case EPbxType.NETART:
                            m_currentInvId = m_provider.SendXmlEd3PDU(consultationCall);
                            break;
                        // Every PBX type not listed above, including ones added to EPbxType later,
                        // falls through to SIP INFO addressed by m_Device.
                        default:
                            m_currentInvId = m_provider.SendSipInfoPDU(m_Device, consultationCall);
                            break;
                    }

                    // Set even when the send returned -1, so the pending action always reflects
                    // the last attempt.
                    m_currentAction = EDeviceAction.StartOriginatedToAvaya;

                    DevicePrintPdu(consultationCall, " sent");
                    // A -1 invoke id is only logged here, so the method still returns 0.
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(consultationCall, " invId=-1");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                res = EError.CSTAConsultCallErr;
            }

            return res;
        }

        /// <summary>
        /// Ed4 variant of the consultation call. It puts m_Device itself, not telURIToTel(), into
        /// the caller's connection, and it always sends as XML Ed4 whatever m_pbxType is.
        /// </summary>
        public EError CSTAp3ConsultationCall(CSTAp3XMLEd4.Ed4.ConnectionID connection, string szTo)
        {
            EError res = 0;

            try
            {
                ClTrace.WriteLine(LM.Trace, MT.DeviceConsultationCallAvaya, m_Device, szTo);

                CSTAp3XMLEd4.Ed4.ConsultationCall consultationCall = new CSTAp3XMLEd4.Ed4.ConsultationCall();

                ((CSTAp3XMLEd4.Ed4.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = m_Device;
                ((CSTAp3XMLEd4.Ed4.ConnectionID)consultationCall.ExistingCall).SetValue(connection);
                ((CSTAp3XMLEd4.Ed4.DeviceID)consultationCall.ConsultedDevice).Number = telURIToDialString(szTo);

                lock (m_provider)
                {
                    m_currentInvId = m_provider.SendXmlEd4PDU(consultationCall);

                    m_currentAction = EDeviceAction.StartOriginatedToAvaya;

                    DevicePrintPdu(consultationCall, " sent");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(consultationCall, " invId=-1");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                res = EError.CSTAConsultCallErr;
            }

            return res;
        }

        /// <summary>
        /// Starts a consultation by driving the phone over HTTP templates instead of a CSTA PDU.
        /// With exactly one connection it sends a template chosen by firmware version. With zero or
        /// several connections it dials through MakeCall. The connection argument is not read.
        /// </summary>
        public EError YlkConsultationCall(CSTAp3XMLEd3.Ed3.ConnectionID connection, string szTo)
        {
            EError res = 0;

            try
            {
                ClTrace.WriteLine(LM.Trace, MT.DeviceConsultationCallAvaya, m_Device, szTo);
                ClTrace.WriteLine(LM.Trace, MT.DeviceStartConsultationCallYealink, m_Device);


                CProvider provYealink = (m_provider as CProvider);
                // Address and version are looked up per device; an empty or whitespace address
                // ends the method with HTTPMissingIPAddress and nothing is sent.
                string szMyIpAddress = provYealink.getMyHTTPAddress(m_Device);
                int iMyVersion = provYealink.getMyVersion(m_Device);

                if (!string.IsNullOrWhiteSpace(szMyIpAddress))
                {
                    // Example: with one call up the template path runs. With two calls (already
                    // consulting) or none, the branch at the end simply dials szTo.
                    if (p_genericConnections.Count == 1)
                    {
                        // CALL
                        if (iMyVersion < 71)
                        {
                            // OLD
                            string httpContent = Resource1.AlcatelT71Call;
                            // Placeholders are filled before the prefix strip below, so in this
                            // branch the stripped user-info already contains the substituted
                            // values.
                            httpContent = httpContent.Replace("{USR}", (m_provider as CProvider).m_pbxLink.Username);
                            httpContent = httpContent.Replace("{PWD}", (m_provider as CProvider).m_pbxLink.Password);
                            httpContent = httpContent.Replace("{IP}", szMyIpAddress);

                            if ((m_provider as CProvider).m_httpDirectRoot)
                            {
                                httpContent = System.Text.RegularExpressions.Regex.Replace(httpContent, "^http://[^/@]*@", "http://");
                            }

                            string httpRequest = httpContent;

                            // In direct mode the request goes out through the provider, with
                            // credentials passed as separate arguments.
                            if (((m_provider as CProvider).m_httpDirectRoot))
                            {
                                lock (m_provider)
                                {
                                    // The invoke id returned here is not stored, so m_currentInvId
                                    // keeps its previous value.
                                    m_provider.SendHTTPPDU(m_Device, httpRequest, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password);

                                    m_currentAction = EDeviceAction.StartOriginatedToYealink;

                                    DevicePrintPdu(httpContent, " sent");
                                }
                            }
                            else
                            {
                                // Without direct mode the request text is not sent by this server.
                                // It is wrapped in a CGenericMessageEvent and handed to
                                // sendGenericEvent for the user in m_UserGuid.
                                CGenericMessageEvent genericMessageEvent = new CGenericMessageEvent("nhtsafHttpNoDirect", "XML/SOAP", httpRequest);
                                sendGenericEvent(m_UserGuid, "", genericMessageEvent);
                            }

                            // Runs in both the direct and the event-relay cases, right after the
                            // template request is issued.
                            MakeCall(szTo);

                        }
                        else
                        {
                            // Here the strip runs before placeholder substitution, so it removes
                            // the raw placeholder user-info rather than real values.
                            string httpContent = Resource1.AlcatelT71CallEx;
                            if ((m_provider as CProvider).m_httpDirectRoot)
                            {
                                httpContent = System.Text.RegularExpressions.Regex.Replace(httpContent, "^http://[^/@]*@", "http://");
                            }
                            httpContent = httpContent.Replace("{USR}", (m_provider as CProvider).m_pbxLink.Username);
                            httpContent = httpContent.Replace("{PWD}", (m_provider as CProvider).m_pbxLink.Password);
                            httpContent = httpContent.Replace("{IP}", szMyIpAddress);
                            // szTo goes into {DN} as given, without the telURIToDialString
                            // conversion that the CSTA builders apply.
                            httpContent = httpContent.Replace("{DN}", szTo);

                            string httpRequest = httpContent;

                            if (((m_provider as CProvider).m_httpDirectRoot))
                            {
                                lock (m_provider)
                                {
                                    m_provider.SendHTTPPDU(m_Device, httpRequest, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password);

                                    m_currentAction = EDeviceAction.StartOriginatedToYealink;

                                    DevicePrintPdu(httpContent, " sent");
                                }
                            }
                            else
                            {
                                CGenericMessageEvent genericMessageEvent = new CGenericMessageEvent("nhtsafHttpNoDirect", "XML/SOAP", httpRequest);
                                sendGenericEvent(m_UserGuid, "", genericMessageEvent);
                            }
                        }
                        // Whatever was set inside the lock, after either template branch the
                        // pending action ends as StartOriginatedToAvaya.
                        m_currentAction = EDeviceAction.StartOriginatedToAvaya;
                    }
                    else
                    {
                        // Zero or several existing connections skip the HTTP path entirely.
                        MakeCall(szTo);
                    }
                }
                else
                {
                    // The IP check comes first, so a missing address blocks even the MakeCall
                    // path.
                    res = EError.HTTPMissingIPAddress;
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                res = EError.CSTAConsultCallErr;
            }

            return res;
        }

        /// <summary>
        /// Same shape as the other HTTP phone variants. It checks the phone's HTTP address, then
        /// with exactly one connection only records StartOriginatedToAvaya as the pending action,
        /// and otherwise dials szTo through MakeCall.
        /// </summary>
        public EError AastraPhoneConsultationCall(CSTAp3XMLEd3.Ed3.ConnectionID connection, string szTo)
        {
            EError res = 0;

            try
            {
                ClTrace.WriteLine(LM.Trace, MT.DeviceStartConsultationCallAastra, m_Device, szTo);
                ClTrace.WriteLine(LM.Trace, MT.DeviceStartConsultationCallAastra, m_Device);

                CProvider provAastraPhone = (m_provider as CProvider);
                string szMyIpAddress = provAastraPhone.getMyHTTPAddress(m_Device);
                int iMyVersion = provAastraPhone.getMyVersion(m_Device);

                if (!string.IsNullOrWhiteSpace(szMyIpAddress))
                {
                    if (p_genericConnections.Count == 1)
                    {
                        m_currentAction = EDeviceAction.StartOriginatedToAvaya;
                    }
                    else
                    {
                        MakeCall(szTo);
                    }
                }
                else
                {
                    // No address means no action at all, including no MakeCall.
                    res = EError.HTTPMissingIPAddress;
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                res = EError.CSTAConsultCallErr;
            }

            return res;
        }

        /// <summary>
        /// With exactly one connection it posts a CGenericMessageEvent to the user in m_UserGuid
        /// and records the pending action. With zero or several connections it dials through
        /// MakeCall. A missing HTTP address returns HTTPMissingIPAddress.
        /// </summary>
        public EError AndroidConsultationCall(CSTAp3XMLEd3.Ed3.ConnectionID connection, string szTo)
        {
            EError res = 0;

            try
            {
                ClTrace.WriteLine(LM.Trace, MT.DeviceStartConsultationCallAndroid, m_Device, szTo);
                ClTrace.WriteLine(LM.Trace, MT.DeviceStartConsultationCallAndroid, m_Device);

                CProvider provAndroid = (m_provider as CProvider);
                string szMyIpAddress = provAndroid.getMyHTTPAddress(m_Device);
                int iMyVersion = provAndroid.getMyVersion(m_Device);

                if (!string.IsNullOrWhiteSpace(szMyIpAddress))
                {
                    if (p_genericConnections.Count == 1)
                    {
                        string soapRequest = String.Empty;
                        CGenericMessageEvent genericMessageEvent = new CGenericMessageEvent("nhtsafHttpNoDirect", "XML/SOAP", soapRequest);
                        sendGenericEvent(m_UserGuid, "", genericMessageEvent);

                        m_currentAction = EDeviceAction.StartOriginatedToAvaya;
                     }
                    else
                    {
                        MakeCall(szTo);
                    }
                }
                else
                {
                    res = EError.HTTPMissingIPAddress;
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                res = EError.CSTAConsultCallErr;
            }

            return res;
        }

        /// <summary>
        /// Diverting a call to the device's own number is refused with BadParameter. This is an
        /// exact string comparison, so the same number written in another format passes the check.
        /// </summary>
        public override EError DivertCall(string szCco, string szTo)
        {
            ClTrace.WriteLine(LM.Trace, MT.DeviceStartDivert, m_Device, szTo);
            if (m_Device == szTo)
                return EError.BadParameter;

            // An unknown szCco yields null, which DivertCall(ref ...) turns into BadConnectionID.
            CGenericConnection connection = this.getGenericConnection(szCco);
            return DivertCall(ref connection, szTo);
        }

        /// <summary>
        /// Diverts a queued call and, before sending, tells the destination Device what to
        /// auto-answer. Unlike DivertCall, it does not refuse szTo equal to m_Device.
        /// </summary>
        public override EError DivertCallFromQueue(string szCco, string szTo)
        {
            ClTrace.WriteLine(LM.Trace, MT.DeviceStartDivertFromQueue, m_Device, szTo);

            CGenericConnection connection = this.getGenericConnection(szCco);
            if (connection == null)
                return EError.BadConnectionID;
            object cstaConnection = getCSTAConnectionID(connection.m_connectionId);

            string szCallId = null;
            // Extracts a text call id in the form each protocol uses. Phase 1 and 2 use the hex of
            // the call octet string, phase 3 uses getConnectionIdToString, and the XML editions
            // use the CallID element. Any other subtype leaves szCallId null.
            switch (m_ProtocolSubType)
            {
                case EProcoleSubType.CstaPhase1:
                    szCallId = ((Unigone.Asn1RT.Type.Asn1OctetStringType)((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)cstaConnection).call()).HexStringValue;
                    break;
                case EProcoleSubType.CstaPhase2:
                    szCallId = ((Unigone.Asn1RT.Type.Asn1OctetStringType)((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)cstaConnection).call()).HexStringValue;
                    break;
                case EProcoleSubType.CstaPhase3:
                    szCallId = getConnectionIdToString((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)cstaConnection);
                    break;
                case EProcoleSubType.XmlCstaEd3:
                case EProcoleSubType.XmlCstaEd5:
                case EProcoleSubType.XmlCstaEd5p3:
                case EProcoleSubType.XmlCstaEd5p4:
                case EProcoleSubType.XmlCstaEd5_2:
                    szCallId = ((CSTAp3XMLEd3.Ed3.ConnectionID)cstaConnection).Choice.Sequence.CallID;
                    break;
                case EProcoleSubType.XmlCstaEd4:
                    szCallId = ((CSTAp3XMLEd4.Ed4.ConnectionID)cstaConnection).Choice.Sequence.CallID;
                    break;
            }

            // Only runs when the destination is itself a device known to the monitor; otherwise
            // the divert proceeds without setting m_autoAnswerFrom.
            object cDeviceDestination = this.m_genericApplication.m_genericMonitor.getDeviceByNumber(szTo);
            if (cDeviceDestination != null)
            {
                Device asteriskDestination = cDeviceDestination as Device;
                // Supervision-type destinations are skipped, so they never get m_autoAnswerFrom
                // set from here.
                if (asteriskDestination.m_CDevice.Type != EDeviceType.Supervision)
                {
                    // For TWS and ASTERISK the stored value is the destination number. For every
                    // other PBX type it is the call id extracted above.
                    if ((m_pbxType == EPbxType.TWS) || (m_pbxType == EPbxType.ASTERISK))
                    {
                        asteriskDestination.m_autoAnswerFrom = szTo;
                    }
                    else
                    {
                        asteriskDestination.m_autoAnswerFrom = szCallId;
                    }
                }
            }

            return DivertCall(ref connection, szTo);
        }
        /// <summary>
        /// Diverts whichever connection getGenericActiveConnection returns. With no active
        /// connection it returns BadConnectionID, and a target equal to m_Device is refused first.
        /// </summary>
        public override EError DivertCallActive(string szTo)
        {
            if (m_Device == szTo)
                return EError.BadParameter;

            CGenericConnection cConnection = this.getGenericActiveConnection();
            if (cConnection != null)
            {
                ClTrace.WriteLine(LM.Trace, MT.DeviceStartDivertActive, m_Device, cConnection.m_connectionId, szTo);
                return DivertCall(ref cConnection, szTo);
            }
            else
            {
                return EError.BadConnectionID;
            }
        }
        /// <summary>
        /// Diverts the connection delivered from a queue. No self-target check is made here, unlike
        /// DivertCall and DivertCallActive.
        /// </summary>
        public override EError DivertCallQueued(string szTo)
        {
            CGenericConnection cConnection = this.getQueueDeliveredConnection();
            if (cConnection != null)
            {
                ClTrace.WriteLine(LM.Trace, MT.DeviceStartDivertQueued, m_Device, cConnection.m_connectionId, szTo);
                return DivertCall(ref cConnection, szTo);
            }
            else
            {
                return EError.BadConnectionID;
            }
        }

        /// <summary>
        /// Central divert dispatcher shared by all the public divert methods. It validates the
        /// connection, converts it to the protocol object and calls the builder matching
        /// m_ProtocolSubType. The builder's EError, or CSTADivertCallErr on an exception, is
        /// returned.
        /// </summary>
        public EError DivertCall(ref CGenericConnection connection, string szTo)
        {
            EError res = 0;

            if (connection == null)
            {
                ClTrace.WriteLine(LM.Trace, MT.DeviceStartDivertErrInvalidParam, m_Device);
                return EError.BadConnectionID;
            }
            // A generic connection with no matching protocol-level id is rejected here, before
            // anything is locked or built.
            Object cConnection = getCSTAConnectionID(connection.m_connectionId);
            
            if (cConnection == null)
            {
                ClTrace.WriteLine(LM.Trace, MT.DeviceStartDivertErrInvalidParamNull, m_Device, connection.m_connectionId);
                return EError.BadConnectionID;
            }
            // The device lock is taken here and each builder then locks m_provider, so the order
            // is device first, then provider.
            lock (this)
            {
                try
                {
                    // A subtype not listed leaves res at 0, so the call reports success without
                    // anything being sent.
                    switch (m_ProtocolSubType)
                    {
                        case EProcoleSubType.CstaPhase1:
                            res = CSTAp1DivertCall((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)cConnection, szTo); ;
                            break;
                        case EProcoleSubType.CstaPhase2:
                            res = CSTAp2DivertCall((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)cConnection, szTo); ;
                            break;
                        case EProcoleSubType.CstaPhase3:
                            res = CSTAp3DivertCall((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)cConnection, szTo); ;
                            break;
                        // Ed3 and all Ed5 subtypes carry Ed3 connection objects. The Ed3 builder
                        // itself switches to the Ed5 message layout when m_pbxType is AVAYA.
                        case EProcoleSubType.XmlCstaEd3:
                        case EProcoleSubType.XmlCstaEd5:
                        case EProcoleSubType.XmlCstaEd5p3:
                        case EProcoleSubType.XmlCstaEd5p4:
                        case EProcoleSubType.XmlCstaEd5_2:
                            if (m_pbxType == EPbxType.AVAYA)
                                res = CSTAp3DivertCall((CSTAp3XMLEd3.Ed3.ConnectionID)cConnection, szTo);
                            else
                                res = CSTAp3DivertCall((CSTAp3XMLEd3.Ed3.ConnectionID)cConnection, szTo); 
                            break;
                        case EProcoleSubType.XmlCstaEd4:
                            res = CSTAp3DivertCall((CSTAp3XMLEd4.Ed4.ConnectionID)cConnection, szTo);
                            break;
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    res = EError.CSTADivertCallErr;
                }

                return res;
            }
        }

        /// <summary>
        /// Phase 1 divert puts the call and the new destination inside the Deflect alternative of
        /// DivertInfo, with szTo as a raw dialling number and no conversion.
        /// </summary>
        public EError CSTAp1DivertCall(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID connection, string szTo)
        {
            EError res = 0;

            try
            {
                ClTrace.WriteLine(LM.Trace, MT.DeviceStartDivertCstaPhase1, m_Device, szTo);
                CSTAp1V3.CSTA_divert_call.DivertCallArgument divertCall = new CSTAp1V3.CSTA_divert_call.DivertCallArgument();

                ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp1V3.CSTA_device_feature_types.DivertInfo)divertCall.DivertInfo).Deflect.CallToBeDiverted).SetValue(connection);
                ((CSTAp1V3.CSTA_device_identifiers.DeviceID)((CSTAp1V3.CSTA_device_identifiers.ExtendedDeviceID)((CSTAp1V3.CSTA_device_identifiers.CalledDeviceID)((CSTAp1V3.CSTA_device_feature_types.DivertInfo)divertCall.DivertInfo).Deflect.NewDestination).DeviceIdentifier).DeviceIdentifier).DialingNumber = szTo;

                // m_cstap1pdu is a reused field, so writing its opcode and argument and sending it
                // happen inside one lock. Otherwise a concurrent request could swap the argument
                // before the send.
                lock (m_provider)
                {
                    ((CSTAp1V3.Remote_Operations_Information_Objects.Code)m_cstap1pdu.Invoke.Opcode).SetValue(CSTAp1V3.CSTA_divert_call.divertCall_object.operationCode);
                    m_cstap1pdu.Invoke.Argument = divertCall;

                    m_currentInvId = m_provider.SendPDU(m_cstap1pdu);
                    m_currentAction = EDeviceAction.StartDivert;

                    DevicePrintPdu(m_cstap1pdu, " sent");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap1pdu, " invId=-1");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                res = EError.CSTADivertCallErr;
            }

            return res;
        }
        /// <summary>
        /// Phase 2 divert is laid out like phase 1, and also attaches correlator data for the
        /// matching generic connection.
        /// </summary>
        public EError CSTAp2DivertCall(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID connection, string szTo)
        {
            EError res = 0;

            try
            {
                ClTrace.WriteLine(LM.Trace, MT.DeviceStartDivertCstaPhase2, m_Device, szTo);
                CSTAp2V3.CSTA_divert_call.DivertCallArgument divertCall = new CSTAp2V3.CSTA_divert_call.DivertCallArgument();

                ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp2V3.CSTA_device_feature_types.DivertInfo)divertCall.DivertInfo).Deflect.CallToBeDiverted).SetValue(connection);
                ((CSTAp2V3.CSTA_device_identifiers.DeviceID)((CSTAp2V3.CSTA_device_identifiers.ExtendedDeviceID)((CSTAp2V3.CSTA_device_identifiers.CalledDeviceID)((CSTAp2V3.CSTA_device_feature_types.DivertInfo)divertCall.DivertInfo).Deflect.NewDestination).DeviceIdentifier).DeviceIdentifier).DialingNumber = szTo;

                // The generic connection is found again from the protocol-level id, and its
                // correlator text is sent as UTF-8 bytes.
                CGenericConnection conn = getConnection(connection);
                divertCall.CorrelatorData = Encoding.UTF8.GetBytes(getCorrelatorData(ref conn));

                lock (m_provider)
                {
                    ((CSTAp2V3.Remote_Operations_Information_Objects.Code)m_cstap2pdu.Invoke.Opcode).SetValue(CSTAp2V3.CSTA_divert_call.divertCall_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = divertCall;

                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
                    m_currentAction = EDeviceAction.StartDivert;

                    DevicePrintPdu(m_cstap2pdu, " sent");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, " invId=-1");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                res = EError.CSTADivertCallErr;
            }

            return res;
        }
        /// <summary>
        /// Phase 3 uses the DeflectCall operation, whose argument holds CallToBeDiverted and
        /// NewDestination directly rather than inside a DivertInfo wrapper.
        /// </summary>
        public EError CSTAp3DivertCall(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID connection, string szTo)
        {
            EError res = 0;

            try
            {
                ClTrace.WriteLine(LM.Trace, MT.DeviceStartDivertCstaPhase3, m_Device, szTo);
                CSTAp3V3.CSTA_deflect_call.DeflectCallArgument deflectCall = new CSTAp3V3.CSTA_deflect_call.DeflectCallArgument();

                ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)deflectCall.CallToBeDiverted).SetValue(connection);
                ((CSTAp3V3.CSTA_device_identifiers.DeviceID)deflectCall.NewDestination).DeviceIdentifier.DialingNumber = szTo;

                lock (m_provider)
                {
                    ((CSTAp3V3.Remote_Operations_Information_Objects.Code)m_cstap3pdu.Invoke.Opcode).SetValue(CSTAp3V3.CSTA_deflect_call.deflectCall_object.operationCode);
                    m_cstap3pdu.Invoke.Argument = deflectCall;

                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
                    m_currentAction = EDeviceAction.StartDivert;

                    DevicePrintPdu(m_cstap3pdu, " sent");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap3pdu, " invId=-1");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                res = EError.CSTADivertCallErr;
            }

            return res;
        }

        /// <summary>
        /// XML divert for the Ed3 and Ed5 subtypes. Any PBX type other than AVAYA gets an Ed3
        /// DeflectCall with one destination. AVAYA gets an Ed5 DeflectCall whose destination is a
        /// device list. The transport is chosen by m_pbxType in the same way.
        /// </summary>
        public EError CSTAp3DivertCall(CSTAp3XMLEd3.Ed3.ConnectionID connection, string szTo)
        {
            EError res = 0;

            try
            {
                ClTrace.WriteLine(LM.Trace, MT.DeviceStartDivertCstaPhase3, m_Device, szTo);

                Object pdu = null;

                // This branch writes telURIToTel() into the caller's connection object, as the Ed3
                // consultation call does.
                if (m_pbxType != EPbxType.AVAYA)
                {
                    CSTAp3XMLEd3.Ed3.DeflectCall deflectCall = new CSTAp3XMLEd3.Ed3.DeflectCall();

                    ((CSTAp3XMLEd3.Ed3.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = telURIToTel();
                    ((CSTAp3XMLEd3.Ed3.ConnectionID)deflectCall.CallToBeDiverted).SetValue(connection);
                    ((CSTAp3XMLEd3.Ed3.DeviceID)deflectCall.NewDestination).Number = telURIToDialString(szTo); ;

                    pdu = deflectCall;
                }
                else
                {
                    // Only the CallID is copied into a fresh Ed5 connection, so the caller's
                    // connection object is left unchanged on this path.
                    CSTAp3XMLEd5.Ed5.ConnectionID con = new CSTAp3XMLEd5.Ed5.ConnectionID();
                    con.Choice.Sequence.CallID = connection.Choice.Sequence.CallID;
                    CSTAp3XMLEd5.Ed5.DeflectCall deflectCall = new CSTAp3XMLEd5.Ed5.DeflectCall();

                    // A non-blank m_currentPhoneSet takes priority as the local device number. A
                    // null, empty or whitespace value falls back to telURIToTel().
                    if (!string.IsNullOrWhiteSpace(m_currentPhoneSet))
                    {
                        ((CSTAp3XMLEd5.Ed5.LocalDeviceID)con.Choice.Sequence.DeviceID).Number = m_currentPhoneSet;
                    }
                    else
                    {
                        ((CSTAp3XMLEd5.Ed5.LocalDeviceID)con.Choice.Sequence.DeviceID).Number = telURIToTel();
                    }

                    ((CSTAp3XMLEd5.Ed5.ConnectionID)deflectCall.CallToBeDiverted).SetValue(con);

                    CSTAp3XMLEd5.Ed5.DeviceID dev = new CSTAp3XMLEd5.Ed5.DeviceID();
                    dev.Number = telURIToDialString(szTo);

                    CSTAp3XMLEd5.Ed5.DeviceIDList deviceIdList = new CSTAp3XMLEd5.Ed5.DeviceIDList();
                    // A fresh list is assigned before Add, so the destination list ends up holding
                    // exactly the one converted szTo.
                    deviceIdList.Device_list.SetValue(new CSTAp3XMLEd5.Ed5.DeviceIDList._device_list());
                    deviceIdList.Device_list.Add(dev);
                    ((CSTAp3XMLEd5.Ed5.DeviceIDList)deflectCall.NewDestination).SetValue(deviceIdList);

                    pdu = deflectCall;
                }
                lock (m_provider)
                {
                    // SPIRIT, AMPS and NETART send Ed3 XML and AVAYA sends Ed5 XML. Every other
                    // type, including the HTTP types used for consultation calls, goes over SIP
                    // INFO here.
                    switch (m_pbxType)
                    {
                        case EPbxType.SPIRIT:
                        case EPbxType.AMPS:
                        case EPbxType.NETART:
                            m_currentInvId = m_provider.SendXmlEd3PDU(pdu);
                            break;
                        case EPbxType.AVAYA:
                            m_currentInvId = m_provider.SendXmlEd5PDU(pdu);
                            break;
                        default:
                            m_currentInvId = m_provider.SendSipInfoPDU(m_Device, pdu);
                            break;
                    }

                    // The pending action is recorded after the send whatever invoke id came back,
                    // and a -1 id is only logged, so the result can still be 0.
                    m_currentAction = EDeviceAction.StartDivert;

                    DevicePrintPdu(pdu, " sent");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(pdu, " invId=-1");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                res = EError.CSTADivertCallErr;
            }

            return res;
        }
    }
}
