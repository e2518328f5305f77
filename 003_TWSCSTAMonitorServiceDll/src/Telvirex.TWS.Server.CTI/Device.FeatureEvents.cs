/*
 * Turns CSTA event reports for one device into generic events and sends them on through
 * sendGenericEvent or the application's generic event provider. It covers the p1, p2 and p3 event
 * types and the Ed3 and Ed4 XML types. Agent-state, forwarding, message-waiting, SDP and
 * escape-result reports are each mapped into a generic object. Forwarding handlers first update or
 * replace the device's stored forwarding record and then all call forwardingEvent, which sends
 * m_forwardInfo. Phase-1 reports arrive through onCSTAp1EventReportArgument, which dispatches on
 * the runtime type of EventInfo and afterwards clears connections marked SimComplete. State kept
 * between calls includes m_agentGroup, the forwarding records, m_remoteSDP and the CSTA
 * connection-ID list.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.IO;

using TWS_Constants;
using TWS_Logger;

using Telvirex.TWS.GenericClass;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : Telvirex.TWS.GenericClass.CGenericDevice, IDevice
    {
        /// <summary>
        /// Maps one agent-state report to a CGenericAgentEvent and sends it. At most one branch
        /// runs, chosen by the Is...Event tests in the order written. If none matches, the event is
        /// still sent with its fields as the constructor left them. Each branch sets the state name
        /// from EPresenceAgent, decodes AgentID from ASCII bytes and falls back to the cached
        /// m_agentGroup when the report gives no usable group.
        /// </summary>
        public void onCSTAp2agentStateEvent(CSTAp2V3.CSTA_event_report_definitions.AgentStateEvent e)
        {
            ClTrace.WriteLine("Device {0}: agentStateEvent", m_Device);
            Telvirex.TWS.GenericClass.CGenericAgentEvent ge = new Telvirex.TWS.GenericClass.CGenericAgentEvent();
            TWS_Database.CPresenceInfo pi = new TWS_Database.CPresenceInfo();
            pi.Type = TWS_Constants.EPresenceType.PhoneAvailability;
            // Start is the local time at which the report is handled, not a time carried in the
            // report.
            pi.Start = DateTime.Now;

            // Because the tests run in this order, a report for which several Is...Event checks
            // were true would be handled as the first one only.
            if (e.IsAgentBusyEvent())
            {
                // Each optional field is read only after its HasX check, so a field absent from
                // the report stays unset on the generic event.
                CSTAp2V3.CSTA_agent_busy_event.AgentBusyEvent fe = (CSTAp2V3.CSTA_agent_busy_event.AgentBusyEvent)e.AgentBusyEvent;
                pi.StatusBusy = TWS_Constants.EPresenceAgent.Busy.ToString();
                ge.AgentState = TWS_Constants.EPresenceAgent.Busy.ToString();
                if (fe.HasAgentID())
                {
                    // Each byte becomes one character; with Encoding.ASCII, bytes above 127 decode
                    // as '?'.
                    ge.AgentID = System.Text.Encoding.ASCII.GetString(fe.AgentID);
                }
                if (fe.HasAgentGroup())
                {
                    ge.AgentGroup = ((CSTAp2V3.CSTA_device_identifiers.DeviceID)fe.AgentGroup).DialingNumber;
                }
                // A group that is present but empty or whitespace also falls back to the group
                // cached from the last log-on report.
                if (String.IsNullOrWhiteSpace(ge.AgentGroup))
                {
                    ge.AgentGroup = m_agentGroup;
                }
                if (fe.HasCause())
                {
                    // Cause is rendered as text with Convert.ToString; when the report has no
                    // cause, ge.Cause stays unset.
                    ge.Cause = Convert.ToString(fe.Cause);
                }
            }
            else if (e.IsLoggedOffEvent())
            {
                CSTAp2V3.CSTA_logged_off_event.LoggedOffEvent fe = (CSTAp2V3.CSTA_logged_off_event.LoggedOffEvent)e.LoggedOffEvent;
                pi.StatusBusy = TWS_Constants.EPresenceAgent.LoggedOff.ToString();
                ge.AgentState = TWS_Constants.EPresenceAgent.LoggedOff.ToString();
                if (fe.HasAgentID())
                {
                    ge.AgentID = System.Text.Encoding.ASCII.GetString(fe.AgentID);
                }
                if (fe.HasAgentGroup())
                {
                    ge.AgentGroup = ((CSTAp2V3.CSTA_device_identifiers.DeviceID)fe.AgentGroup).DialingNumber;
                }
                if (String.IsNullOrWhiteSpace(ge.AgentGroup))
                {
                    ge.AgentGroup = m_agentGroup;
                }
                if (fe.HasCause())
                {
                    ge.Cause = Convert.ToString(fe.Cause);
                }
            }
            else if (e.IsLoggedOnEvent())
            {
                CSTAp2V3.CSTA_logged_on_event.LoggedOnEvent fe = (CSTAp2V3.CSTA_logged_on_event.LoggedOnEvent)e.LoggedOnEvent;
                pi.StatusBusy = TWS_Constants.EPresenceAgent.LoggedIn.ToString();
                ge.AgentState = TWS_Constants.EPresenceAgent.LoggedIn.ToString();
                if (fe.HasAgentID())
                {
                    ge.AgentID = System.Text.Encoding.ASCII.GetString(fe.AgentID);
                }
                if (fe.HasAgentGroup())
                {
                    // Only log-on reports refresh m_agentGroup. The chained assignment stores the
                    // group both in the event and in the cache that later busy, log-off, ready,
                    // not-ready and after-call reports fall back to.
                    m_agentGroup = ge.AgentGroup = ((CSTAp2V3.CSTA_device_identifiers.DeviceID)fe.AgentGroup).DialingNumber;
                }
                if (String.IsNullOrWhiteSpace(ge.AgentGroup))
                {
                    ge.AgentGroup = m_agentGroup;
                }
                if (fe.HasCause())
                {
                    ge.Cause = Convert.ToString(fe.Cause);
                }
            }
            else if (e.IsNotReadyEvent())
            {
                CSTAp2V3.CSTA_not_ready_event.NotReadyEvent fe = (CSTAp2V3.CSTA_not_ready_event.NotReadyEvent)e.NotReadyEvent;
                pi.StatusBusy = TWS_Constants.EPresenceAgent.NotReady.ToString();
                ge.AgentState = TWS_Constants.EPresenceAgent.NotReady.ToString();
                if (fe.HasAgentID())
                {
                    ge.AgentID = System.Text.Encoding.ASCII.GetString(fe.AgentID);
                }
                // This branch reads no group from the report, so ge.AgentGroup always ends up as
                // the cached m_agentGroup, which may itself be null or empty.
                if (String.IsNullOrWhiteSpace(ge.AgentGroup))
                {
                    ge.AgentGroup = m_agentGroup;
                }
                if (fe.HasCause())
                {
                    ge.Cause = Convert.ToString(fe.Cause);
                }
            }
            else if (e.IsReadyEvent())
            {
                CSTAp2V3.CSTA_ready_event.ReadyEvent fe = (CSTAp2V3.CSTA_ready_event.ReadyEvent)e.ReadyEvent;
                pi.StatusBusy = TWS_Constants.EPresenceAgent.Ready.ToString();
                ge.AgentState = TWS_Constants.EPresenceAgent.Ready.ToString();
                if (fe.HasAgentID())
                {
                    ge.AgentID = System.Text.Encoding.ASCII.GetString(fe.AgentID);
                }
                // As in the not-ready branch, the group always comes from the cache.
                if (String.IsNullOrWhiteSpace(ge.AgentGroup))
                {
                    ge.AgentGroup = m_agentGroup;
                }
                if (fe.HasCause())
                {
                    ge.Cause = Convert.ToString(fe.Cause);
                }
            }
            else if (e.IsWorkingAfterCallEvent())
            {
                CSTAp2V3.CSTA_working_after_call_event.WorkingAfterCallEvent fe = (CSTAp2V3.CSTA_working_after_call_event.WorkingAfterCallEvent)e.WorkingAfterCallEvent;
                pi.StatusBusy = TWS_Constants.EPresenceAgent.WorkNotReady.ToString();
                ge.AgentState = TWS_Constants.EPresenceAgent.WorkNotReady.ToString();
                if (fe.HasAgentID())
                {
                    ge.AgentID = System.Text.Encoding.ASCII.GetString(fe.AgentID);
                }
                if (fe.HasAgentGroup())
                {
                    ge.AgentGroup = ((CSTAp2V3.CSTA_device_identifiers.DeviceID)fe.AgentGroup).DialingNumber;
                }
                if (String.IsNullOrWhiteSpace(ge.AgentGroup))
                {
                    ge.AgentGroup = m_agentGroup;
                }
                if (fe.HasCause())
                {
                    ge.Cause = Convert.ToString(fe.Cause);
                }
            }
            // The event is sent even when no branch matched the report.
            sendGenericEvent(ge);
        }

        #region VTI

        /// <summary>
        /// Builds a fresh forwarding record from a phase-1 report and replaces m_forwardInfo with
        /// it. Only the single forwarding type in this report is set, and every previously stored
        /// target is dropped. For example, type 2 with ForwardDN "123" yields a record whose Busy
        /// is "123" and whose other targets are unset. A type not listed in the switch leaves the
        /// record empty.
        /// </summary>
        public void onCSTAp1forwardingEvent(CSTAp1V3.CSTA_forwarding_event.ForwardingEventInfo e)
        {
            String device = getDeviceIdentifier(e.Device);

            TWS_Database.CForwardInfo fi = new TWS_Database.CForwardInfo();
            // With no forwarding information, the empty record still replaces the stored one and
            // is sent, so all targets read as unset.
            if (e.ForwardingInformation != null)
            {
                switch (e.ForwardingInformation.ForwardingType)
                {
                    case 4://ForwardingType.fwdNoAnswer:
                        fi.NoAns = e.ForwardingInformation.ForwardDN;
                        break;
                    case 12://ForwardingType.fwdNoAnswerExternal:
                        fi.NoAnsExt = e.ForwardingInformation.ForwardDN;
                        break;
                    case 10://ForwardingType.fwdNoAnswerInternal:
                        fi.NoAnsInt = e.ForwardingInformation.ForwardDN;
                        break;
                    case 2://ForwardingType.fwdBusy:
                        fi.Busy = e.ForwardingInformation.ForwardDN;
                        break;
                    case 8://ForwardingType.fwdBusyExternal:
                        fi.BusyExt = e.ForwardingInformation.ForwardDN;
                        break;
                    case 6://ForwardingType.fwdBusyInternal:
                        fi.BusyInt = e.ForwardingInformation.ForwardDN;
                        break;
                    case 0://ForwardingType.fwdImmediate:
                        fi.Imm = e.ForwardingInformation.ForwardDN;
                        break;
                }
            }
            // Assigned even when the switch matched no case.
            m_forwardInfo = fi;
            forwardingEvent(device);
        }

        /// <summary>
        /// Phase-2 reports do not change the stored record; the current m_forwardInfo is re-sent,
        /// tagged with this report's device.
        /// </summary>
        public void onCSTAp2forwardingEvent(CSTAp2V3.CSTA_forwarding_event.ForwardingEvent e)
        {
            String device = getDeviceIdentifier(e.Device);
            forwardingEvent(device);
        }

        /// <summary>
        /// Works like the phase-1 handler but uses this variant's numbering of forwarding types and
        /// takes the target from ForwardTo's dialing number. A report with ForwardStatus false
        /// yields an empty record, so switching off one type also clears every other stored target.
        /// </summary>
        public void onCSTAp3forwardingEvent(CSTAp3V3.CSTA_forwarding_event.ForwardingEvent e)
        {
            String device = getDeviceIdentifier(e.Device);

            TWS_Database.CForwardInfo fi = new TWS_Database.CForwardInfo();
            if (e.ForwardStatus == true)
            {
                switch (e.ForwardingType)
                {
                    case 2://fwdNoAnswer:
                        // ForwardTo is cast to DeviceID; any other runtime type makes this throw
                        // InvalidCastException.
                        fi.NoAns = ((CSTAp3V3.CSTA_device_identifiers.DeviceID)e.ForwardTo).DeviceIdentifier.DialingNumber;
                        break;
                    case 6://ForwardingType.fwdNoAnswerExternal:
                        fi.NoAnsExt = ((CSTAp3V3.CSTA_device_identifiers.DeviceID)e.ForwardTo).DeviceIdentifier.DialingNumber;
                        break;
                    case 5://ForwardingType.fwdNoAnswerInternal:
                        fi.NoAnsInt = ((CSTAp3V3.CSTA_device_identifiers.DeviceID)e.ForwardTo).DeviceIdentifier.DialingNumber;
                        break;
                    case 1://ForwardingType.fwdBusy:
                        fi.Busy = ((CSTAp3V3.CSTA_device_identifiers.DeviceID)e.ForwardTo).DeviceIdentifier.DialingNumber;
                        break;
                    case 4://ForwardingType.fwdBusyExternal:
                        fi.BusyExt = ((CSTAp3V3.CSTA_device_identifiers.DeviceID)e.ForwardTo).DeviceIdentifier.DialingNumber;
                        break;
                    case 3://ForwardingType.fwdBusyInternal:
                        fi.BusyInt = ((CSTAp3V3.CSTA_device_identifiers.DeviceID)e.ForwardTo).DeviceIdentifier.DialingNumber;
                        break;
                    // Plain and extended immediate forwarding share the Imm slot.
                    case 0://fwdImmediate:
                    case 9://fwdImmediateExtended:
                        fi.Imm = ((CSTAp3V3.CSTA_device_identifiers.DeviceID)e.ForwardTo).DeviceIdentifier.DialingNumber;
                        break;
                    case 8://fwdImmediateExternal:
                        fi.ImmExt = ((CSTAp3V3.CSTA_device_identifiers.DeviceID)e.ForwardTo).DeviceIdentifier.DialingNumber;
                        break;
                    case 7://fwdImmediateInternal:
                        fi.ImmInt = ((CSTAp3V3.CSTA_device_identifiers.DeviceID)e.ForwardTo).DeviceIdentifier.DialingNumber;
                        break;
                }
            }
            m_forwardInfo = fi;
            forwardingEvent(device);
        }

        /// <summary>
        /// Unlike the other variants, this edition updates single fields of m_ForwardInfo in place,
        /// so targets of other forwarding types persist between reports. An enabled report stores
        /// ForwardTo.Number only when its number type is international. An enabled report with any
        /// other number type leaves the field as it was. A disabled report sets the field to an
        /// empty string.
        /// </summary>
        public void onCSTAp3forwardingEvent(CSTAp3XMLEd3.Ed3.ForwardingEvent e)
        {
            // The subject device is read through the Choice of SubjectDeviceID before being turned
            // into an identifier.
            String device = getDeviceIdentifier(((CSTAp3XMLEd3.Ed3.SubjectDeviceID)e.Device).Choice.DeviceIdentifier);
            switch (e.ForwardingType)
            {
                case CSTAp3XMLEd3.Ed3.EnumFwdType.fwdImmediateExtended:
                    if (e.ForwardStatus == true)
                    {
                        if (e.ForwardTo.TypeOfNumber == CSTAp3XMLEd3.Ed3.EnumNumberType.international)
                        {
                            m_ForwardInfo.Imm = e.ForwardTo.Number;
                        }
                    }
                    else
                    {
                        // Disabling clears the field whatever number type ForwardTo carries.
                        m_ForwardInfo.Imm = String.Empty;
                    }
                    break;
                case CSTAp3XMLEd3.Ed3.EnumFwdType.fwdImmediateExternal:
                    if (e.ForwardStatus == true)
                    {
                        if (e.ForwardTo.TypeOfNumber == CSTAp3XMLEd3.Ed3.EnumNumberType.international)
                        {
                            m_ForwardInfo.ImmExt = e.ForwardTo.Number;
                        }
                    }
                    else
                    {
                        m_ForwardInfo.ImmExt = String.Empty;
                    }
                    break;
                case CSTAp3XMLEd3.Ed3.EnumFwdType.fwdImmediateInternal:
                    if (e.ForwardStatus == true)
                    {
                        if (e.ForwardTo.TypeOfNumber == CSTAp3XMLEd3.Ed3.EnumNumberType.international)
                        {
                            m_ForwardInfo.ImmInt = e.ForwardTo.Number;
                        }
                    }
                    else
                    {
                        m_ForwardInfo.ImmInt = String.Empty;
                    }
                    break;
                case CSTAp3XMLEd3.Ed3.EnumFwdType.fwdBusy:
                    if (e.ForwardStatus == true)
                    {
                        if (e.ForwardTo.TypeOfNumber == CSTAp3XMLEd3.Ed3.EnumNumberType.international)
                        {
                            m_ForwardInfo.Busy = e.ForwardTo.Number;
                        }
                    }
                    else
                    {
                        m_ForwardInfo.Busy = String.Empty;
                    }
                    break;
                case CSTAp3XMLEd3.Ed3.EnumFwdType.fwdBusyExternal:
                    if (e.ForwardStatus == true)
                    {
                        if (e.ForwardTo.TypeOfNumber == CSTAp3XMLEd3.Ed3.EnumNumberType.international)
                        {
                            m_ForwardInfo.BusyExt = e.ForwardTo.Number;
                        }
                    }
                    else
                    {
                        m_ForwardInfo.BusyExt = String.Empty;
                    }
                    break;
                case CSTAp3XMLEd3.Ed3.EnumFwdType.fwdBusyInternal:
                    if (e.ForwardStatus == true)
                    {
                        if (e.ForwardTo.TypeOfNumber == CSTAp3XMLEd3.Ed3.EnumNumberType.international)
                        {
                            m_ForwardInfo.BusyInt = e.ForwardTo.Number;
                        }
                    }
                    else
                    {
                        m_ForwardInfo.BusyInt = String.Empty;
                    }
                    break;
                case CSTAp3XMLEd3.Ed3.EnumFwdType.fwdNoAnswer:
                    if (e.ForwardStatus == true)
                    {
                        if (e.ForwardTo.TypeOfNumber == CSTAp3XMLEd3.Ed3.EnumNumberType.international)
                        {
                            m_ForwardInfo.NoAns = e.ForwardTo.Number;
                        }
                    }
                    else
                    {
                        m_ForwardInfo.NoAns = String.Empty;
                    }
                    break;
                case CSTAp3XMLEd3.Ed3.EnumFwdType.fwdNoAnswerExternal:
                    if (e.ForwardStatus == true)
                    {
                        if (e.ForwardTo.TypeOfNumber == CSTAp3XMLEd3.Ed3.EnumNumberType.international)
                        {
                            m_ForwardInfo.NoAnsExt = e.ForwardTo.Number;
                        }
                    }
                    else
                    {
                        m_ForwardInfo.NoAnsExt = String.Empty;
                    }
                    break;
                case CSTAp3XMLEd3.Ed3.EnumFwdType.fwdNoAnswerInternal:
                    if (e.ForwardStatus == true)
                    {
                        if (e.ForwardTo.TypeOfNumber == CSTAp3XMLEd3.Ed3.EnumNumberType.international)
                        {
                            m_ForwardInfo.NoAnsInt = e.ForwardTo.Number;
                        }
                    }
                    else
                    {
                        m_ForwardInfo.NoAnsInt = String.Empty;
                    }
                    break;
            }
            // On p5 PBXs only Busy, Imm and NoAns pass through telFromTelURI; the external and
            // internal variants stay as received.
            if (m_pbxType == TWS_Constants.EPbxType.p5)
            {
                m_ForwardInfo.Busy = telFromTelURI(m_ForwardInfo.Busy);
                m_ForwardInfo.Imm = telFromTelURI(m_ForwardInfo.Imm);
                m_ForwardInfo.NoAns = telFromTelURI(m_ForwardInfo.NoAns);
            }
            // forwardingEvent sends m_forwardInfo, the field that the p1 and p3 V3 handlers
            // replace.
            forwardingEvent(device);
        }

        /// <summary>
        /// Like the phase-2 handler, this only re-sends the current m_forwardInfo for this device.
        /// </summary>
        public void onCSTAp3forwardingEvent(CSTAp3XMLEd4.Ed4.ForwardingEvent e)
        {
            String device = getDeviceIdentifier(((CSTAp3XMLEd4.Ed4.SubjectDeviceID)e.Device).Choice.DeviceIdentifier);
            forwardingEvent(device);
        }

        /// <summary>
        /// Wraps the current m_forwardInfo and the given device identifier in a
        /// CGenericForwardEvent. Every forwarding handler calls this as its last step, after any
        /// update, so the event carries that update.
        /// </summary>
        private void forwardingEvent(String device)
        {
            Telvirex.TWS.GenericClass.CGenericForwardEvent ge = new Telvirex.TWS.GenericClass.CGenericForwardEvent();
            ge.ForwardInfo = m_forwardInfo;

            ge.Device = device;
            sendGenericEvent(ge);
        }

        #endregion VTI

        #region Message Waiting 

        /// <summary>
        /// Each message-waiting handler only passes its MessageWaitingOn flag to
        /// onMessageWaitingEvent, so every variant produces the same generic event.
        /// </summary>
        public void onCSTAp1MessageWaitingEvent(CSTAp1V3.CSTA_message_waiting_event.MessageWaitingEventInfo e)
        {
            onMessageWaitingEvent(e.MessageWaitingOn);
        }

        public void onCSTAp2MessageWaitingEvent(CSTAp2V3.CSTA_message_waiting_event.MessageWaitingEvent e)
        {
            onMessageWaitingEvent(e.MessageWaitingOn);
        }

        public void onCSTAp3MessageWaitingEvent(CSTAp3V3.CSTA_message_waiting_event.MessageWaitingEvent e)
        {
            onMessageWaitingEvent(e.MessageWaitingOn);
        }

        public void onCSTAp3MessageWaitingEvent(CSTAp3XMLEd3.Ed3.MessageWaitingEvent e)
        {
            onMessageWaitingEvent(e.MessageWaitingOn);
        }

        public void onCSTAp3MessageWaitingEvent(CSTAp3XMLEd4.Ed4.MessageWaitingEvent e)
        {
            onMessageWaitingEvent(e.MessageWaitingOn);
        }

        /// <summary>
        /// Generate an event to inform UI about voicemail status
        /// </summary>
        public void onMessageWaitingEvent(bool messageWaitingOn)
        {
            String status = null;
            if (messageWaitingOn)
            {
                status = "yes";
            }
            else
            {
                status = "no";
            }
            // The text embeds "yes" or "no"; for example, true gives "message waiting on is yes
            // for ". The event goes through the application's provider rather than this device's
            // sendGenericEvent, tagged with the user GUID, device GUID and device name.
            m_genericApplication.m_genericEventProvider.sendGenericEvent(new Telvirex.TWS.GenericClass.CGenericEvent(TWS_Constants.EEventType.voicemailUpdated, m_UserGuid, m_DeviceGuid, m_Device, "message waiting on is " + status.ToString() + " for "), true);
        }

        #endregion Message Waiting

        #region SRS

        /// <summary>
        /// Reads a fixed layout from the first private-data entry of the escape result. It skips 5
        /// and then 64 bytes, reads 4 bytes into IUC_Error, then reads single bytes at offsets 73
        /// and 74. PersonnalNumber is set only when the byte at offset 73 equals 0x31. It is then
        /// set to the decimal text of the byte at offset 74, so 0x30 gives "48", not a character.
        /// </summary>
        public void onCSTAp3EscapeResult(CSTAp3V3.CSTA_escape_service.EscapeResult e)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(((CSTAp3V3.CSTA_extension_types.CSTAPrivateData)((CSTAp3V3.CSTA_extension_types.CSTACommonArguments)e.Extensions).PrivateData.Get(0)).String));
            // BinaryReader.ReadBytes returns a shorter array at the end of the stream. With fewer
            // than 75 bytes, one of the arrays indexed below is empty and the indexing throws
            // IndexOutOfRangeException.
            reader.ReadBytes(5);
            reader.ReadBytes(64);
            byte[] IUC_Error = reader.ReadBytes(4);
            byte[] ExternalRedirect = reader.ReadBytes(1);
            byte[] externalNumberExistence = reader.ReadBytes(1);
            if (ExternalRedirect[0] == 0x31)
            {
                m_ForwardInfo.PersonnalNumber = externalNumberExistence[0].ToString();
            }
        }
        /// <summary>
        /// Handles a private event carrying SDP, and does nothing unless the raw value's first byte
        /// is 0x84. A present octet-string payload is decoded as UTF-8 and parsed into m_remoteSDP;
        /// an absent one clears m_remoteSDP. In both cases an RTP event is built and sent, but only
        /// for gateway devices.
        /// </summary>
        public void onSDPEvent(CSTAp2V3.CSTA_private_event.PrivateEvent e)
        {
            // getAsn1OctetStringValue returning null is treated as "no SDP offered" below.
            byte[] singleValue = getAsn1OctetStringValue(e.ByteArrayValue);
            if (e.ByteArrayValue[0] == 0x84)
            {
                if (singleValue != null)
                {
                    String str = System.Text.Encoding.UTF8.GetString(singleValue);

                    ClTrace.WriteLine("Device {0} onSDPEvent {1}", m_Device, str);
                    Unigone.SipAPI.Sdp.Parser.SDPParser sdpParser = new Unigone.SipAPI.Sdp.Parser.SDPParser();
                    try
                    {
                        m_remoteSDP = sdpParser.parse(str);
                        Telvirex.TWS.GenericClass.CGenericRTPEvent RTPEvent = new Telvirex.TWS.GenericClass.CGenericRTPEvent();
                        // The RTP event's parameters come from m_voCommand and the stored
                        // m_distant... fields, not from the SDP just parsed.
                        RTPEvent.setFromVTIVoiceOrder(m_voCommand, m_distantNetwork, m_distantRTPTsapId, m_distantRTCPTsapId, m_distantcodageType, m_distantcodageSubType, m_distantframesNumber, 101);
                        if (m_DeviceType == EServiceDeviceType.Gateway)
                        {
                            sendGenericEvent(RTPEvent);
                        }
                    }
                    catch (Exception ex)
                    {
                        // On a parse failure the error is logged and no RTP event is sent.
                        // m_remoteSDP keeps its previous value because the assignment never
                        // completed.
                        ClTrace.WriteLine("Device {0} onSDPEvent unable to parse sdp: {1}", m_Device, ex.Message);
                    }
                }
                else
                {
                    // With no SDP payload, the remote SDP is cleared, but an RTP event is still
                    // built from the last stored distant values.
                    m_remoteSDP = null;

                    ClTrace.WriteLine("Device {0} onSDPEvent no offered sdp: we use last one", m_Device);

                    Telvirex.TWS.GenericClass.CGenericRTPEvent RTPEvent = new Telvirex.TWS.GenericClass.CGenericRTPEvent();
                    RTPEvent.setFromVTIVoiceOrder(m_voCommand, m_distantNetwork, m_distantRTPTsapId, m_distantRTCPTsapId, m_distantcodageType, m_distantcodageSubType, m_distantframesNumber, 101);
                    if (m_DeviceType == EServiceDeviceType.Gateway)
                    {
                        sendGenericEvent(RTPEvent);
                    }
                }
            }
        }

        /// <summary>
        /// Reports as cleared every generic connection whose next action is SimComplete, using
        /// reason NetworkNotObtainable.
        /// </summary>
        private void clearDeadConnection()
        {
            // Any exception ends the cleanup silently, including one thrown partway through the
            // second loop, which leaves later IDs in the list uncleared on this pass.
            try
            {
                // IDs are gathered first and cleared in a second loop, so that
                // connectionClearedEvent never runs while p_genericConnections.Values is being
                // enumerated. If it removed entries during that enumeration, the enumerator would
                // throw.
                List<string> ToClear = null;

                if (p_genericConnections != null)
                {
                    foreach (Telvirex.TWS.GenericClass.CGenericConnection cgc in p_genericConnections.Values)
                    {
                        // m_NextActionCall holds text, so it is compared with the enum member's
                        // name.
                        if (cgc.m_NextActionCall == TWS_Constants.ECallAction.SimComplete.ToString())
                        {
                            if (ToClear == null)
                            {
                                ToClear = new List<string>();
                            }
                            ToClear.Add(cgc.m_connectionId);
                        }
                    }
                }
                if (ToClear != null)
                {
                    foreach (string Id in ToClear)
                    {
                        TWS_Logger.ClTrace.WriteLine("Device {0}: Clean call {1} because device is disconnected by VTI: sim complete!", m_Device, Id);
                        // The indexer throws KeyNotFoundException if the ID is no longer present.
                        // The as cast yields null if the stored value is not a CGenericConnection.
                        connectionClearedEvent(p_genericConnections[Id] as Telvirex.TWS.GenericClass.CGenericConnection, m_Device, TWS_Constants.EStateReason.NetworkNotObtainable);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion SRS

        /// <summary>
        /// Entry point for phase-1 event reports. It logs the cross-reference ID and current
        /// counts, then dispatches EventInfo to the typed handler whose type matches first. Unknown
        /// event types reach no handler but still raise OnDeviceEvent. The finally block always
        /// runs the cleanup steps afterwards.
        /// </summary>
        public void onCSTAp1EventReportArgument(CSTAp1V3.CSTA_event_report_definitions.CSTAEventReportArgument a)
        {
            // The cross-reference ID, as hex text, is used here only in the log lines.
            String connectionX = a.crossRefIdentifier().HexStringValue;

            ClTrace.WriteLine("Device {0} onCSTAp1EventReportargument = {1}", m_Device, connectionX);
            ClTrace.WriteLine("Device {0} onCSTAp1EventReportargument_1 CSTAConnectionIdCount: {1} GCCosCount: {2}", m_Device, m_CSTAConnectionIDs != null ? m_CSTAConnectionIDs.Count : 0, p_genericCCos != null ? p_genericCCos.Count : 0);

            try
            {
                // The is tests run in order and only the first match is dispatched.
                if (a.EventInfo is CSTAp1V3.CSTA_service_initiated_event.ServiceInitiatedEventInfo)
                {
                    CSTAp1V3.CSTA_service_initiated_event.ServiceInitiatedEventInfo ee = (CSTAp1V3.CSTA_service_initiated_event.ServiceInitiatedEventInfo)a.EventInfo;
                    onCSTAp1serviceInitiatedEvent(ee);
                }
                else if (a.EventInfo is CSTAp1V3.CSTA_conferenced_event.ConferencedEventInfo)
                {
                    CSTAp1V3.CSTA_conferenced_event.ConferencedEventInfo ee = (CSTAp1V3.CSTA_conferenced_event.ConferencedEventInfo)a.EventInfo;
                    onCSTAp1conferencedEvent(ee);
                }
                else if (a.EventInfo is CSTAp1V3.CSTA_connection_cleared_event.ConnectionClearedEventInfo)
                {
                    CSTAp1V3.CSTA_connection_cleared_event.ConnectionClearedEventInfo ee = (CSTAp1V3.CSTA_connection_cleared_event.ConnectionClearedEventInfo)a.EventInfo;
                    onCSTAp1connectionClearedEvent(ee);
                }
                else if (a.EventInfo is CSTAp1V3.CSTA_delivered_event.DeliveredEventInfo)
                {
                    CSTAp1V3.CSTA_delivered_event.DeliveredEventInfo ee = (CSTAp1V3.CSTA_delivered_event.DeliveredEventInfo)a.EventInfo;
                    onCSTAp1deliveredEvent(ee);
                }
                else if (a.EventInfo is CSTAp1V3.CSTA_diverted_event.DivertedEventInfo)
                {
                    CSTAp1V3.CSTA_diverted_event.DivertedEventInfo ee = (CSTAp1V3.CSTA_diverted_event.DivertedEventInfo)a.EventInfo;
                    onCSTAp1divertedEvent(ee);
                }
                else if (a.EventInfo is CSTAp1V3.CSTA_established_event.EstablishedEventInfo)
                {
                    CSTAp1V3.CSTA_established_event.EstablishedEventInfo ee = (CSTAp1V3.CSTA_established_event.EstablishedEventInfo)a.EventInfo;
                    onCSTAp1establishedEvent(ee);
                }
                else if (a.EventInfo is CSTAp1V3.CSTA_held_event.HeldEventInfo)
                {
                    CSTAp1V3.CSTA_held_event.HeldEventInfo ee = (CSTAp1V3.CSTA_held_event.HeldEventInfo)a.EventInfo;
                    onCSTAp1heldEvent(ee);
                }
                else if (a.EventInfo is CSTAp1V3.CSTA_originated_event.OriginatedEventInfo)
                {
                    CSTAp1V3.CSTA_originated_event.OriginatedEventInfo ee = (CSTAp1V3.CSTA_originated_event.OriginatedEventInfo)a.EventInfo;
                    onCSTAp1originatedEvent(ee);
                }
                else if (a.EventInfo is CSTAp1V3.CSTA_queued_event.QueuedEventInfo)
                {
                    CSTAp1V3.CSTA_queued_event.QueuedEventInfo ee = (CSTAp1V3.CSTA_queued_event.QueuedEventInfo)a.EventInfo;
                    onCSTAp1queuedEvent(ee);
                }
                else if (a.EventInfo is CSTAp1V3.CSTA_retrieved_event.RetrievedEventInfo)
                {
                    CSTAp1V3.CSTA_retrieved_event.RetrievedEventInfo ee = (CSTAp1V3.CSTA_retrieved_event.RetrievedEventInfo)a.EventInfo;
                    onCSTAp1retrievedEvent(ee);
                }
                else if (a.EventInfo is CSTAp1V3.CSTA_transferred_event.TransferedEventInfo)
                {
                    CSTAp1V3.CSTA_transferred_event.TransferedEventInfo ee = (CSTAp1V3.CSTA_transferred_event.TransferedEventInfo)a.EventInfo;
                    onCSTAp1transferedEvent(ee);
                }
                else if (a.EventInfo is CSTAp1V3.CSTA_failed_event.FailedEventInfo)
                {
                    CSTAp1V3.CSTA_failed_event.FailedEventInfo ee = (CSTAp1V3.CSTA_failed_event.FailedEventInfo)a.EventInfo;
                    onCSTAp1failedEvent(ee);
                }
                else if (a.EventInfo is CSTAp1V3.CSTA_forwarding_event.ForwardingEventInfo)
                {
                    CSTAp1V3.CSTA_forwarding_event.ForwardingEventInfo ee = (CSTAp1V3.CSTA_forwarding_event.ForwardingEventInfo)a.EventInfo;
                    onCSTAp1forwardingEvent(ee);
                }
                else if (a.EventInfo is CSTAp1V3.CSTA_message_waiting_event.MessageWaitingEventInfo)
                {
                    CSTAp1V3.CSTA_message_waiting_event.MessageWaitingEventInfo ee = (CSTAp1V3.CSTA_message_waiting_event.MessageWaitingEventInfo)a.EventInfo;
                    onCSTAp1MessageWaitingEvent(ee);
                }

                // Raised with a null argument, and only when the dispatched handler did not throw.
                if (OnDeviceEvent != null)
                {
                    OnDeviceEvent(null);
                }
            }
            catch (Exception ex)
            {
                // Handler exceptions are logged with their message only and not rethrown.
                ClTrace.WriteLine("cstaEvent Exception Device {0} onCSTAp1EventReportargument_3 = {1}", m_Device, ex.Message);
            }
            finally
            {
                //Cleaning Dead connection
                if (!(a.EventInfo is CSTAp1V3.CSTA_connection_cleared_event.ConnectionClearedEventInfo))
                {
                    // Runs after every report except connection-cleared ones, even when the
                    // handler threw, so SimComplete connections are cleared on the next report of
                    // another type.
                    clearDeadConnection();
                }
                if (m_CSTAConnectionIDs != null)
                {
                    ClTrace.WriteLine("Device {0}: onOutVTIEvent_2 CSTAConnectionCount: {1} GCCosCount: {2}", m_Device, m_CSTAConnectionIDs.Count, p_genericCCos != null ? p_genericCCos.Count : 0);
                    // The connection-ID list is emptied only when the generic call objects exist
                    // and number zero; a null p_genericCCos leaves the list untouched.
                    if (p_genericCCos != null && p_genericCCos.Count == 0)
                    {
                        m_CSTAConnectionIDs.Clear();
                    }
                }
            }
        }
    }
}
