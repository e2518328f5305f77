/*
 * Turns SIP traffic from Yealink-style clients over TCP into CSTA provider events, and sends
 * NOTIFY requests back over the same connections. A plain string in place of a SIP message means
 * the TCP connection asked to close. In that case the register dialog tied to that TcpClient is
 * dropped, along with any CSTA dialog for its device, and an OutOfServiceEvent is raised. An
 * INVITE with an unknown Call-ID creates a register dialog and raises BackInServiceEvent. Any
 * INVITE on this path is answered OK and, after a five-second pause, followed by a NOTIFY built by
 * SendSipNotify from the stored register dialog. Other requests and responses are acted on only
 * when getSipDialogByCallId finds a dialog: NOTIFY bodies and some 200 responses are forwarded as
 * raw PDUs, while BYE, 481 and 404 raise out-of-service events and remove that dialog.
 */
using Telvirex.TWS.GenericClass;
using TWS_Logger;
using CSTAp3XMLEd3.Ed3;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;
using Unigone.SipAPI;
using Unigone.SipAPI.Sip.Address;
using Unigone.SipAPI.Sip.Header;
using Unigone.SipAPI.Sip.Message;

namespace Telvirex.TWS.Server.CTI
{
    public partial class CProvider : CGenericProvider, IProvider
    {
        /// <summary>
        /// Plain pass-through to p_providerKey with no checks on get or set.
        /// </summary>
        public object m_providerKey
        {
            get { return p_providerKey; }
            set { p_providerKey = value; }
        }


