/*
 * Builds and sends monitor-start requests for one device in several CSTA encodings: Phase 2 and
 * Phase 3 ASN.1 PDUs, and Edition 3/4 XML sent over SIP INFO, an XML transport or a SIP session
 * opening. It also builds the SDP media block attached to the Phase 2 request and dispatches the
 * stop request. Most start methods first require the provider status to be MONITOR_START, which a
 * true allwaysSend overrides where the method takes one. They then fill the argument with the
 * device number, send it under a lock on m_provider and keep the returned invoke id in
 * m_currentInvId, where -1 is treated as a failed send. For the CmeXml and Snom variants,
 * StartCTIMonitor only opens a SIP session with a system-status request and sets m_currentAction
 * to XValStat, and the MonitorStart itself is sent by a separate Finalyse method. Failures are
 * caught, traced and written to the event log instead of being thrown.
 */
using System;
using System.Collections;
using System.ServiceModel.Web;
using System.Text;

using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Logger;
using TWS_Database;
using TWS_Context;
using Microsoft.Win32;
using System.Xml.Linq;

using CSTAp1V3;
using CSTAp1V3.CSTA_device_identifiers;
using CSTAp1V3.CSTA_extension_types;
using CSTAp1V3.CSTA_monitor_start;
using CSTAp1V3.CSTA_answer_call;
using CSTAp1V3.Remote_Operations_Generic_ROS_PDUs;
using CSTAp1V3.Remote_Operations_Information_Objects;

using CSTAp2V3;
using CSTAp2V3.CSTA_device_identifiers;
using CSTAp2V3.CSTA_extension_types;

using CSTAp3V3;
using CSTAp3V3.CSTA_device_identifiers;
using CSTAp3V3.CSTA_extension_types;

using CSTAp3XMLEd3;
using CSTAp3XMLEd3.Ed3;
using Ed4 = CSTAp3XMLEd4.Ed4;
using CSTAp3XMLEd4.Ed4;
using CSTAp3XMLEd5;

using System.Diagnostics;
using Unigone.SipAPI.Sdp;
using Unigone.SipAPI.Sdp.Fields;
using Unigone.Asn1RT.Type;

namespace Telvirex.TWS.Server.CTI
{
    ///////////////////////////////////////////////////////////////////////////////////////////
    // Device
    //
    public partial class Device : CGenericDevice, IDevice
    {
        ///////////////////////////////////////////////////////////////////
        // PDU CSTAp2 -> CSTA_monitor_start
        //
        public void CSTAp2_StartVoipMonitor(bool allwaysSend)
        {
            // Sends a Phase 2 monitor start whose private data holds two elements: an SDP media
            // description of this device's voice endpoint, and a byte taken from m_ccoNumber.
            try
            {
                CSTAp2V3.CSTA_monitor_start.MonitorStartArgument monitorStart = new CSTAp2V3.CSTA_monitor_start.MonitorStartArgument();
                
                // The request is built but nothing is sent when the provider is not in
                // MONITOR_START and allwaysSend is false; with allwaysSend true it is sent
                // whatever the status.
                if ((m_provider.m_Status != EProviderStatus.MONITOR_START) && (allwaysSend == false))
                    return;
                
                // message log
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2134),
                                             m_cpNumber, m_Device);
                
                (monitorStart.MonitorObject.Device as CSTAp2V3.CSTA_device_identifiers.DeviceID).DialingNumber = m_Device;
                                
                CSTAp2V3.CSTA_extension_types.CSTACommonArguments._privateData._element_ dataElement1 = monitorStart.Extensions.PrivateData.NewElement();
                // First private-data element: the bytes from encodeMediaIP with their leading byte
                // replaced by 0x83; an empty array would make this index throw, which the catch
                // below logs.
                byte[] buffer = encodeMediaIP();
                buffer[0] = 0x83;
                dataElement1.Open.SetValue(buffer);
                monitorStart.Extensions.PrivateData.Add(dataElement1);
                
