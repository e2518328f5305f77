/*
 * Request building and number formatting for one CTI monitor device. The two message-light methods
 * build a CSTAp2V3 or CSTAp3V3 request for this device's number and send it through the provider
 * while holding a lock on that provider. They then register the returned invoke id with the
 * application's monitor, so the reply can be matched back to this device, and wait on that id. The
 * system-status request picks its transport from the PBX type and does not wait. The tel-URI
 * helpers convert between bare numbers and the URI forms each PBX type expects, using the
 * provider's SIP domain, the PBX domain and the CTI account held in the device's fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TWS_Logger;
using TWS_Context;
using TWS_Constants;
using TWS_Database;
using TWS_Interfaces;
using Telvirex.TWS.GenericClass;

using CSTAp2V3;
using CSTAp3V3;

using CSTAp3XMLEd3;
using CSTAp3XMLEd4;
using CSTAp3XMLEd5;

using Telvirex.TWS.Server;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        /// <summary>
        /// Turns this device's message-waiting light on or off over CSTAp2V3. It returns the invoke
        /// id of the sent request, or -1 if an exception is thrown. One PBX type needs the request
        /// wrapped in an escape service that carries private data; every other type uses a plain
        /// set-feature request. Either way the call blocks in waitResponseEvent on that id before
        /// returning.
        /// </summary>
        public long CSTAp2SetMessageLight(bool bState)
        {
            try
            {
                ClTrace.WriteLine("phoneDevice={0}, bState={1}", m_Device, bState);

                // For this PBX type the message-waiting order travels as an extension object
                // inside the escape service's private data, tagged with that extension's object
                // id.
                if (this.m_pbxType == EPbxType.EPBX_ALCATEL4400TSAPI)
                {
                    CSTAp2V3.CSTA_extension_types.SetMessageWaitingIndicator setMsgWaitingInd = new CSTAp2V3.CSTA_extension_types.SetMessageWaitingIndicator();
                    setMsgWaitingInd.SetMessageWaitingIndicatorArgument.Device.DialingNumber = this.m_Device;
                    setMsgWaitingInd.SetMessageWaitingIndicatorArgument.MessageWaitingOn = bState;

                    CSTAp2V3.CSTA_escape_service.EscapeServiceArgument escapeServArg = new CSTAp2V3.CSTA_escape_service.EscapeServiceArgument();
                    CSTAp2V3.CSTA_escape_service.EscapeServiceArgument._privateData._element_ element =
                        escapeServArg.PrivateData.NewElement();
                    element.Alcatel.Id = CSTAp2V3.CSTA_extension_types.setMessageWaitingIndicator_object.id.IntArrayValue;
                    element.Alcatel.Type_ = setMsgWaitingInd;
                    escapeServArg.PrivateData.Add(element);

                    // The same PDU field is reused by each CSTAp2 send, so setting its opcode,
                    // setting its argument and sending must happen together. Holding the provider
                    // lock stops other threads that lock the same provider from changing the PDU
                    // between these steps.
                    lock (this.m_provider)
                    {
                        m_cstap2pdu.Invoke.Opcode.SetValue(
                                    CSTAp2V3.CSTA_escape_service.escapeService_object.operationCode);
                        m_cstap2pdu.Invoke.Argument = escapeServArg;

                        this.m_currentInvId = this.m_provider.SendPDU(m_cstap2pdu);
                        // Storing the id in m_currentInvId and registering it with the monitor is
                        // what routes the reply back: CDeviceList.GetByInvIdProviderId looks for
                        // the device whose m_currentInvId equals the reply's id.
                        this.m_genericApplication.m_genericMonitor.addDeviceRequest(this.m_currentInvId, this);

                        DevicePrintPdu(m_cstap2pdu, "sent");
                        // SendPDU yields -1 when the send fails; that value is only logged here
                        // and still flows into the wait and the return value.
                        if (this.m_currentInvId == -1)
                        {
                            DevicePrintPdu(m_cstap2pdu, "send failed");
                        }
                    }
                }
                else
                {
                    // Every other PBX type sets the message-waiting feature directly on the
                    // device, using the same lock, send and registration steps as above.
                    CSTAp2V3.CSTA_set_feature.SetFeatureArgument setFeatureArg = new CSTAp2V3.CSTA_set_feature.SetFeatureArgument();
                    setFeatureArg.Device.DialingNumber = this.m_Device;
                    setFeatureArg.Feature.MsgWaitingOn = bState;

                    lock (this.m_provider)
                    {
                        m_cstap2pdu.Invoke.Opcode.SetValue(
                                    CSTAp2V3.CSTA_set_feature.setFeature_object.operationCode);
                        m_cstap2pdu.Invoke.Argument = setFeatureArg;

                        this.m_currentInvId = this.m_provider.SendPDU(m_cstap2pdu);
                        this.m_genericApplication.m_genericMonitor.addDeviceRequest(this.m_currentInvId, this);

                        DevicePrintPdu(m_cstap2pdu, "sent");
                        if (this.m_currentInvId == -1)
                        {
                            DevicePrintPdu(m_cstap2pdu, "send failed");
                        }
                    }
                }

                // The wait runs after the lock is released, so other sends on this provider are
                // not held while this request waits.
                m_genericApplication.m_genericMonitor.waitResponseEvent(this.m_currentInvId);

            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                return -1;
            }

            return this.m_currentInvId;
        }

        /// <summary>
        /// Sends the same message-light request over CSTAp3V3, using one
        /// set-message-waiting-indicator argument for all PBX types, and awaits the reply. Returns
        /// the invoke id, or -1 when an exception is thrown.
        /// </summary>
        public long CSTAp3SetMessageLight(bool bState)
        {
            try
            {
                ClTrace.WriteLine("phoneDevice={0}, bState={1}", m_Device, bState);

                CSTAp3V3.CSTA_set_message_waiting_indicator.SetMessageWaitingIndicatorArgument setMsgWaitingIndArg =
                    new CSTAp3V3.CSTA_set_message_waiting_indicator.SetMessageWaitingIndicatorArgument();
                setMsgWaitingIndArg.Device.DeviceIdentifier.DialingNumber = this.m_Device;
                setMsgWaitingIndArg.MessageWaitingOn = bState;
                // Only this PBX type also fills the device-for-message field, and it names the
                // same number as the target device.
                if (this.m_pbxType == EPbxType.EPBX_ALCATEL4400IPTSAPI)
                {
                    setMsgWaitingIndArg.DeviceForMessage.DeviceIdentifier.DialingNumber = this.m_Device;
                }

                lock (this.m_provider)
                {
                    m_cstap3pdu.Invoke.Opcode.SetValue(
                                CSTAp3V3.CSTA_set_message_waiting_indicator.setMessageWaitingIndicator_object.operationCode);
                    m_cstap3pdu.Invoke.Argument = setMsgWaitingIndArg;

                    this.m_currentInvId = this.m_provider.SendPDU(m_cstap3pdu);
                    this.m_genericApplication.m_genericMonitor.addDeviceRequest(this.m_currentInvId, this);

                    DevicePrintPdu(m_cstap3pdu, "sent");
                    if (this.m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap3pdu, "send failed");
                    }
                }

                m_genericApplication.m_genericMonitor.waitResponseEvent(this.m_currentInvId);

            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                return -1;
            }

            return this.m_currentInvId;
        }



        /// <summary>
        /// Lists the device-set choices. When the device is flagged IsOneNumber, the list holds
        /// both the one-number and the two-number layout; otherwise it holds only the one-number
        /// layout. Every entry uses id "1".
        /// </summary>
        public override CGenericDeviceSet[] getMyDeviceSetList()
        {
            ClTrace.WriteLine("Entering.... pbxType={0}", this.m_pbxType);

            List<CGenericDeviceSet> myDeviceSetList = new List<CGenericDeviceSet>();

            if (this.m_CDevice.IsOneNumber == true)
            {
                myDeviceSetList.Add(new CGenericDeviceSet("1", "One number per Agent", this.m_pbxType, this.m_ProtocolType, String.Empty, true, ""));
                myDeviceSetList.Add(new CGenericDeviceSet("1", "Two numbers per Agent", this.m_pbxType, this.m_ProtocolType, String.Empty, true, ""));
            }
            else
            {
                myDeviceSetList.Add(new CGenericDeviceSet("1", "One number per Agent", this.m_pbxType, this.m_ProtocolType, String.Empty, true, ""));
            }

            return myDeviceSetList.ToArray();
        }

        /// <summary>
        /// Accepts any id and reports success; no device set is stored.
        /// </summary>
        public override EError setMyActiveDeviceSet(string szId)
        {
            return EError.SUCCESS;
        }

        /// <summary>
        /// Like setMyActiveDeviceSet, returns success for any name and changes no state.
        /// </summary>
        public override EError setMyActiveDeviceSetByName(string szName)
        {
            return EError.SUCCESS;
        }



        /// <summary>
        /// Sends a request-system-status message and returns once it is handed to the provider,
        /// with no wait on the reply. The invoke id is kept in m_currentInvId but is not returned.
        /// The result is SUCCESS unless an exception occurs, which maps to INTERNAL_ERROR.
        /// </summary>
        public EError CSTAp3XMLSendSystemStatus()
        {
            EError lRet = EError.SUCCESS;

            try
            {
                ClTrace.WriteLine("phoneDevice={0}", m_Device);

                CSTAp3XMLEd3.Ed3.RequestSystemStatus requestSystemStatus = new CSTAp3XMLEd3.Ed3.RequestSystemStatus();

                lock (this.m_provider)
                {
                    // The PBX type picks the transport: a SIP re-INVITE addressed to this device,
                    // an XML Ed3 PDU for the listed types, or a SIP INFO addressed to this device
                    // for any type not listed.
                    switch (this.m_pbxType)
                    {
                        case EPbxType.EPBX_SIPTSAPI:
                            m_currentInvId = this.m_provider.SendSipReInvitePDU(this.m_Device, requestSystemStatus);
                            break;

                        case EPbxType.EPBX_SWXGWSIPTSAPI:
                        case EPbxType.EPBX_OXESIPTSAPI:
                        case EPbxType.EPBX_QUINTUM:
                        case EPbxType.EPBX_OMNIPCXOFFICESIPTSAPI:
                        case EPbxType.eCSTAXmlTSAPI:
                            m_currentInvId = this.m_provider.SendXmlEd3PDU(requestSystemStatus);
                            break;

                        default:
                            m_currentInvId = this.m_provider.SendSipInfoPDU(this.m_Device, requestSystemStatus);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                lRet = EError.INTERNAL_ERROR;
            }

            return lRet;
        }

        public string telURIToMonitor()
        {
            string telUri = m_Device;
            if (m_pbxType == EPbxType.EPBX_ALCATELTSAPI)
            {
                telUri = "tel:+" + m_Device + ";context=" + phoneContext;
            }
            else if (m_pbxType == EPbxType.EPBX_OXESIPTSAPI)
            {
                // With no SIP domain configured, this type falls back to the bare number instead
                // of producing a trailing '@'.
                if (!String.IsNullOrWhiteSpace(m_provider.m_sipDomain))
                {
                    telUri = m_Device + "@" + m_provider.m_sipDomain;
                }
                else
                {
                    telUri = m_Device;
                }
            }
            else if (m_pbxType == EPbxType.EPBX_SIPTSAPI)
            {
                if (String.IsNullOrWhiteSpace(m_provider.m_sipDomain))
                {
                    if (String.IsNullOrWhiteSpace(m_ctiAccount))
                    {
                        telUri = "tel:" + m_Device + "@" + m_pbxDomain;
                    }
                    else
                    {
                        telUri = "tel:" + m_ctiAccount + "@" + m_pbxDomain;
                    }
                }
                else
                {
                    telUri = "tel:" + m_Device + "@" + m_provider.m_sipDomain;
                }
            }

            return telUri;
        }

        /// <summary>
        /// Builds this device's own tel address. Unlike telURIToMonitor, the SIP type uses the CTI
        /// account (when set) in place of the number under either domain. EPBX_OXESIPTSAPI appends
        /// '@' and the provider domain even when that domain is blank. One more type gets a plain
        /// "tel:+" prefix.
        /// </summary>
        public string telURIToTel()
        {
            string telUri = m_Device;
            if (m_pbxType == EPbxType.EPBX_ALCATELTSAPI)
            {
                telUri = "tel:+" + m_Device + ";context=" + phoneContext;
            }
            else if (m_pbxType == EPbxType.EPBX_OXESIPTSAPI)
            {
                telUri = m_Device + "@" + m_provider.m_sipDomain;
            }
            else if (m_pbxType == EPbxType.EPBX_SIPTSAPI)
            {
                if (String.IsNullOrWhiteSpace(m_provider.m_sipDomain))
                {
                    if (String.IsNullOrWhiteSpace(m_ctiAccount))
                    {
                        telUri = "tel:" + m_Device + "@" + m_pbxDomain;
                    }
                    else
                    {
                        telUri = "tel:" + m_ctiAccount + "@" + m_pbxDomain;
                    }
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(m_ctiAccount))
                    {
                        telUri = "tel:" + m_Device + "@" + m_provider.m_sipDomain;
                    }
                    else
                    {
                        telUri = "tel:" + m_ctiAccount + "@" + m_provider.m_sipDomain;
                    }
                }
            }
            else if (m_pbxType == EPbxType.EPBX_OMNIPCXENTERPRISESIPTSAPI)
            {
                telUri = "tel:+" + m_Device;
            }

            return telUri;
        }

        /// <summary>
        /// Formats any number as a tel address. For the SIP type without a provider domain, the CTI
        /// account replaces the number only when the number is this device's own. Example with
        /// device "100" and account "acc": "100" gives "tel:acc@" + PBX domain, while "200" gives
        /// "tel:200@" + PBX domain.
        /// </summary>
        public string telURIToTel(string number)
        {
            string telUri = number;
            if (m_pbxType == EPbxType.EPBX_ALCATELTSAPI)
            {
                telUri = "tel:+" + number + ";context=" + phoneContext;
            }
            else if (m_pbxType == EPbxType.EPBX_OXESIPTSAPI)
            {
                telUri = number + "@" + m_provider.m_sipDomain;
            }
            else if (m_pbxType == EPbxType.EPBX_SIPTSAPI)
            {
                if (String.IsNullOrWhiteSpace(m_provider.m_sipDomain))
                {
                    if (String.IsNullOrWhiteSpace(m_ctiAccount) || number != m_Device)
                    {
                        telUri = "tel:" + number + "@" + m_pbxDomain;
                    }
                    else
                    {
                        telUri = "tel:" + m_ctiAccount + "@" + m_pbxDomain;
                    }
                }
                else
                {
                    telUri = "tel:" + number + "@" + m_provider.m_sipDomain;
                }
            }

            return telUri;
        }

        /// <summary>
        /// Builds the string to dial. The first type wraps the number in a tel URI with a fixed
        /// context; every other type dials the number unchanged.
        /// </summary>
        public string telURIToDialString(string number)
        {
            string dialString = number;
            if (m_pbxType == EPbxType.EPBX_ALCATELTSAPI)
            {
                dialString = "tel:+" + number + ";context=kware";
            }
            else if (m_pbxType == EPbxType.EPBX_OXESIPTSAPI)
            {
                dialString = number;
            }

            return dialString;
        }

        /// <summary>
        /// Extracts the plain number from a tel or SIP URI, reversing the telURIToTel helpers. Null
        /// or blank input returns an empty string, and PBX types not handled below get the input
        /// back unchanged.
        /// </summary>
        public string telFromTelURI(string telURI)
        {
            if (string.IsNullOrWhiteSpace(telURI))
            {
                return string.Empty;
            }

            string[] tel = telURI.Split(';');
            string[] tel1;
            string telNumber = string.Empty;
            string telPlusNumber = string.Empty;

            // The parts split on ';' are searched for a "tel" name followed by '=' or ':'.
            // Example: "tel:+1234;context=x" splits into "tel:+1234" and "context=x"; the first
            // part splits on ':' into "tel" and "+1234", so the result is "+1234".
            if (m_pbxType == EPbxType.EPBX_ALCATELTSAPI)
            {
                foreach (string to in tel)
                {
                    if (to.ToLower().IndexOf("tel") >= 0)
                    {
                        tel1 = to.Split('=');
                        if (tel1.Length > 1)
                        {
                            if (tel1[0].ToLower() == "tel")
                            {
                                telPlusNumber = tel1[1];
                            }
                        }

                        tel1 = to.Split(':');
                        if (tel1.Length > 1)
                        {
                            if (tel1[0].ToLower() == "tel")
                            {
                                telPlusNumber = tel1[1];
                            }
                        }
                    }
                    else if (to.ToLower().IndexOf("tel+") >= 0)
                    {
                        tel1 = to.Split(':');
                        if (tel1.Length > 1)
                        {
                            if (tel1[0].ToLower() == "tel+")
                            {
                                telNumber = tel1[1];
                            }
                        }

                        tel1 = to.Split('=');
                        if (tel1.Length > 1)
                        {
                            if (tel1[0].ToLower() == "tel+")
                            {
                                telNumber = tel1[1];
                            }
                        }
                    }
                }

                string flTel = string.Empty;
                if (telPlusNumber != string.Empty)
                {
                    flTel = telPlusNumber;
                }
                else
                {
                    flTel = telNumber;
                }

                // When no tel part was found, the text before the first ';' is used, or the whole
                // input when there is no ';'.
                if (flTel == string.Empty)
                {
                    if (tel.Length > 1)
                    {
                        flTel = tel[0];
                    }
                    else
                    {
                        flTel = telURI;
                    }
                }

                return flTel;
            }
            else if (m_pbxType == EPbxType.EPBX_OXESIPTSAPI ||
                     m_pbxType == EPbxType.EPBX_SIPTSAPI ||
                     m_pbxType == EPbxType.EPBX_OXEIPTSAPI ||
                     m_pbxType == EPbxType.EPBX_FRAFGTIGATE ||
                     m_pbxType == EPbxType.EPBX_SIEMENSHIPATH)
            {
                // Example: "tel:1234@dom" loses its "tel:" and splits on '@' to give "1234".
                // "sip:5678@dom" gives "sip:5678", whose part after ':' is "5678". A user part
                // equal to the CTI account maps back to this device's number, undoing telURIToTel.
                // Input with no '@' is returned after the "tel:" removal.
                string number = string.Empty;
                if (telURI.IndexOf("tel:") >= 0)
                {
                    telURI = telURI.Replace("tel:", string.Empty);
                }

                tel = telURI.Split('@');
                if (tel.Length > 1)
                {
                    string[] domtel = tel[0].Split(':');
                    if (domtel.Length > 1)
                    {
                        if (domtel[1] == m_ctiAccount)
                        {
                            number = m_Device;
                        }
                        else
                        {
                            number = domtel[1];
                        }
                    }
                    else
                    {
                        if (domtel[0] == m_ctiAccount)
                        {
                            number = m_Device;
                        }
                        else
                        {
                            number = domtel[0];
                        }
                    }
                }
                else
                {
                    number = telURI;
                }

                return number;
            }
            else if (m_pbxType == EPbxType.EPBX_SWXGWSIPTSAPI ||
                     m_pbxType == EPbxType.EPBX_OMNIPCXOFFICESIPTSAPI)
            {
                string number = string.Empty;
                // Splitting on the tel prefixes leaves the number as the second piece. For
                // example, "tel:+1234" gives "" and "1234", so "1234" is returned. Input without
                // any of the prefixes is returned unchanged.
                string[] sep = { "tel:+", "tel:", "tel+:" };
                string[] dialogNum = telURI.Split(sep, StringSplitOptions.None);

                if (dialogNum.Length > 1)
                {
                    number = dialogNum[1];
                }
                else
                {
                    number = telURI;
                }

                return number;
            }

            return telURI;
        }
    }
}