        /// <summary>
        /// Entry point for every message from a client connection; the outer try logs and swallows
        /// any exception, so nothing propagates to the caller, and each inner try isolates one
        /// stage so a failure there is logged and the method returns without running later stages.
        /// </summary>
        public void OnReceiveSipMessageFromYealinkClient(Object _sipMessage, Object networkClient)
        {
            try
            {
                CSipCSTADialog dialog = null;
                // The string's content is never read: only networkClient identifies which
                // registered device went away.
                if (_sipMessage is String)
                {

                    CSipCSTADialog registerDialog = getSipRegisterDialogBytcpConnection(networkClient as TcpClient);
                    if(registerDialog==null)
                    { 
                        TWS_Logger.ClTrace.WriteLine("接收到TCP请求关闭的消息，但是找不到当前TcpClient对应的设备信息"); 
                        return;
                    }
                    else
                    {
                        TWS_Logger.ClTrace.WriteLine("接收到TCP请求关闭的消息，设备信息[device:{0}],连接ID:{1}", registerDialog.device,registerDialog.remoteEP);
                    }
                        // The register dialog found by TcpClient is removed by Call-ID first, then
                        // its device name is used to find the matching CSTA dialog so both maps
                        // lose the entry.
                        m_sipRegisterDialogs.TryRemove(registerDialog.callId, out registerDialog);
                    CSipCSTADialog d = getSipDialogByDevice(registerDialog.device);
                    if (d != null )
                        m_sipCstaDialogs.Remove(d.callId);

                        // Here only Cause 99 is set on the event; the device reaches listeners
                        // through ProviderEventArgs, which gets invoke ID -1.
                        OutOfServiceEvent outofserveice = new OutOfServiceEvent();
                    outofserveice.Cause = 99;
                    m_xmlEd3Encoder.Encode(outofserveice);
                    // m_xmlEd3Encoder is shared, so Data must be read right after Encode to get
                    // the bytes of this event rather than a later one.
                    Byte[] curReceiveCSTAPDU = (m_xmlEd3Encoder.Data);
                    ProviderEventArgs e = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, registerDialog.device, -1, curReceiveCSTAPDU, curReceiveCSTAPDU.Length);
                    OnEvent(e);
                    return;
                }
                SIPMessage sipMessage = _sipMessage as SIPMessage;
                if (bSipParserTrace)
                {
                    printSipProviderMessage(sipMessage.ToString(), "接收");
                }
                // The Call-ID is the key for both the register dialog map and the CSTA dialog map
                // used below.
                String callId = sipMessage.getCallId().getCallId();
                String fromStr = sipMessage.getFrom().getAddress().getURI() + "";
                // A register dialog found here marks an INVITE as a repeat on a known Call-ID
                // rather than a new registration.
                dialog = getSipRegisterDialogByCallId(callId);
                //Handle SIP Reqeust 
                if (sipMessage is SIPRequest)
                {
                    SIPRequest sipRequest = sipMessage as SIPRequest;
                    try
                    {
                        // Only INVITE is handled in this stage; other requests fall through to the
                        // CSTA dialog lookup below, as does an INVITE whose handling throws.
                        if (sipRequest.getMethod() == Method.INVITE)
                        {
                            CSipCSTADialog d = null;
                            if (dialog == null)
                            {
                                d = new CSipCSTADialog();
                                String device = null;
                                //retrive SIP Account from displayname
                                if (sipRequest.getFrom().getDisplayName() != null)
                                {
                                    // Example: display name "8001 Reception" splits to "8001", so
                                    // device becomes "8001" and ctiAccount "8001"; display name
                                    // "ext8001" gives device "8001" and ctiAccount "ext8001".
                                    String[] doFromSplit = sipRequest.getFrom().getDisplayName().Split(' ');
                                    device = Regex.Replace(doFromSplit[0], @"[^0-9]+", "");
                                    d.ctiAccount = doFromSplit[0];
                                }
                                //retrive SIP Account from To 
                                if (String.IsNullOrWhiteSpace(device))
                                {
                                    // Fallback when there is no display name or its first word has
                                    // no digits. Example: To user part "8001_agent7" gives device
                                    // "8001" and ctiAccount "agent7"; "8001;x" gives device "8001"
                                    // and ctiAccount "x".
                                    String[] toSplit = sipRequest.getTo().getAddress().getUserAtHostPort().ToString().Split('@');
                                    // An underscore at position 0 does not count here, so such a
                                    // user part is split on ';' instead.
                                    if (toSplit[0].IndexOf("_") > 0)
                                    {
                                        String[] deviceStrSplit = toSplit[0].Split('_');
                                        device = deviceStrSplit[0];
                                        if (deviceStrSplit.Length > 1)
                                        {
                                            d.ctiAccount = deviceStrSplit[1];
                                        }
                                    }
                                    else
                                    {
                                        String[] deviceStrSplit = toSplit[0].Split(';');
                                        device = deviceStrSplit[0];
                                        if (deviceStrSplit.Length > 1)
                                        {
                                            d.ctiAccount = deviceStrSplit[1];
                                        }
                                    }
                                }
                                d.callId = callId;
                                d.device = device;
                                d.to = sipRequest.getTo();
                                d.from = sipRequest.getFrom();
                                // pbxDomain comes from the From host, not the To host.
                                d.pbxDomain = sipRequest.getFrom().getHostPort().getHost().getHostname();
                                // The first Contact, with angle brackets stripped, becomes the
                                // Request-URI that SendSipNotify uses; an INVITE without Contact
                                // throws here and is caught below, so no OK is sent.
                                Contact contact = sipRequest.getContactHeaders().getContacts()[0];
                                d.inviteUri = new GenericURI(contact.getAddress().ToString().Replace("<", "").Replace(">", ""));
                                d.networkClient = networkClient;
                                // networkClient must be a myTcpClient here; the remote endpoint
                                // string is what the close path logs as the connection ID.
                                d.remoteEP = (networkClient as myTcpClient).Client.RemoteEndPoint.ToString();
                                // An older register dialog for the same device, for example from a
                                // reconnect with a new Call-ID, is removed before the new one is
                                // added under this Call-ID.
                                CSipCSTADialog registerDialog = getSipRegisterDialogByDevice(d.device);
                                if(registerDialog!=null && m_sipRegisterDialogs.ContainsKey(registerDialog.callId))
                                {
                                    m_sipRegisterDialogs.TryRemove(registerDialog.callId, out registerDialog);
                                }
                                m_sipRegisterDialogs.TryAdd(callId, d);

                                   // Cause 3 is sent with the device number as both Device and
                                   // MonitorCrossRefID; the invoke ID is derived from the device
                                   // and the INVITE's CSeq.
                                   BackInServiceEvent backInServiceEvent = new BackInServiceEvent();
                                ((DeviceID)backInServiceEvent.Device.Choice.DeviceIdentifier).Number = d.device;
                                backInServiceEvent.Cause = 3;
                                backInServiceEvent.MonitorCrossRefID = d.device;
                                m_xmlEd3Encoder.Encode(backInServiceEvent);
                                Byte[] curReceiveCSTAPDU = (m_xmlEd3Encoder.Data);
                                long invokeIDByXMLDevice = getInvokeID(d.device, sipRequest.getCSeqNumber());
                                ProviderEventArgs e = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, d.device, invokeIDByXMLDevice, curReceiveCSTAPDU, curReceiveCSTAPDU.Length);
                                OnEvent(e);

                            }
                            else
                            {
                                // A repeated INVITE on a known Call-ID only rebinds the dialog to
                                // the current connection, so later NOTIFYs go out on it; no event
                                // is raised.
                                d = dialog;
                                d.networkClient = networkClient;
                            }
                            // OK goes out before the pause, so the client is answered before this
                            // receive call blocks for five seconds.
                            SendOk(sipRequest, networkClient);

                            Thread.Sleep(5000);
                            // SendSipNotifyTest passes "device_sync" as the device, so
                            // SendSipNotify looks up a register dialog under that name and returns
                            // -1 if there is none.
                            SendSipNotifyTest("device_sync", null);
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        TWS_Logger.ClTrace.WriteLine("step a fail. message:{0},source:{1},StackTrace:{2}", e.Message, e.Source, e.StackTrace);
                    }
                }
                // From here on the dialog comes from getSipDialogByCallId, not the register map; a
                // message with no such dialog is logged with its From URI and dropped.
                dialog = getSipDialogByCallId(callId);
                if (dialog == null)
                {
                    TWS_Logger.ClTrace.WriteLine("receive and drop message,and the dialog is [{0}].", fromStr);
                    return;
                }
                if (dialog != null)
                {
                    TWS_Logger.ClTrace.WriteLine("dialog signed with SBC completed.dialog:device[{0}] callId[{1}] icomingUri[{2}]", dialog.device, dialog.callId, dialog.infoUri);
                }
                if (sipMessage is SIPRequest)
                {
                    try
                    {
                        SIPRequest req = sipMessage as SIPRequest;
                        // An INVITE inside a known dialog is only acknowledged.
                        if (req.getMethod() == Method.INVITE)
                        {
                            SendOk(req, networkClient);
                        }
                        else if (req.getMethod() == Method.NOTIFY)
                        {
                            // The NOTIFY is acknowledged before its body is forwarded unchanged;
                            // the invoke ID uses the dialog's own cseq, not the request's CSeq.
                            SendOk(req, networkClient);
                            //转发给应用层处理
                            if (req.hasContent())
                            {
                                Byte[] curReceiveCSTAPDU = req.getRawContent();
                                long invokeIDByXMLDevice = getInvokeID(dialog.device, dialog.cseq);
                                ProviderEventArgs e = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, dialog.device, invokeIDByXMLDevice, curReceiveCSTAPDU, curReceiveCSTAPDU.Length);
                                OnEvent(e);
                            }
                        }
                        else if (req.getMethod() == Method.BYE)
                        {
                            // After the OK, a cause 57 out-of-service event is raised and the
                            // dialog removed, so later messages on this Call-ID are dropped at the
                            // lookup above.
                            SendOk(req, networkClient);
                            if (dialog != null)
                            {
                                OutOfServiceEvent outofserveice = new OutOfServiceEvent();
                                ((DeviceID)outofserveice.Device.Choice.DeviceIdentifier).Number = dialog.device;
                                outofserveice.Cause = 57;
                                outofserveice.MonitorCrossRefID = dialog.device;
                                m_xmlEd3Encoder.Encode(outofserveice);
                                Byte[] curReceiveCSTAPDU = (m_xmlEd3Encoder.Data);
                                long invokeIDByXMLDevice = getInvokeID(dialog.device, req.getCSeqNumber());
                                ProviderEventArgs e = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, dialog.device, invokeIDByXMLDevice, curReceiveCSTAPDU, curReceiveCSTAPDU.Length);
                                OnEvent(e);
                                m_sipCstaDialogs.Remove(dialog.callId);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        TWS_Logger.ClTrace.WriteLine("step a fail. message:{0},source:{1},StackTrace:{2}", e.Message, e.Source, e.StackTrace);
                    }
                }
                if (sipMessage is SIPResponse)
                {
                    try
                    {
                        SIPResponse resp = sipMessage as SIPResponse;
                        // Responses are dispatched on the method in their CSeq, i.e. the request
                        // they answer.
                        String method = resp.getCSeq().getMethod();
                        if (resp.getStatusCode() == 200)
                        { //接收SBC的OK响应
                            if (method == Method.NOTIFY)
                            {
                                // The "reject" check on the lowercased body only writes a trace
                                // line; forwarding below still happens.
                                if (Encoding.UTF8.GetString(resp.getRawContent()).ToLower().IndexOf("reject") > 0)
                                {
                                    TWS_Logger.ClTrace.WriteLine("device_sync,sync to reject"); 
                                }
                                //转发给应用层处理
                                if (resp.hasContent())
                                {
                                    Byte[] curReceiveCSTAPDU = (sipMessage.getRawContent());
                                    long invokeIDByXMLDevice =  getInvokeID(dialog.device, resp.getCSeqNumber());
                                    ProviderEventArgs e = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, dialog.device, invokeIDByXMLDevice, curReceiveCSTAPDU, curReceiveCSTAPDU.Length);
                                    OnEvent(e);
                                }

                            }
                            else if (method == Method.BYE)
                            {//ack to SBC 
                                // The ACK is sent before any body is forwarded.
                                SendAck(dialog, resp);
                                //转发给应用层处理
                                if (resp.hasContent())
                                {
                                    Byte[] curReceiveCSTAPDU = (sipMessage.getRawContent());
                                    long invokeIDByXMLDevice = getInvokeID(dialog.device, resp.getCSeqNumber());
                                    ProviderEventArgs e = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, dialog.device, invokeIDByXMLDevice, curReceiveCSTAPDU, curReceiveCSTAPDU.Length);
                                    OnEvent(e);

                                }
                            }
                            else if (method == Method.INVITE)
                            {//接收到服务器确认OK信息
                                // Example: Expires 3600 gives 3600*1000-10000 = 3,590,000 ms, ten
                                // seconds short of expiry; a non-numeric value throws and is
                                // caught below.
                                String exp = resp.getExpires().getValue();
                                m_sipRegisterRefreshPeriod = Convert.ToInt32(exp) * 1000 - 10000;
                                SIPHeader contactHeader = resp.getHeader("Contact");
                                if (contactHeader != null)
                                {
                                    // The Contact header value is kept in m_sipGruu when present;
                                    // otherwise the previous value stays.
                                    m_sipGruu = contactHeader.getValue();
                                }

                            }
                            else if (method == Method.BYE)
                            {//remove register dialog when receiving SBC BYE-OK
                                m_sipCstaDialogs.Remove(dialog.callId);
                                
                            }

                        }
                        else if (resp.getStatusCode() == 423)
                        {
                            if (method == Method.INVITE)
                            {
                                // 423 Interval Too Brief uses Min-Expires with the same formula,
                                // e.g. 60 gives 50,000 ms.
                                String exp = resp.getMinExpires().getValue();
                                m_sipRegisterRefreshPeriod = Convert.ToInt32(exp) * 1000 - 10000;
                            }
                        }
                        else if (resp.getStatusCode() == 481)
                        {
                            if (dialog != null)
                            {
                                // A 481 means the peer no longer knows the dialog: a cause 57
                                // event is raised and the local dialog removed.
                                OutOfServiceEvent outofserveice = new OutOfServiceEvent();
                                ((DeviceID)outofserveice.Device.Choice.DeviceIdentifier).Number = dialog.device;
                                outofserveice.Cause = 57;
                                outofserveice.MonitorCrossRefID = dialog.device;
                                m_xmlEd3Encoder.Encode(outofserveice);
                                Byte[] curReceiveCSTAPDU = (m_xmlEd3Encoder.Data);
                                long invokeIDByXMLDevice = getInvokeID(dialog.device, resp.getCSeqNumber());
                                ProviderEventArgs e = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, dialog.device, invokeIDByXMLDevice, curReceiveCSTAPDU, curReceiveCSTAPDU.Length);
                                OnEvent(e);
                                m_sipCstaDialogs.Remove(dialog.callId);
                            }
                        }
                        else if (resp.getStatusCode() == 404)
                        {//When get the 404 from SBC, it means the device sigend with SBC is offline
                            // Same handling as 481 but with cause 99.
                            if (dialog != null)
                            {
                                OutOfServiceEvent outofserveice = new OutOfServiceEvent();
                                ((DeviceID)outofserveice.Device.Choice.DeviceIdentifier).Number = dialog.device;
                                outofserveice.Cause = 99;
                                outofserveice.MonitorCrossRefID = dialog.device;
                                m_xmlEd3Encoder.Encode(outofserveice);
                                Byte[] curReceiveCSTAPDU = (m_xmlEd3Encoder.Data);
                                long invokeIDByXMLDevice = getInvokeID(dialog.device, resp.getCSeqNumber());
                                ProviderEventArgs e = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, dialog.device, invokeIDByXMLDevice, curReceiveCSTAPDU, curReceiveCSTAPDU.Length);
                                OnEvent(e);
                                m_sipCstaDialogs.Remove(dialog.callId);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        TWS_Logger.ClTrace.WriteLine("step c fail. message:{0},source:{1},StackTrace:{2}", e.Message, e.Source, e.StackTrace);
                    }
                }

            }
            catch (Exception e)
            {
                // Both the trace log and the error logger record the failure; the message is not
                // answered.
                TWS_Logger.ClTrace.WriteLine("OnReceiveSipMessageFromYealinkClient异常。message:{0},source:{1},StackTrace:{2}", e.Message, e.Source, e.StackTrace);
                TWS_Logger.CLogger.Error(e, true);
            }
        }



        //发送一个NOTIFY消息
        public long SendSipNotifyTest(String device, object objPdu)
        {
            // Stays null unless the body is built, and is passed to release if sending throws.
            String xmlCta = null;
            TWS_Logger.ClTrace.WriteLine("SendSipNotifyTest{0}", device);
            try
            {
                // The body is a fixed XML fragment.
                StringBuilder xmlSb = new StringBuilder();
                xmlSb.AppendLine(@"<element>");
                xmlSb.AppendLine(@"<name>jsmith</name>");
                xmlSb.AppendLine(@"</element>");

                xmlCta = xmlSb.ToString();
               
                // The result is kept in the shared m_InvokeID and returned; when SendSipNotify
                // finds no dialog it returns -1 without throwing, so -1 comes back this way too.
                m_InvokeID =  SendSipNotify(device, xmlCta);
                

            }
            catch (Exception e1)
            {
                // On an exception release receives the body and the last m_InvokeID, and -1 is
                // returned.
                release(ref xmlCta, m_InvokeID, "error");
                TWS_Logger.CLogger.Error(e1, true);
                return -1;
            }
            return m_InvokeID;
        }


        /// <summary>
        /// Builds a NOTIFY for a device's register dialog and sends it; returns -1 when no register
        /// dialog exists for the device, otherwise the invoke ID for the CSeq used.
        /// </summary>
        public long SendSipNotify(String device, String xmlCSTA)
        {
            HeaderFactory sipHeaderFactory = new HeaderFactory();

            GenericURI deviceURI = new GenericURI(getDeviceURI(device));
            // The register dialog supplies the Request-URI, Call-ID, CSeq counter, From address
            // and connection.
            CSipCSTADialog dialog = getSipRegisterDialogByDevice(device);
            if (dialog == null)
            {
                TWS_Logger.ClTrace.WriteLine("SendNotify cant not get dialog,failed. device:{0}", device);
                return -1;
            }
            SIPRequest req = new SIPRequest();
            req.setMethod("NOTIFY");
            req.setRequestURI(dialog.inviteUri); // sip:user@domain
            req.setFrom(getMyFrom(device));
            // The To header is the dialog's stored From, so the NOTIFY goes back toward the device
            // that sent the INVITE.
            req.setTo(new To(dialog.from)); // TO header					
            req.setHeader(getMyContact()); // Contact header (the UAC's signaling address)
            req.setCallId(dialog.callId); // Call-ID header
            // The current cseq is put on this request and then incremented, so consecutive NOTIFYs
            // on one dialog carry n, n+1 and so on.
            CSeq cSeqHeader = sipHeaderFactory.createCSeqHeader(dialog.cseq, "NOTIFY");
            req.setCSeq(cSeqHeader); // CSeq header
            dialog.cseq++;
            MaxForwards maxFw = sipHeaderFactory.createMaxForwardsHeader(70);
            req.setMaxForwards(maxFw); // Max-Forwards header
            req.setVia(getMyVias()); // Via header
            req.addHeader(getMyUa()); // User-Agent header
            // The body is labelled application/pidf+xml and sent with fixed Subscription-State and
            // Event headers.
            ContentType cntType = sipHeaderFactory.createContentTypeHeader("application", "pidf+xml");
            req.addHeader(sipHeaderFactory.createHeader("Subscription-State", "pending"));
            req.addHeader(sipHeaderFactory.createHeader("Event", "dialog; febru_id=aeamtfm; robotype=U01;"));
           
            // Only an opening wrapper is prepended; the content becomes that wrapper followed by
            // xmlCSTA unchanged.
            xmlCSTA = "<fingerprint:service xmlns:fingerprint=\"urn:abcd:efgh\"><data>" + xmlCSTA;

            req.setContent(xmlCSTA, cntType);            
            Byte[] bytes = req.encodeAsBytes();
            // Without a stored connection the bytes go through SendPDU; otherwise they go to the
            // device's own TCP connection.
            if (dialog.networkClient == null)
            {
                SendPDU(bytes);
            }
            else
            {
                SendPDUToDevice(bytes, dialog.networkClient);
            }



            if (bSipParserTrace)
            {
                printSipProviderMessage(req.ToString(), "发送");
            }
            // The invoke ID is computed from the CSeq header on the request, i.e. the value before
            // the increment above.
            return getInvokeID(device, req.getCSeqNumber());
        }
    }
}
