/*
 * Handles the SIP side of a CSTA provider for one PBX link. OnReceiveSipMessage is the entry point
 * and sends REGISTER requests to OnSipRequestRegister, which creates a per-device dialog and
 * raises a back-in-service event. NOTIFY bodies and 200 responses to NOTIFY or INFO are forwarded
 * as raw CSTA XML, while UNREGISTER, 481 and 404 raise out-of-service events and drop the dialog.
 * The methods share the register dialogs keyed by call id, the CSTA dialog collection, the refresh
 * period and one XML encoder, whose Data is read right after each Encode. Every event goes out
 * through OnEvent with an invoke id from getInvokeID.
 */
using System;
using System.Net;
using System.Net.Sockets;
using TWS_Logger;
using Telvirex.TWS.GenericClass;
using System.Security.Authentication;
using TWS_Context;
using TWS_Database;
using Unigone.SipAPI.Sip;
using Unigone.SipAPI.Sip.Address;
using Unigone.SipAPI.Sip.Header;
using Unigone.SipAPI.Sip.Message;
using System.Security;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;
using System.Runtime.InteropServices;
using Unigone.Asn1RT.Util;
using System.Xml.Linq;
using CSTAp3XMLEd3.Ed3;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Telvirex.TWS.Server.CTI
{
    public partial class CProvider : CGenericProvider, IGenericProvider, IProvider
    {
        /// <summary>
        /// A call id already among the register dialogs is a re-registration and only gets 200 OK.
        /// Otherwise a new dialog is built, its device number resolved, any older registration for
        /// the same device replaced, a back-in-service event raised and 200 OK sent. A Guid-based
        /// user whose profile is missing or on another PBX link gets 404 and nothing is stored.
        /// </summary>
        public void OnSipRequestRegister(SIPMessage sipMessage, object networkClient)
        {
            SIPRequest sipRequest = sipMessage as SIPRequest;
            string callId = sipMessage.getCallId().getCallId();
            CSipCSTADialog sipRegisterDialog = getSipRegisterDialogByCallId(callId);

            CSipCSTADialog cSipCstaDialog = null;
            if (sipRegisterDialog == null)
            {
                cSipCstaDialog = new CSipCSTADialog();

                string device = null;
                if (sipRequest.getFrom().getDisplayName() != null)
                {
                    // A display name of "ext 1234@pbx" gives "ext 1234" before the '@', so device
                    // becomes "1234" and ctiAccount "ext 1234". A display name with no digits
                    // leaves device empty, so the To URI below decides it.
                    string[] strDisplayName = sipRequest.getFrom().getDisplayName().Split('@');
                    device = System.Text.RegularExpressions.Regex.Replace(strDisplayName[0], "[^0-9]", "");
                    cSipCstaDialog.ctiAccount = strDisplayName[0];
                }

                if (string.IsNullOrWhiteSpace(device))
                {
                    // Splitting on ':' drops the port, so "1234@host:5060" becomes "1234@host".
                    string[] strUserAtHostPort = sipRequest.getTo().getAddress().getUserAtHostPort().ToString().Split(':');
                    // IndexOf > 0 needs a dash after the first character; a string starting with a
                    // dash takes the '@' branch.
                    if (strUserAtHostPort[0].IndexOf('-') > 0)
                    {
                        string[] strUserName = strUserAtHostPort[0].Split('-');

                        System.Guid guid;
                        // When the part before the first dash parses as a Guid, the device number
                        // comes from the first device of that user's profile. That device must sit
                        // on this provider's PBX link.
                        if (System.Guid.TryParse(strUserName[0], out guid))
                        {
                            CUserProfile userProfile = TWS_Context.CContext.Controllers.User.GetProfile(guid.ToString());
                            if (userProfile == null)
                            {
                                ClTrace.WriteLine("SIP UNREGISTER : NO DEVICE FOR PROFILE {0}", strUserName[0]);
                                SendNoOk(sipRequest, networkClient,404);
                                return;
                            }
                            else
                            {
                                if (userProfile.User.Devices[0].PbxLinkGuid != this.m_pbxLink.Guid)
                                {
                                    ClTrace.WriteLine("SIP UNREGISTER : INVALID PBX DEVICE FOR PROFILE {0}", strUserName[0]);
                                    SendNoOk(sipRequest, networkClient, 404);
                                    return;
                                }
                                else
                                {
                                    device = userProfile.User.Devices[0].Number;
                                }
                            }
                        }
                        else
                        {
                            // A non-Guid prefix is the device as is: "1234-agent" gives device
                            // "1234" and, below, ctiAccount "agent".
                            device = strUserName[0];
                        }

                        // This overwrites any ctiAccount taken from the display name.
                        if (strUserName.Length > 1)
                        {
                            cSipCstaDialog.ctiAccount = strUserName[1];
                        }
                    }
                    else
                    {
                        // Without a dash, "1234@host" gives device "1234" and ctiAccount "host".
                        string[] strUserName = strUserAtHostPort[0].Split('@');
                        device = strUserName[0];
                        if (strUserName.Length > 1)
                        {
                            cSipCstaDialog.ctiAccount = strUserName[1];
                        }
                    }
                }


                cSipCstaDialog.callId = callId;
                cSipCstaDialog.device = device;
                cSipCstaDialog.to = sipRequest.getTo();
                cSipCstaDialog.from = sipRequest.getFrom();
                cSipCstaDialog.pbxDomain = sipRequest.getFrom().getHostPort().getHost().getHostname();
                Contact contact = sipRequest.getContactHeaders().getContacts()[0];
                // Only the first Contact is used, with its angle brackets stripped so GenericURI
                // gets a bare URI.
                cSipCstaDialog.inviteUri = new GenericURI(contact.getAddress().ToString().Replace("<", "").Replace(">", ""));
                cSipCstaDialog.networkClient = networkClient;

                // The remote endpoint is kept as text for the three transport types handled; any
                // other networkClient type leaves remoteEP unset.
                if (networkClient is myTcpClient)
                {
                    cSipCstaDialog.remoteEP = (networkClient as myTcpClient).Client.RemoteEndPoint.ToString();
                }
                else if (networkClient is UdpClient)
                {
                    cSipCstaDialog.remoteEP = (networkClient as UdpClient).Client.RemoteEndPoint.ToString();
                }
                else if (networkClient is IPEndPoint)
                {
                    cSipCstaDialog.remoteEP = (networkClient as IPEndPoint).ToString();
                }
                // Only one registration per device is kept: an older dialog for the same device is
                // removed from the register dialogs before the new one is added under the new call
                // id.
                CSipCSTADialog oldSipCstaDialog = getSipRegisterDialogByDevice(cSipCstaDialog.device);
                if (oldSipCstaDialog != null)
                {
                    if (m_sipRegisterDialogs.ContainsKey(oldSipCstaDialog.callId))
                    {
                        m_sipRegisterDialogs.TryRemove(oldSipCstaDialog.callId, out oldSipCstaDialog);
                    }
                }
                m_sipRegisterDialogs.TryAdd(callId, cSipCstaDialog);


                // Announces the newly registered device with cause 3 and an empty monitor cross
                // reference id.
                BackInServiceEvent tBackInServiceEvent = new BackInServiceEvent();
                tBackInServiceEvent.Device.Choice.DeviceIdentifier.Number = cSipCstaDialog.device;
                tBackInServiceEvent.Cause = 3;
                tBackInServiceEvent.MonitorCrossRefID = string.Empty;

                // The encoder is shared, so its Data must be read right after this Encode, before
                // anything else encodes.
                m_xmlEd3Encoder.Encode(tBackInServiceEvent);
                byte[] encBytes = m_xmlEd3Encoder.Data;

                // The invoke id is derived from the device and the REGISTER's CSeq number.
                long invokeID = getInvokeID(cSipCstaDialog.device, sipMessage.getCSeqNumber());
                ProviderEventArgs eventArgs = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, cSipCstaDialog.device, invokeID, encBytes, encBytes.Length);
                OnEvent(eventArgs);
                // The 200 OK is sent only after the event has been raised.
                SendOk(sipRequest, networkClient);
            }
            else
            {
                SendOk(sipRequest, networkClient);
            }
        }

        /// <summary>
        /// All handling runs inside one try. An exception is logged and not rethrown, so a message
        /// that fails before a reply is sent gets no answer.
        /// </summary>
        public void OnReceiveSipMessage(SIPMessage sipMessage, object networkClient)
        {
            try
            {
                if (bSipParserTrace)
                {
                    printSipProviderMessage(sipMessage.ToString(), "  ##### RECEIVE");
                }

                string callId = sipMessage.getCallId().getCallId();
                string callingDevice = sipMessage.getFrom().getAddress().getURI().ToString();
                // The dialog may be null here; only the UNREGISTER, 481 and 404 branches test it
                // before use.
                CSipCSTADialog sipDialog = getSipDialogByCallId(callId);
                if (sipDialog != null)
                {
                    ClTrace.WriteLine("SIP RECEIVE REQUEST Device[{0}] SIPCallId={1} InfoUri={2}", sipDialog.device, sipDialog.callId, sipDialog.infoUri);
                }
                if (sipMessage is SIPRequest)
                {
                    SIPRequest sipRequest = sipMessage as SIPRequest;
                    // Method names are compared exactly and are case-sensitive.
                    if (sipRequest.getMethod() == "REGISTER")
                    {
                        OnSipRequestRegister(sipMessage, networkClient);
                    }
                    else if (sipRequest.getMethod() == "NOTIFY")
                    {
                        // NOTIFY is answered first, then its body is forwarded unchanged. The
                        // invoke id uses the dialog's stored cseq rather than the request's.
                        SendOk(sipRequest);

                        if (sipRequest.hasContent())
                        {
                            byte[] inputBytes = sipRequest.getRawContent();

                            long invokeID = getInvokeID(sipDialog.device, sipDialog.cseq);
                            ProviderEventArgs eventArgs = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, sipDialog.device, invokeID, inputBytes, inputBytes.Length);
                            OnEvent(eventArgs);
                        }
                    }
                    else if (sipRequest.getMethod() == "UNREGISTER")
                    {
                        // UNREGISTER is always answered. An out-of-service event with cause 57 is
                        // raised, and the dialog removed, only when the call id matches a dialog.
                        SendOk(sipRequest);

                        if (sipDialog != null)
                        {
                            OutOfServiceEvent tOutOfServiceEvent = new OutOfServiceEvent();
                            tOutOfServiceEvent.Device.Choice.DeviceIdentifier.Number = sipDialog.device;
                            tOutOfServiceEvent.Cause = 57;
                            // The cross reference id is set to the device number itself.
                            tOutOfServiceEvent.MonitorCrossRefID = sipDialog.device;

                            m_xmlEd3Encoder.Encode(tOutOfServiceEvent);
                            byte[] encBytes = m_xmlEd3Encoder.Data;

                            long invokeID = getInvokeID(sipDialog.device, sipRequest.getCSeqNumber());
                            ProviderEventArgs eventArgs = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, sipDialog.device, invokeID, encBytes, encBytes.Length);
                            OnEvent(eventArgs);

                            m_sipCstaDialogs.Remove(sipDialog.callId);
                        }
                    }
                }
                else if (sipMessage is SIPResponse)
                {
                    SIPResponse sipResponse = sipMessage as SIPResponse;
                    // Responses are routed first by status code and then by the method in their
                    // CSeq header.
                    string cseqMethod = sipResponse.getCSeq().getMethod();

                    if (sipResponse.getStatusCode() == 200)
                    {
                        if (cseqMethod == "NOTIFY")
                        {
                            if (Encoding.UTF8.GetString(sipResponse.getRawContent()).ToLower().IndexOf("linedevicestate") > 0)
                            {
                                ClTrace.WriteLine("");
                            }

                            // For a 200 to NOTIFY, the body is forwarded with an invoke id built
                            // from the response's CSeq number.
                            if (sipResponse.hasContent())
                            {
                                byte[] encBytes = sipMessage.getRawContent();

                                long invokeID = getInvokeID(sipDialog.device, sipResponse.getCSeqNumber());
                                ProviderEventArgs eventArgs = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, sipDialog.device, invokeID, encBytes, encBytes.Length);
                                OnEvent(eventArgs);
                            }
                        }
                        else if (cseqMethod == "INFO")
                        {
                            // For a 200 to INFO, an ACK is sent through the dialog before the body
                            // is forwarded.
                            SendAck(sipDialog, sipResponse);

                            if (sipResponse.hasContent())
                            {
                                byte[] encBytes = sipMessage.getRawContent();

                                long invokeID = getInvokeID(sipDialog.device, sipResponse.getCSeqNumber());
                                ProviderEventArgs eventArgs = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, sipDialog.device, invokeID, encBytes, encBytes.Length);
                                OnEvent(eventArgs);
                            }
                        } 
                        else if (cseqMethod == "REGISTER")
                        {
                            string strExpires = sipResponse.getExpires().getValue();
                            // Expires seconds become milliseconds less a 10 s margin: 3600 gives
                            // 3,590,000 ms. A non-numeric value throws, and the catch below logs
                            // it.
                            m_sipRegisterRefreshPeriod = Convert.ToInt32(strExpires) * 1000 - (10 * 1000);

                            SIPHeader minExpiresHeader = sipResponse.getHeader("min-expires");
                            if (minExpiresHeader != null)
                            {
                                m_sipGruu = minExpiresHeader.getValue();
                            }
                        }
                        else if (cseqMethod == "UNREGISTER")
                        {
                            // A 200 to UNREGISTER removes the dialog without raising any event.
                            m_sipCstaDialogs.Remove(sipDialog.callId);
                        }
                    }
                    else if (sipResponse.getStatusCode() == 423)
                    {
                        if (cseqMethod == "REGISTER")
                        {
                            // On 423 to REGISTER, the period uses Min-Expires with the same
                            // margin: 120 gives 110,000 ms.
                            string strExpires = sipResponse.getMinExpires().getValue();
                            m_sipRegisterRefreshPeriod = Convert.ToInt32(strExpires) * 1000 - (10 * 1000);
                        }
                    }
                    else if (sipResponse.getStatusCode() == 481)
                    {
                        // A 481 raises the same out-of-service event as an UNREGISTER request
                        // (cause 57) and drops the dialog.
                        if (sipDialog != null)
                        {
                            OutOfServiceEvent tOutOfServiceEvent = new OutOfServiceEvent();
                            tOutOfServiceEvent.Device.Choice.DeviceIdentifier.Number = sipDialog.device;
                            tOutOfServiceEvent.Cause = 57;
                            tOutOfServiceEvent.MonitorCrossRefID = sipDialog.device;

                            m_xmlEd3Encoder.Encode(tOutOfServiceEvent);
                            byte[] encBytes = m_xmlEd3Encoder.Data;

                            long invokeID = getInvokeID(sipDialog.device, sipResponse.getCSeqNumber());
                            ProviderEventArgs eventArgs = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, sipDialog.device, invokeID, encBytes, encBytes.Length);
                            OnEvent(eventArgs);

                            m_sipCstaDialogs.Remove(sipDialog.callId);
                        }
                    }   
                    else if (sipResponse.getStatusCode() == 404)
                    {
                        // A 404 is handled like 481 except that the cause is 99.
                        if (sipDialog != null)
                        {
                            OutOfServiceEvent tOutOfServiceEvent = new OutOfServiceEvent();
                            tOutOfServiceEvent.Device.Choice.DeviceIdentifier.Number = sipDialog.device;
                            tOutOfServiceEvent.Cause = 99;
                            tOutOfServiceEvent.MonitorCrossRefID = sipDialog.device;

                            m_xmlEd3Encoder.Encode(tOutOfServiceEvent);
                            byte[] encBytes = m_xmlEd3Encoder.Data;

                            long invokeID = getInvokeID(sipDialog.device, sipResponse.getCSeqNumber());
                            ProviderEventArgs eventArgs = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, sipDialog.device, invokeID, encBytes, encBytes.Length);
                            OnEvent(eventArgs);

                            m_sipCstaDialogs.Remove(sipDialog.callId);
                        }
                    }
                    else
                    {
                        int iEvolok = sipResponse.getStatusCode();
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the exception instead of propagating it, so one bad message does not stop
                // the receive path that calls this method.
                CLogger.Error(ex, true);
            }
        }
    }
}
