/*
 * Sends CSTA device queries for one monitored device and blocks until each reply arrives.
 * QueryDevice picks a routine by protocol subtype. The binary phase 1, 2 and 3 routines fill the
 * shared invoke PDU for their phase with an opcode and an argument naming m_Device, while the XML
 * and SIP subtypes build Ed3 messages. Most routines follow one sequence: under the m_provider
 * lock they set the PDU, send it, keep the invoke id in m_currentInvId and register it with the
 * generic monitor, then wait on that id outside the lock. The result is the invoke id, or -1 after
 * a caught exception.
 */
using System;
using Unigone.Asn1RT.Type; 

using TWS_Constants;
using TWS_Logger;
using Telvirex.TWS.GenericClass;
using TWS_Database;


using CSTAp2V3.Remote_Operations_Information_Objects;  
using CSTAp2V3.Remote_Operations_Generic_ROS_PDUs;  
using CSTAp2V3.CSTA_device_identifiers;  
using CSTAp2V3.CSTA_extension_types;  
using Telvirex.TWS.Server.CTI;
using System.IO;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        /// <summary>
        /// Asks for the agent state of m_Device with the phase 3 GetAgentState operation and
        /// returns once the monitor signals the reply. The result is the invoke id used, or -1 if
        /// any step throws.
        /// </summary>
        private long CSTAp3QueryAgentState()
        {
            try
            {
                TWS_Logger.ClTrace.WriteLine(TWS_Constants.Constants.MSG100486, m_Device);

                CSTAp3V3.CSTA_get_agent_state.GetAgentStateArgument arg = new CSTAp3V3.CSTA_get_agent_state.GetAgentStateArgument();
                ((CSTAp3V3.CSTA_device_identifiers.DeviceID)arg.Device).DeviceIdentifier.DialingNumber = m_Device;

                // Filling the shared m_cstap3pdu and sending it both happen under the provider
                // lock, so no other sender on the same provider can swap the opcode or argument
                // between the two steps.
                lock (m_provider)
                {
                    m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_get_agent_state.getAgentState_object.operationCode);
                    m_cstap3pdu.Invoke.Argument = arg;
                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);

                    // Registering the invoke id with the monitor lets the reply be matched back to
                    // this device. The registration is made even when SendPDU returned -1.
                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);

                    DevicePrintPdu(m_cstap3pdu, TWS_Constants.Constants.MSG100375);

                    // A -1 from SendPDU marks a failed send. The PDU is logged a second time under
                    // a separate message, and the code still goes on to wait on -1.
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap3pdu, TWS_Constants.Constants.MSG100734);
                    }
                }


                // The wait happens after the lock is released, so other senders on this provider
                // are not held off while this device blocks for its reply.
                m_genericApplication.m_genericMonitor.waitResponseEvent((long)m_currentInvId);
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
                return -1;
            }

            return m_currentInvId;

        }

        /// <summary>
        /// Runs a feature query for this device and puts the invoke id in Id. Id starts at 0 and
        /// stays 0 for a subtype that no case lists. The helpers catch their own exceptions and
        /// return -1 or an earlier id, so those failures show only in Id. EGENERICERROR is returned
        /// only when an exception reaches this method.
        /// </summary>
        public override TWS_Constants.EError QueryDevice(Int16 intFeature, ref Int64 Id)
        {
            Id = 0;
            TWS_Constants.EError _RetVal = TWS_Constants.EError.EOK;

            TWS_Logger.ClTrace.WriteLine(TWS_Constants.Constants.MSG100488, m_Device, intFeature);

            // Locking on the device serialises queries for it, since every helper writes
            // m_currentInvId and then waits on it.
            lock (this)
            {
                try
                {
                    switch (m_ProtocolSubType)
                    {
                        case TWS_Constants.EProcoleSubType.ETAPI:
                            Id = CSTAp1QueryDevice(intFeature);
                            break;
                        // ECSTA and ECSTA2 both use the phase 2 encoding.
                        case TWS_Constants.EProcoleSubType.ECSTA:
                        case TWS_Constants.EProcoleSubType.ECSTA2:
                            Id = CSTAp2QueryDevice(intFeature);
                            break;
                        case TWS_Constants.EProcoleSubType.ECSTA3:
                            Id = CSTAp3QueryDevice(intFeature);
                            break;
                        // SIP devices take the same XML Ed3 path as ECSTAXML3.
                        case TWS_Constants.EProcoleSubType.ECSTAXML3:
                        case TWS_Constants.EProcoleSubType.ESIP:
                            Id = CSTAp3XMLQueryDevice(intFeature);
                            break;
                    }
                    return _RetVal;
                    #region Catch
                }
                catch (Exception e)
                {
                    TWS_Logger.CLogger.Error(e);
                    _RetVal = TWS_Constants.EError.EGENERICERROR;
                }
                #endregion
            }
            return _RetVal;
        }

        /// <summary>
        /// Phase 1 query: sends QueryDevice with the feature code as given, then blocks until the
        /// reply. Returns the invoke id, or -1 if something throws.
        /// </summary>
        private long CSTAp1QueryDevice(Int16 intFeature)
        {
            try
            {
                TWS_Logger.ClTrace.WriteLine(TWS_Constants.Constants.MSG100379, m_Device, intFeature);


                CSTAp1V3.CSTA_query_device.QueryDeviceArgument arg = new CSTAp1V3.CSTA_query_device.QueryDeviceArgument();
                ((CSTAp1V3.CSTA_device_identifiers.DeviceID)arg.Device).DialingNumber = m_Device;
                // intFeature is passed through unchecked, so unlike the phase 3 routines any value
                // is sent.
                arg.Feature = intFeature;


                lock (m_provider)
                {
                    m_cstap1pdu.Invoke.Opcode.SetValue(CSTAp1V3.CSTA_query_device.queryDevice_object.operationCode);
                    m_cstap1pdu.Invoke.Argument = arg;
                    // Phase 1 has its own m_cstap1pdu but takes the same provider lock as the
                    // other phases.
                    m_currentInvId = m_provider.SendPDU(m_cstap1pdu);

                    this.m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);

                    DevicePrintPdu(m_cstap1pdu, TWS_Constants.Constants.MSG100375);

                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap1pdu, TWS_Constants.Constants.MSG100734);
                    }
                }

                m_genericApplication.m_genericMonitor.waitResponseEvent((long)m_currentInvId);
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
                return -1;
            }

            return m_currentInvId;

        }

        /// <summary>
        /// Chooses the phase 2 query by PBX type. For SIP_TserverGeneric nothing is sent and 0 is
        /// returned. SIP_OtherServerGeneric runs the multi-round forwarding query. Any other type
        /// sends a plain QueryDevice only when m_LastError is EOK; otherwise -1 is returned without
        /// sending.
        /// </summary>
        private long CSTAp2QueryDevice(Int16 intFeature)
        {
            TWS_Logger.ClTrace.WriteLine(TWS_Constants.Constants.MSG100696, m_Device, intFeature);

            if (m_pbxType == TWS_Constants.EPbxType.SIP_TserverGeneric)
                return 0;
            else if (m_pbxType == TWS_Constants.EPbxType.SIP_OtherServerGeneric)
            {
                // The helper's own return value is dropped. The value returned below is whatever
                // m_currentInvId holds afterwards, which after a caught exception can be the id of
                // an earlier request.
                CSTAp2QueryDeviceA5000(intFeature); 
            }
            else if (m_LastError == TWS_Constants.EServerError.EOK)
            {
                CSTAp2QueryDeviceAll(intFeature);
            }
            else return -1;

            return m_currentInvId;

        }

        /// <summary>
        /// Logs the device's state, including its last error, device type, whether its SIP
        /// configuration marks it as monitored by the server, PBX type and protocol. It then always
        /// runs CSTAp3QueryDeviceAll, whatever those values are, and returns the m_currentInvId
        /// field rather than the helper's result.
        /// </summary>
        private long CSTAp3QueryDevice(Int16 intFeature)
        {
            // isMonitoredByServer is false whenever m_CDevice or its SipConfiguration is null. It
            // only selects which message goes into the trace.
            bool isMonitoredByServer = (m_CDevice != null && m_CDevice.SipConfiguration != null && m_CDevice.SipConfiguration.IsMonitoredByServer);
            TWS_Logger.ClTrace.WriteLine(TWS_Constants.Constants.MSG100703, m_Device, intFeature, m_LastError.ToString(), m_DeviceType.ToString(), isMonitoredByServer ? TWS_Constants.Constants.MSG202048 : TWS_Constants.Constants.MSG202047, m_pbxType, m_CDevice?.Protocole);

            CSTAp3QueryDeviceAll(intFeature);

            return m_currentInvId;
        }

        /// <summary>
        /// XML Ed3 query for feature 0 (GetMessageWaitingIndicator), 1 (GetDoNotDisturb) or 2
        /// (GetForwarding); any other value is only logged. Nothing is sent while m_LastError is
        /// not EOK. Only feature 2 registers the invoke id with the monitor and waits. Features 0
        /// and 1 return right after sending.
        /// </summary>
        private long CSTAp3XMLQueryDevice(Int16 intFeature)
        {
            try
            {
                TWS_Logger.ClTrace.WriteLine(TWS_Constants.Constants.MSG100822, m_Device, intFeature);

                if (m_LastError != TWS_Constants.EServerError.EOK)
                {
                    return -1;
                }

                if (intFeature == 0)
                {
                    // The message-waiting and forwarding requests address the device through
                    // telURIToTel(), while the do-not-disturb request below uses m_Device
                    // unchanged.
                    CSTAp3XMLEd3.Ed3.GetMessageWaitingIndicator arg = new CSTAp3XMLEd3.Ed3.GetMessageWaitingIndicator();
                    ((CSTAp3XMLEd3.Ed3.DeviceID)arg.Device).Number = telURIToTel();

                    lock (m_provider)
                    {
                        // These four PBX types get the Ed3 message directly through SendXmlEd3PDU.
                        // Every other type gets it wrapped by SendSipInfoPDU, addressed to
                        // m_Device.
                        switch (m_pbxType)
                        {
                            case TWS_Constants.EPbxType.MPPU:
                            case TWS_Constants.EPbxType.SIP:
                            case TWS_Constants.EPbxType.SIP_MPPU:
                            case TWS_Constants.EPbxType.SIP_SERVER:
                                m_currentInvId = m_provider.SendXmlEd3PDU(arg);
                                break;
                            default:
                                m_currentInvId = m_provider.SendSipInfoPDU(m_Device, arg);
                                break;
                        }
                        // m_currentAction is set after the send, still under the provider lock.
                        // All three feature branches set this same action value.
                        m_currentAction = TWS_Constants.EDeviceAction.EGetDeviceMessagesWaiting;

                        DevicePrintPdu(arg, TWS_Constants.Constants.MSG100375);

                        if (m_currentInvId == -1)
                        {
                            DevicePrintPdu(arg, TWS_Constants.Constants.MSG100734);
                        }
                    }

                }
                else if (intFeature == 1)
                {
                    CSTAp3XMLEd3.Ed3.GetDoNotDisturb arg = new CSTAp3XMLEd3.Ed3.GetDoNotDisturb();
                    ((CSTAp3XMLEd3.Ed3.DeviceID)arg.Device).Number = m_Device;

                    lock (m_provider)
                    {
                        switch (m_pbxType)
                        {
                            case TWS_Constants.EPbxType.MPPU:
                            case TWS_Constants.EPbxType.SIP:
                            case TWS_Constants.EPbxType.SIP_MPPU:
                            case TWS_Constants.EPbxType.SIP_SERVER:
                                m_currentInvId = m_provider.SendXmlEd3PDU(arg);
                                break;
                            default:
                                m_currentInvId = m_provider.SendSipInfoPDU(m_Device, arg);
                                break;
                        }
                        m_currentAction = TWS_Constants.EDeviceAction.EGetDeviceMessagesWaiting;
                        DevicePrintPdu(arg, TWS_Constants.Constants.MSG100375);

                        if (m_currentInvId == -1)
                        {
                            DevicePrintPdu(arg, TWS_Constants.Constants.MSG100734);
                        }
                    }
                }
                else if (intFeature == 2)
                {
                    CSTAp3XMLEd3.Ed3.GetForwarding arg = new CSTAp3XMLEd3.Ed3.GetForwarding();
                    ((CSTAp3XMLEd3.Ed3.DeviceID)arg.Device).Number = telURIToTel();

                    lock (m_provider)
                    {
                        switch (m_pbxType)
                        {
                            case TWS_Constants.EPbxType.MPPU:
                            case TWS_Constants.EPbxType.SIP:
                            case TWS_Constants.EPbxType.SIP_MPPU:
                            case TWS_Constants.EPbxType.SIP_SERVER:
                                m_currentInvId = m_provider.SendXmlEd3PDU(arg);
                                break;
                            default:
                                m_currentInvId = m_provider.SendSipInfoPDU(m_Device, arg);
                                break;
                        }
                        // Unlike features 0 and 1, this branch registers the id with the monitor,
                        // so the reply can release the wait below.
                        this.m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);
                        m_currentAction = TWS_Constants.EDeviceAction.EGetDeviceMessagesWaiting;

                        DevicePrintPdu(arg, TWS_Constants.Constants.MSG100375);

                        if (m_currentInvId == -1)
                        {
                            DevicePrintPdu(arg, TWS_Constants.Constants.MSG100734);
                        }
                    }
                    m_genericApplication.m_genericMonitor.waitResponseEvent((long)m_currentInvId);

                    return m_currentInvId;
                }
                else
                {
                    // For an unsupported feature nothing is sent, and the method returns whatever
                    // m_currentInvId already held.
                    TWS_Logger.ClTrace.WriteLine(TWS_Constants.Constants.MSG101038, m_Device, intFeature);
                }

            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
                return -1;
            }

            return m_currentInvId;

        }

        /// <summary>
        /// Phase 2 QueryDevice for one feature. The m_LastError check repeats the caller's, so the
        /// method also refuses to send when it is reached while a server error is recorded.
        /// </summary>
        private long CSTAp2QueryDeviceAll(Int16 intFeature)
        {
            try
            {
                TWS_Logger.ClTrace.WriteLine(TWS_Constants.Constants.MSG100998, m_Device, intFeature);

                #region Pre conditions
                if (m_LastError != TWS_Constants.EServerError.EOK)
                {
                    return -1;
                }
                #endregion

                CSTAp2V3.CSTA_query_device.QueryDeviceArgument arg = new CSTAp2V3.CSTA_query_device.QueryDeviceArgument();
                ((CSTAp2V3.CSTA_device_identifiers.DeviceID)arg.Device).DialingNumber = m_Device;
                arg.Feature = intFeature;

                lock (m_provider)
                {
                    m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_query_device.queryDevice_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = arg;
                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);

                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);

                    DevicePrintPdu(m_cstap2pdu, TWS_Constants.Constants.MSG100375);

                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, TWS_Constants.Constants.MSG100734);
                    }
                }

                m_genericApplication.m_genericMonitor.waitResponseEvent((long)m_currentInvId);
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
                return -1;
            }

            return m_currentInvId;
        }

        /// <summary>
        /// Phase 3 query for feature 0 (GetMessageWaitingIndicator) or 2 (GetForwarding). Feature 1
        /// and all other values are only logged and return the existing m_currentInvId. Each
        /// handled feature sends on m_cstap3pdu, registers the invoke id and blocks for the reply.
        /// </summary>
        private long CSTAp3QueryDeviceAll(Int16 intFeature)
        {
            try
            {
                TWS_Logger.ClTrace.WriteLine(TWS_Constants.Constants.MSG101076, m_Device, intFeature);

                if (intFeature == 0)
                {
                    CSTAp3V3.CSTA_get_message_waiting_indicator.GetMessageWaitingIndicatorArgument arg =
                    new CSTAp3V3.CSTA_get_message_waiting_indicator.GetMessageWaitingIndicatorArgument();
                    ((CSTAp3V3.CSTA_device_identifiers.DeviceID)arg.Device).DeviceIdentifier.DialingNumber = m_Device;

                    lock (m_provider)
                    {
                        m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_get_message_waiting_indicator.getMessageWaitingIndicator_object.operationCode);
                        m_cstap3pdu.Invoke.Argument = arg;
                        m_currentInvId = m_provider.SendPDU(m_cstap3pdu);

                        m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);

                        DevicePrintPdu(m_cstap3pdu, TWS_Constants.Constants.MSG100375);

                        if (m_currentInvId == -1)
                        {
                            DevicePrintPdu(m_cstap3pdu, TWS_Constants.Constants.MSG100734);
                        }
                    }
                    m_genericApplication.m_genericMonitor.waitResponseEvent((long)m_currentInvId);
                }
                else if (intFeature == 2)
                {
                    CSTAp3V3.CSTA_get_forwarding.GetForwardingArgument arg =
                    new CSTAp3V3.CSTA_get_forwarding.GetForwardingArgument();
                    ((CSTAp3V3.CSTA_device_identifiers.DeviceID)arg.Device).DeviceIdentifier.DialingNumber = m_Device;

                    lock (m_provider)
                    {
                        m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_get_forwarding.getForwarding_object.operationCode);
                        m_cstap3pdu.Invoke.Argument = arg;
                        m_currentInvId = m_provider.SendPDU(m_cstap3pdu);

                        m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);

                        DevicePrintPdu(m_cstap3pdu, TWS_Constants.Constants.MSG100375);

                        if (m_currentInvId == -1)
                        {
                            DevicePrintPdu(m_cstap3pdu, TWS_Constants.Constants.MSG100734);
                        }
                    }
                    m_genericApplication.m_genericMonitor.waitResponseEvent((long)m_currentInvId);

                    // For this one PBX type the forwarding reply is followed by the escape request
                    // from CSTAp3GetPersonnalNumber. That call overwrites m_currentInvId, so the
                    // value returned below is then the escape's invoke id, not the forwarding one.
                    if (m_pbxType == TWS_Constants.EPbxType.MITEL_MCD)
                    {
                        CSTAp3GetPersonnalNumber();
                    }
                    return m_currentInvId;
                }
                else
                {
                    TWS_Logger.ClTrace.WriteLine(TWS_Constants.Constants.MSG101038, m_Device, intFeature);
                }
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
                return -1;
            }

            return m_currentInvId;
        }

        /// <summary>
        /// Sends a phase 3 Escape whose private data is a fixed-layout byte block carrying
        /// m_Device, registers it with action EFeatureRings and waits for the reply. The block is a
        /// 5-byte header, the device characters, zero bytes padding the character part to 64, and a
        /// 4-byte tail, all written as given.
        /// </summary>
        private long CSTAp3GetPersonnalNumber()
        {
            try
            {

                // The 512-byte array backs a MemoryStream that cannot grow. Even 64 three-byte
                // characters plus the 9 fixed bytes come to only 201 bytes.
                byte[] buf = new byte[512];
                MemoryStream ms = new MemoryStream(buf);
                BinaryWriter writer = new BinaryWriter(ms);

                byte[] octetHead = new byte[] { 0x30, 0x82, 0x00, 0x45, 0x0f };
                // BinaryWriter writes characters in its default UTF-8 encoding, so the field is 64
                // bytes only when each character takes one byte, as digits do. A device longer
                // than 64 characters makes the padding length negative, so the allocation throws
                // and the catch returns -1.
                char[] cdevice = m_Device.ToCharArray();
                byte[] ncdevice = new byte[64 - cdevice.Length];
                byte[] octetTail = new byte[] { 0x03, 0x00, 0x00, 0x00 };

                writer.Write(octetHead);
                writer.Write(cdevice);
                writer.Write(ncdevice);
                writer.Write(octetTail);

                // The written length is ms.Position. For device "1234" that is 5 + 4 + 60 + 4 = 73
                // bytes. Rewinding and reading that many bytes copies just the used prefix of buf
                // into ssub.
                byte[] ssub = new byte[ms.Position];
                int lenpos = (int)ms.Position;
                ms.Position = 0;
                ms.Read(ssub, 0, lenpos);

                CSTAp3V3.CSTA_escape_service.EscapeArgument arg = new CSTAp3V3.CSTA_escape_service.EscapeArgument();
                ((CSTAp3V3.CSTA_extension_types.CSTAPrivateData)arg.PrivateData).String = ssub;

                lock (m_provider)
                {
                    m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_escape_service.escape_object.operationCode);
                    m_cstap3pdu.Invoke.Argument = arg;
                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);

                    // The request reaches the monitor as a CRequestQueue entry carrying the action
                    // EFeatureRings, not in the id-and-device form used by the other routines in
                    // this file.
                    CRequestQueue req = new CRequestQueue(m_currentInvId, this, null, TWS_Constants.EDeviceAction.EFeatureRings);
                    m_genericApplication.m_genericMonitor.addDeviceRequest(req);

                    DevicePrintPdu(m_cstap3pdu, TWS_Constants.Constants.MSG100375);

                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap3pdu, TWS_Constants.Constants.MSG100734);
                    }
                }

                m_genericApplication.m_genericMonitor.waitResponseEvent((long)m_currentInvId);
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
                return -1;
            }

            return m_currentInvId;

        }

        #region CSTA V1, V2
        #region Forwarding
        /// <summary>
        /// Copies each of the nine forwarding destinations from cfiSource to cfiDest when the
        /// source value is neither null nor empty. Empty source entries leave the destination
        /// unchanged. Calling it after each reply therefore accumulates results, and a later
        /// non-empty value replaces an earlier one.
        /// </summary>
        private void MergeForwardInfo(CForwardInfo cfiSource, ref CForwardInfo cfiDest)
        {
            if (!string.IsNullOrEmpty(cfiSource.Busy)) { cfiDest.Busy = cfiSource.Busy; }
            if (!string.IsNullOrEmpty(cfiSource.BusyInt)) { cfiDest.BusyInt = cfiSource.BusyInt; }
            if (!string.IsNullOrEmpty(cfiSource.BusyExt)) { cfiDest.BusyExt = cfiSource.BusyExt; }
            if (!string.IsNullOrEmpty(cfiSource.NoAns)) { cfiDest.NoAns = cfiSource.NoAns; }
            if (!string.IsNullOrEmpty(cfiSource.NoAnsInt)) { cfiDest.NoAnsInt = cfiSource.NoAnsInt; }
            if (!string.IsNullOrEmpty(cfiSource.NoAnsExt)) { cfiDest.NoAnsExt = cfiSource.NoAnsExt; }
            if (!string.IsNullOrEmpty(cfiSource.Imm)) { cfiDest.Imm = cfiSource.Imm; }
            if (!string.IsNullOrEmpty(cfiSource.ImmInt)) { cfiDest.ImmInt = cfiSource.ImmInt; }
            if (!string.IsNullOrEmpty(cfiSource.ImmExt)) { cfiDest.ImmExt = cfiSource.ImmExt; }
        }
        /// <summary>
        /// Forwarding query in up to three rounds. Each round sends the same QueryDevice PDU with a
        /// private-data extension whose last octet is the round number (1, 2 or 3), and sets
        /// m_currentQueryForwardSeq to match. It then waits and merges the non-empty entries of
        /// m_ForwardInfo into cur. The merged set is stored in m_forwardInfo at the end.
        /// </summary>
        private long CSTAp2QueryDeviceA5000(Int16 intFeature)
        {
            CForwardInfo cur = new CForwardInfo();
            try
            {
                TWS_Logger.ClTrace.WriteLine(TWS_Constants.Constants.MSG101077, m_Device, intFeature);


                CSTAp2V3.CSTA_query_device.QueryDeviceArgument arg = new CSTAp2V3.CSTA_query_device.QueryDeviceArgument();
                ((CSTAp2V3.CSTA_device_identifiers.DeviceID)arg.Device).DialingNumber = m_Device;
                arg.Feature = intFeature;

                // The opcode and argument are set on m_cstap2pdu before any lock is taken. The
                // argument stays attached for all rounds, so later rounds change only its
                // extension octet.
                m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_query_device.queryDevice_object.operationCode);
                m_cstap2pdu.Invoke.Argument = arg;


                // addExtV is kept so that rounds 2 and 3 can rewrite this same element in place
                // instead of adding another.
                CSTAp2V3.CSTA_extension_types.CSTACommonArguments._privateData._element_ addExtV = ((CSTAp2V3.CSTA_extension_types.CSTACommonArguments)arg.Extensions).PrivateData.NewElement();
                // Only the last octet, index 4, changes between rounds. The other four are sent as
                // given.
                byte[] octetStringValue = new byte[] { 0x04, 0x03, 0xA0, 0x01, 0x01 };
                ((CSTAp2V3.CSTA_extension_types.CSTAPrivateData)addExtV).Open.SetValue(octetStringValue);
                ((CSTAp2V3.CSTA_extension_types.CSTACommonArguments)arg.Extensions).PrivateData.Add(addExtV);
                m_currentQueryForwardSeq = 1;

                lock (m_provider)
                {
                    // In this round the id from getNextInvId is registered with the monitor before
                    // SendPDU, and m_currentInvId is then replaced by the id that SendPDU returns.
                    // Rounds 2 and 3 register after sending instead.
                    m_currentInvId = m_provider.getNextInvId();
                    this.m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);
                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);

                    DevicePrintPdu(m_cstap2pdu, TWS_Constants.Constants.MSG100375);

                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, TWS_Constants.Constants.MSG100734);
                    }
                }
                m_genericApplication.m_genericMonitor.waitResponseEvent((long)m_currentInvId);

                // After this merge, cur holds round 1's non-empty forwarding values.
                MergeForwardInfo(this.m_ForwardInfo, ref cur);


                // Another round runs only when m_ForwardInfo.Count is exactly 3 after the previous
                // reply. Example: Count 3 after round 1 and 2 after round 2 means round 3 is
                // skipped, and the stored result merges rounds 1 and 2.
                if (this.m_ForwardInfo.Count == 3)
                {
                    lock (m_provider)
                    {

                        octetStringValue[4] = 2;
                        ((CSTAp2V3.CSTA_extension_types.CSTAPrivateData)addExtV).Open.SetValue(octetStringValue);
                        m_currentQueryForwardSeq = 2;
                    }
                    // In this round only the octet update and the sequence number are under the
                    // provider lock. Sending and registering follow outside it.
                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
                    this.m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);

                    DevicePrintPdu(m_cstap2pdu, TWS_Constants.Constants.MSG100375);

                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, TWS_Constants.Constants.MSG100734);
                    }

                    m_genericApplication.m_genericMonitor.waitResponseEvent((long)m_currentInvId);

                    MergeForwardInfo(this.m_ForwardInfo, ref cur);

                }

                // Round 3 repeats the test against the Count left by round 2's reply. If round 2
                // was skipped, Count is still not 3, so round 3 is skipped too.
                if (this.m_ForwardInfo.Count == 3)
                {
                    lock (m_provider)
                    {

                        octetStringValue[4] = 3;
                        ((CSTAp2V3.CSTA_extension_types.CSTAPrivateData)addExtV).Open.SetValue(octetStringValue);
                        m_currentQueryForwardSeq = 3;
                    }
                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
                    this.m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);

                    DevicePrintPdu(m_cstap2pdu, TWS_Constants.Constants.MSG100375);

                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, TWS_Constants.Constants.MSG100734);
                    }

                    m_genericApplication.m_genericMonitor.waitResponseEvent((long)m_currentInvId);

                    MergeForwardInfo(this.m_ForwardInfo, ref cur);

                }

                // cur began as a new CForwardInfo, so any destination that no round reported keeps
                // the default from that constructor.
                this.m_forwardInfo = cur;

            }
            catch (Exception e)
            {
                // An exception in any round skips the store above, so m_forwardInfo keeps its
                // previous contents.
                TWS_Logger.CLogger.Error(e);
                return -1;
            }
            return m_currentInvId;
        }
        #endregion
        #endregion
    }
}