                CSTAp2V3.CSTA_extension_types.CSTACommonArguments._privateData._element_ dataElement2 = monitorStart.Extensions.PrivateData.NewElement();
                // Second element is a fixed three-byte value of 0x86, 0x01 and then m_ccoNumber as
                // one byte. A value that does not fit a byte, for example 300, makes
                // Convert.ToByte throw, so nothing is sent and the catch logs it.
                byte[] buffer2 = new byte[3];
                buffer2[0] = 0x86;
                buffer2[1] = 0x01;
                buffer2[2] = Convert.ToByte(m_ccoNumber);
                dataElement2.Open.SetValue(buffer2);
                monitorStart.Extensions.PrivateData.Add(dataElement2);
                
                // m_cstap2pdu is a reused field, so setting its opcode and argument, sending it
                // and printing it are kept together against other code that locks the same
                // provider.
                lock (m_provider)
                {
                    m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_monitor_start.monitorStart_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = monitorStart;
                    
                    // The value returned by SendPDU is kept in m_currentInvId; -1 counts as a
                    // failed send, and the PDU is then printed a second time under a failure
                    // message id.
                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
                    
                    DevicePrintPdu(m_cstap2pdu, VTId.Format(2204));
                    
                    if (m_currentInvId == -1)
                        DevicePrintPdu(m_cstap2pdu, VTId.Format(2214));
                }
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown, so the caller gets no signal of failure. They go
                // both to the trace, as message and device, and to the event log with source and
                // stack trace. m_currentInvId keeps its previous value if the send was never
                // reached.
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2458),
                                             m_Device, ex.Message);
                TWS_Logger.ClTraceEvt.WriteEvt(VTId.Format(2566), EventLogEntryType.Error,
                                               m_Device, ex.Message, ex.Source, ex.StackTrace);
            }
        }
        
        ///////////////////////////////////////////////////////////////////
        // PDU CSTAp3 -> CSTA_monitor_start
        //
        public void CSTAp3_StartCTIMonitor(bool allwaysSend)
        {
            // Phase 3 ASN.1 monitor start with the same status gate, lock and logging as the Phase
            // 2 version, but it carries only the dialing number and no private data.
            try
            {
                CSTAp3V3.CSTA_monitor_start.MonitorStartArgument monitorStart = new CSTAp3V3.CSTA_monitor_start.MonitorStartArgument();
                
                if ((m_provider.m_Status != EProviderStatus.MONITOR_START) && (allwaysSend == false))
                    return;
                
                // message log
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2134),
                                             m_cpNumber, m_Device);
                
                (monitorStart.MonitorObject.DeviceObject.DeviceIdentifier).DialingNumber = m_Device;
                
                lock (m_provider)
                {
                    m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_monitor_start.monitorStart_object.operationCode);
                    m_cstap3pdu.Invoke.Argument = monitorStart;
                    
                    // Uses the separate reused m_cstap3pdu; its failure print below follows the
                    // same -1 rule.
                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
                    
                    DevicePrintPdu(m_cstap3pdu, VTId.Format(2204));
                    
                    if (m_currentInvId == -1)
                        DevicePrintPdu(m_cstap3pdu, VTId.Format(2214));
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2458),
                                             m_Device, ex.Message);
                TWS_Logger.ClTraceEvt.WriteEvt(VTId.Format(2566), EventLogEntryType.Error,
                                               m_Device, ex.Message, ex.Source, ex.StackTrace);
            }
        }
        
        ///////////////////////////////////////////////////////////////////
        // CSTAp3CmeXml_OpenSipSession_OK
        //
        public void CSTAp3CmeXml_OpenSipSession_OK()
        {
            // Requires MONITOR_START and has no override. It opens a SIP session carrying a
            // RequestSystemStatus whose private data holds an XVAL-STAT XML string.
            try
            {
                if (m_provider.m_Status != EProviderStatus.MONITOR_START)
                    return;
                
                // message log
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2692), m_cpNumber, m_Device);
                
                CSTAp3XMLEd3.Ed3.RequestSystemStatus requestSystemStatus = new CSTAp3XMLEd3.Ed3.RequestSystemStatus();
                // The XML is built by concatenation; only the NBCPTEXT content, the telURIToTel()
                // result, differs per device, and the rest of the string is fixed.
                string xValStat1 = "<XVAL-STAT> <INPUT> <EXTERN><STATNUMB>1</STATNUMB></EXTERN></INPUT> <OUTPUT> <EXTERN><STATNUMB>2</STATNUMB> <NBCPTEXT>" + telURIToTel() + "</NBCPTEXT></EXTERN></OUTPUT> </XVAL-STAT>";
                // The string goes in as a single element of the private-data element list of the
                // request's extensions.
                CSTAp3XMLEd3.Ed3.CSTAPrivateData._choice._private_._elem_list._elem privateData1 = requestSystemStatus.Extensions.PrivateData.Choice.Private.Elem_list.NewElement();
                privateData1.StringValue = xValStat1;
                requestSystemStatus.Extensions.PrivateData.Choice.Private.Elem_list.Add(privateData1);
                
                lock (m_provider)
                {
                    // m_currentAction is set to XValStat and the session-open result is stored
                    // inside the same lock, so both fields change together for this device.
                    m_currentAction = EDeviceAction.XValStat;
                    m_currentInvId = m_provider.OpenSipSession(m_Device, requestSystemStatus);
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2458), m_Device, ex.Message);
                TWS_Logger.ClTraceEvt.WriteEvt(VTId.Format(2566), EventLogEntryType.Error, m_Device, ex.Message, ex.Source, ex.StackTrace);
            }
        }
        ///////////////////////////////////////////////////////////////////
        // CSTAp3CmeXml_OpenSipSession
        //
        public void CSTAp3CmeXml_OpenSipSession()
        {
            // Same flow as the _OK variant, but the RequestSystemStatus carries no private data;
            // CSTAp3CmeXml_StartCTIMonitor reaches the session open through this method.
            try
            {
                if (m_provider.m_Status != EProviderStatus.MONITOR_START)
                    return;
                
                // message log
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2692),
                                             m_cpNumber, m_Device);
                
                CSTAp3XMLEd3.Ed3.RequestSystemStatus requestSystemStatus = new CSTAp3XMLEd3.Ed3.RequestSystemStatus();
                
                lock (m_provider)
                {
                    m_currentAction = EDeviceAction.XValStat;
                    m_currentInvId = m_provider.OpenSipSession(m_Device, requestSystemStatus);
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2458),
                                             m_Device, ex.Message);
                TWS_Logger.ClTraceEvt.WriteEvt(VTId.Format(2566), EventLogEntryType.Error,
                                               m_Device, ex.Message, ex.Source, ex.StackTrace);
            }
        }
        
        ///////////////////////////////////////////////////////////////////
        // CSTAp3Snom_OpenSipSession
        //
        public void CSTAp3Snom_OpenSipSession()
        {
            try
            {
                // Forces the provider status to MONITOR_START, so the check on the next line never
                // returns, and the provider keeps that status after the call.
                m_provider.m_Status = EProviderStatus.MONITOR_START;
                if (m_provider.m_Status != EProviderStatus.MONITOR_START)
                    return;
                
                // message log
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2968),
                                             m_cpNumber, m_Device);
                
                // An empty RequestSystemStatus is sent, as in the CmeXml variant, but the trace
                // above uses a different message id.
                CSTAp3XMLEd3.Ed3.RequestSystemStatus requestSystemStatus = new CSTAp3XMLEd3.Ed3.RequestSystemStatus();
                lock (m_provider)
                {
                    m_currentAction = EDeviceAction.XValStat;
                    m_currentInvId = m_provider.OpenSipSession(m_Device, requestSystemStatus);
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2458),
                                             m_Device, ex.Message);
                TWS_Logger.ClTraceEvt.WriteEvt(VTId.Format(2566), EventLogEntryType.Error,
                                               m_Device, ex.Message, ex.Source, ex.StackTrace);
            }
        }
       
        ///////////////////////////////////////////////////////////////////
        // PDU CSTAp3 -> CSTA_monitor_start
        //
        public void CSTAp3CmeXml_StartCTIMonitorFinalyse()
        {
            try
            {
                // Second step for CmeXml: sends the MonitorStart by SIP INFO once the provider is
                // in MONITOR_START, with no allwaysSend override.
                CSTAp3XMLEd3.Ed3.MonitorStart monitorStart = new CSTAp3XMLEd3.Ed3.MonitorStart();
                
                if (m_provider.m_Status != EProviderStatus.MONITOR_START)
                    return;
                
                // message log
                TWS_Logger.ClTrace.WriteLine(VTId.Format(3056),
                                             m_cpNumber, m_Device);
                
                // If m_provider is not a CProvider, the as-cast gives null and the next call
                // throws; the catch logs it and no MonitorStart is sent.
                CProvider cProvider = m_provider as CProvider;
                CSipCSTADialog cSipCSTADialog = cProvider.getSipRegisterDialogByDevice(m_Device);
                if (cSipCSTADialog != null)
                {
                    // pbxDomain and ctiAccount from the registered SIP dialog replace the device's
                    // values only when they are non-blank; blank or whitespace values keep the
                    // current ones, and a missing dialog changes nothing.
                    if (!string.IsNullOrWhiteSpace(cSipCSTADialog.pbxDomain))
                        m_pbxDomain = cSipCSTADialog.pbxDomain;
                    if (!string.IsNullOrWhiteSpace(cSipCSTADialog.ctiAccount))
                        m_ctiAccount = cSipCSTADialog.ctiAccount;
                }
                
                (monitorStart.MonitorObject.Choice.DeviceObject).Number = telURIToTel();
                
                lock (m_provider)
                {
                    // SendSipInfoPDU is keyed by m_Device; its return is kept in m_currentInvId
                    // under the same -1 rule as the ASN.1 sends.
                    m_currentInvId = m_provider.SendSipInfoPDU(m_Device, monitorStart);
                    
                    // The XML MonitorStart object itself is printed here, not a reused PDU field.
                    DevicePrintPdu(monitorStart, VTId.Format(2204));
                    
                    if (m_currentInvId == -1)
                        DevicePrintPdu(m_cstap3pdu, VTId.Format(2214));
                    
                    
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2458),
                                             m_Device, ex.Message);
                TWS_Logger.ClTraceEvt.WriteEvt(VTId.Format(2566), EventLogEntryType.Error,
                                               m_Device, ex.Message, ex.Source, ex.StackTrace);
            }
        }
        ///////////////////////////////////////////////////////////////////
        // PDU CSTAp3 -> CSTA_monitor_start
        //
        public void CSTAp3Snom_StartCTIMonitorFinalyse()
        {
            try
            {
                // Snom second step: the same as the CmeXml Finalyse but without the SIP dialog
                // lookup, so m_pbxDomain and m_ctiAccount are left unchanged.
                CSTAp3XMLEd3.Ed3.MonitorStart monitorStart = new CSTAp3XMLEd3.Ed3.MonitorStart();
                
                if (m_provider.m_Status != EProviderStatus.MONITOR_START)
                    return;
                
                // message log
                TWS_Logger.ClTrace.WriteLine(VTId.Format(3056),
                                             m_cpNumber, m_Device);
                
                (monitorStart.MonitorObject.Choice.DeviceObject).Number = telURIToTel();
                
                lock (m_provider)
                {
                    m_currentInvId = m_provider.SendSipInfoPDU(m_Device, monitorStart);
                    
                    DevicePrintPdu(monitorStart, VTId.Format(2204));
                    
                    if (m_currentInvId == -1)
                        DevicePrintPdu(m_cstap3pdu, VTId.Format(2214));
                    
                    
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2458),
                                             m_Device, ex.Message);
                TWS_Logger.ClTraceEvt.WriteEvt(VTId.Format(2566), EventLogEntryType.Error,
                                               m_Device, ex.Message, ex.Source, ex.StackTrace);
            }
        }
        
        ///////////////////////////////////////////////////////////////////
        // PDU CSTAp3 -> CSTA_monitor_start
        //
        public void CSTAp3CmeXml_StartCTIMonitor(bool allwaysSend)
        {
            // allwaysSend is not passed on, so the MONITOR_START check inside
            // CSTAp3CmeXml_OpenSipSession applies whatever the flag.
            CSTAp3CmeXml_OpenSipSession();
        }
        
        ///////////////////////////////////////////////////////////////////
        // PDU CSTAp3 -> CSTA_monitor_start
        //
        public void CSTAp3Snom_StartCTIMonitor(bool allwaysSend)
        {
            // Delegates to the Snom session open, which forces MONITOR_START, so the session is
            // opened whatever the flag or the earlier provider status.
            CSTAp3Snom_OpenSipSession();
        }
        
        ///////////////////////////////////////////////////////////////////
        // CSTAp3XmlEd4_SnomOne
        // PDU CSTAp3 -> CSTA_monitor_start
        //
        public void CSTAp3SnomOne_StartCTIMonitor00(bool allwaysSend)
        {
            try
            {
                // Forces MONITOR_START as the Snom session open does, so the check below always
                // passes. This path writes no trace line, takes no lock on the provider and prints
                // no PDU.
                m_provider.m_Status = EProviderStatus.MONITOR_START;
                if (m_provider.m_Status != EProviderStatus.MONITOR_START)
                    return;
                
                Ed4.MonitorStart monitorStart = new Ed4.MonitorStart();
                
                (monitorStart.MonitorObject.Choice.DeviceObject).Number = telURIToTel();
                
                // Only this path and the one PBX type handled in CSTAp3Ed3Xml_StartCTIMonitor set
                // MonitorType; the other MonitorStart builders leave it at its default.
                monitorStart.MonitorType = 1; //type Callcontrol
        
                // Sent over the Edition 4 XML transport rather than SIP INFO; the result still
                // goes into m_currentInvId.
                m_currentInvId = m_provider.SendXmlEd4PDU(monitorStart);
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2458),
                                             m_Device, ex.Message);
                TWS_Logger.ClTraceEvt.WriteEvt(VTId.Format(2566), EventLogEntryType.Error,
                                               m_Device, ex.Message, ex.Source, ex.StackTrace);
            }
        }
        
        ///////////////////////////////////////////////////////////////////
        // PDU CSTAp3 -> CSTA_monitor_start
        //
        public void CSTAp3Ed3Xml_StartCTIMonitor(bool allwaysSend)
        {
            // Edition 3 XML monitor start whose device number comes from telURIToMonitor instead
            // of telURIToTel, and whose transport depends on the PBX type.
            try
            {
                CSTAp3XMLEd3.Ed3.MonitorStart monitorStart = new CSTAp3XMLEd3.Ed3.MonitorStart();
                
                if ((m_provider.m_Status != EProviderStatus.MONITOR_START) &&
                    (allwaysSend == false))
                    return;
                
                // message log
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2134),
                                             m_cpNumber, m_Device);
                
                (monitorStart.MonitorObject.Choice.DeviceObject).Number = telURIToMonitor();
                // Only one PBX type, the first case of the switch below, gets MonitorType 1; the
                // other types send the message without it.
                if (m_pbxType == EPbxType.CSTAXMLED5_3CX)
                    monitorStart.MonitorType = 1; //type Callcontrol
                
                lock (m_provider)
                {
                    // The five PBX types listed send through the Edition 3 XML transport without a
                    // device key; any other type falls to the default case.
                    switch (m_pbxType)
                    {
                        case EPbxType.CSTAXMLED5_3CX:
                        case EPbxType.CSTAXMLED5_FREESWITCH:
                        case EPbxType.CSTAXMLED5_WAZO:
                        case EPbxType.CSTAXMLED5_KHOMP:
                        case EPbxType.eCSTAXmlTSAPI:
                            m_currentInvId = m_provider.SendXmlEd3PDU(monitorStart);
                            break;
                        default:
                            // Every unlisted PBX type sends the MonitorStart by SIP INFO to the
                            // dialog of m_Device.
                            m_currentInvId = m_provider.SendSipInfoPDU(m_Device, monitorStart);
                            break;
                    }
                    
                    DevicePrintPdu(monitorStart, VTId.Format(2204));
                    
                    if (m_currentInvId == -1)
                        DevicePrintPdu(m_cstap3pdu, VTId.Format(2214));
                    
                    
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2458),
                                             m_Device, ex.Message);
                TWS_Logger.ClTraceEvt.WriteEvt(VTId.Format(2566), EventLogEntryType.Error,
                                               m_Device, ex.Message, ex.Source, ex.StackTrace);
            }
        }
        
        ///////////////////////////////////////////////////////////////////
        // PDU CSTAp3 -> CSTA_monitor_start
        //
        public void CSTAp3Snom_StartCTIMonitorDirect(bool allwaysSend)
        {
            try
            {
                // Snom variant that sends the MonitorStart in one step by SIP INFO, with m_Device
                // used directly as the number instead of a converted URI.
                CSTAp3XMLEd3.Ed3.MonitorStart monitorStart = new CSTAp3XMLEd3.Ed3.MonitorStart();
                
                if ((m_provider.m_Status != EProviderStatus.MONITOR_START) &&
                    (allwaysSend == false))
                    return;
                
                // message log
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2134),
                                             m_cpNumber, m_Device);
                
                (monitorStart.MonitorObject.Choice.DeviceObject).Number = m_Device;
                
                lock (m_provider)
                {
                    m_currentInvId = m_provider.SendSipInfoPDU(m_Device, monitorStart);
                    
                    DevicePrintPdu(monitorStart, VTId.Format(2204));
                    
                    if (m_currentInvId == -1)
                        DevicePrintPdu(m_cstap3pdu, VTId.Format(2214));
                    
                    
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2458),
                                             m_Device, ex.Message);
                TWS_Logger.ClTraceEvt.WriteEvt(VTId.Format(2566), EventLogEntryType.Error,
                                               m_Device, ex.Message, ex.Source, ex.StackTrace);
            }
        }
        
        ///////////////////////////////////////////////////////////////////
        // PDU CSTAp3 -> CSTA_monitor_start
        //
        public void CSTAp3Ed4Xml_StartCTIMonitor(bool allwaysSend)
        {
            try
            {
                // Same as the direct Snom path but built from the Edition 4 MonitorStart type; it
                // is still sent by SIP INFO keyed by m_Device.
                Ed4.MonitorStart monitorStart = new Ed4.MonitorStart();
                
                if ((m_provider.m_Status != EProviderStatus.MONITOR_START) &&
                    (allwaysSend == false))
                    return;
                
                // message log
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2134),
                                             m_cpNumber, m_Device);
                
                (monitorStart.MonitorObject.Choice.DeviceObject).Number = m_Device;
                
                lock (m_provider)
                {
                    m_currentInvId = m_provider.SendSipInfoPDU(m_Device, monitorStart);
                    
                    DevicePrintPdu(monitorStart, VTId.Format(2204));
                    
                    if (m_currentInvId == -1)
                        DevicePrintPdu(m_cstap3pdu, VTId.Format(2214));
                    
                    
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine(VTId.Format(2458),
                                             m_Device, ex.Message);
                TWS_Logger.ClTraceEvt.WriteEvt(VTId.Format(2566), EventLogEntryType.Error,
                                               m_Device, ex.Message, ex.Source, ex.StackTrace);
            }
        }
        
        ///////////////////////////////////////////////////////////////////
        // encodeMediaIP
        //
        private byte[] encodeMediaIP()
        {
            // Builds SDP text with version 0, session name "session", one connection line and one
            // audio media line over RTP/AVP that carries a single payload format and two
            // attributes. It returns the UTF-8 bytes of that text after passing them through
            // getAsn1OctetStringEncoding.
            SessionDescription sdp = new SessionDescription();
            VersionField version = new VersionField();
            version.setVersion(0);
            sdp.setVersion(version);
            SessionNameField sname = new SessionNameField();
            sname.setValue("session");
            sdp.setSessionName(sname);
            ConnectionField conn = new ConnectionField();
            if (m_szIpVoice == null)
                m_szIpVoice = "0.0.0.0";
            conn.setAddress(m_szIpVoice);
            sdp.setConnection(conn);
            MediaDescription desc = new MediaDescription();
            MediaField mf = new MediaField();
            mf.setMediaType("audio");
            // A port of 0 becomes 8500 and is stored; any non-zero port, even a negative one, is
            // used as given.
            if (m_iPortVoice == 0)
                m_iPortVoice = 8500;
            mf.setMediaPort(m_iPortVoice);
            mf.setProtocol("RTP/AVP");
            ArrayList formats = new ArrayList();
            // A null codec is stored as "PCMA". The switch below compares strings exactly, so only
            // "PCMU" in that case takes the first branch.
            if (m_szCodec == null)
                m_szCodec = "PCMA";
            switch (m_szCodec)
            {
                // PCMU uses static RTP payload type 0, and its rtpmap value is built from entry 0
                // of the SDPConstants name and clock-rate tables, in the form "0 name/rate".
                case "PCMU":
                    formats.Add(((int)0).ToString());
                    mf.setMediaFormats(formats);
                    desc.setMediaField(mf);
                    ArrayList attrs = new ArrayList();
                    AttributeField af = new AttributeField();
                    // The attribute name is lower-cased to "rtpmap" before it is set.
                    af.setName(((string)"RTPMAP").ToLower());
                    af.setValue( 0.ToString()
                                 + " " + SDPConstants.avpTypeNames[0]
                                 + "/" + SDPConstants.avpClockRates[0]);
                    attrs.Add(af);
                    af = new AttributeField();
                    // evtmap carries m_frameRate cast to int, so the attribute holds a whole
                    // number.
                    af.setName((string)"evtmap");
                    af.setValue(((int)m_frameRate).ToString());
                    attrs.Add(af);
                    desc.setAttributes(attrs);
                    break;
                // Default branch: "PCMA" and any other value, for example "G729" or a lower-case
                // "pcmu", are all encoded as payload type 8 using entry 8 of the same tables.
                default:
                    /* PCMA */
                    formats.Add(((int)8).ToString());
                    mf.setMediaFormats(formats);
                    desc.setMediaField(mf);
                    // attrs and af were declared in the PCMU section. Switch sections share one
                    // scope, so here they are assigned fresh objects rather than declared again.
                    attrs = new ArrayList();
                    af = new AttributeField();
                    af.setName((string)"RTPMAP".ToLower());
                    af.setValue(8.ToString()
                                + " "
                                + SDPConstants.avpTypeNames[8]
                                + "/"
                                + SDPConstants.avpClockRates[8]);
                    attrs.Add(af);
                    af = new AttributeField();
                    af.setName((string)"evtmap");
                    af.setValue(((int)m_frameRate).ToString());
                    attrs.Add(af);
                    desc.setAttributes(attrs);

                    break;
            }
            // The SDP always has exactly one media description, so only one codec is ever offered.
            ArrayList descs = new ArrayList();
            descs.Add(desc);
            sdp.setMediaDescriptions(descs);
            String outbuffer = sdp.ToString();
            // The bytes are produced before the trace line, which logs the plain SDP text and not
            // the encoded bytes.
            byte[] sdpbytes = getAsn1OctetStringEncoding(Encoding.UTF8.GetBytes(outbuffer));
            TWS_Logger.ClTrace.WriteLine(VTId.Format(3318), outbuffer);
            return sdpbytes;
        }  /* encodeMediaIP */
        

        ///////////////////////////////////////////////////////////////////
        // StopMonitor
        //
        public override void StopMonitor()
        {
            // Tracing and the normal-state notification on the next lines happen for every
            // protocol subtype, before any stop request is sent.
            TWS_Logger.ClTrace.WriteLine(VTId.Format(3390), m_Device);
            
            // notify server when a device monitoring is stopped
            WebClientSendServerErrorEvent(EServerError.NORMAL);
            
            // Picks the stop request by protocol subtype; a subtype not named in any case sends
            // nothing beyond the notification above.
            switch ((EProcoleSubType)m_ProtocolSubType)
            {
                case EProcoleSubType.CSTAPHASE1v2_4:
                    CSTAp1_StopCTIMonitor();
                    break;
                case EProcoleSubType.CSTAPHASE2v3:
                    CSTAp2_StopCTIMonitor();
                    break;
                case EProcoleSubType.CSTAPHASE3v3:
                    CSTAp3_StopCTIMonitor();
                    break;
                // These three XML subtypes send no stop request at all.
                case EProcoleSubType.CSTAPHASE3V3XML:
                case EProcoleSubType.CSTAPHASE3V3XML_ALCATELOMNIPCX:
                case EProcoleSubType.CSTAPHASE3V3XML_MITEL3300:
                    break;
                // Both of these subtypes use the Edition 3 XML stop, including the one named ED4.
                case EProcoleSubType.CSTAPHASE3V3XML_SIEMENSHIPATH:
                case EProcoleSubType.CSTAPHASE3V3XML_ED4:
                    CSTAp3Ed3Xml_StopCTIMonitor();
                    break;
            }
        }
        
    }
}
