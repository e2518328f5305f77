/*
 * Builds and sends the SIP messages that carry CSTA XML between this provider and devices: INVITE,
 * re-INVITE, INFO and BYE requests, plus ACK and final responses. Each request method takes a
 * CSipCSTADialog, either looked up by device, taken from the register dialogs, or newly created.
 * It copies the dialog's request URI, From, To, Contact and Call-ID into a SIPRequest, stamps the
 * dialog's current CSeq and then advances it. CSTA bodies are sent as application/csta+xml with
 * the factory's boundary constant prefixed. The encoded bytes go to the dialog's own network
 * client through SendPDUToDevice, or over the default link through SendPDU when it has none. New
 * INVITE dialogs are stored in m_sipCstaDialogs keyed by Call-ID, while INFO, BYE and re-INVITE
 * need an existing dialog for the device and return early without one.
 */
using System;
using System.Xml.Linq;
using System.Linq;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Telvirex.TWS.GenericClass;

using Unigone.SipAPI.Sip.Header;
using Unigone.SipAPI.Sip.Method;
using Unigone.SipAPI.Sip.Message;

namespace Telvirex.TWS.Server.CTI
{
    public partial class CProvider : CGenericProvider, Telvirex.TWS.GenericClass.IGenericProvider, IProvider
    {
        /// <summary>
        /// Sends CSTA XML in an INFO on the device's existing dialog. It returns -1 when there is
        /// no dialog, and otherwise the value getInvokeID gives for the device and the CSeq number
        /// just used, so the caller can match the reply to this request.
        /// </summary>
        public long SendSipInfo(string device, String xmlCSTA)
        {
            HeaderFactory headerFactory = new HeaderFactory();

            //  get the associated device URI
            getDeviceURI(device);

            CSipCSTADialog sipDialog = getSipDialogByDevice(device);
            // Without a dialog there is no URI, Call-ID or tags to address an INFO, so the call
            // logs and stops with -1.
            if (sipDialog == null)
            {
                TWS_Logger.ClTrace.WriteLine("Device : {0} cannot receive any events.", device);

                return -1;
            }

            // build the request
            SIPRequest sipReq = new SIPRequest();
            sipReq.setMethod(SIPMethod.INFO);
            sipReq.setRequestURI(sipDialog.inviteUri);
            sipReq.setFrom(sipDialog.from);
            sipReq.setTo(sipDialog.to);
            sipReq.setHeader(sipDialog.myContact);
            sipReq.setCallId(sipDialog.callId);

            // The request takes the dialog's current CSeq and the counter then moves on, so
            // successive requests differ. For example, a dialog at 5 sends INFO with CSeq 5 and
            // holds 6 afterwards.
            CSeq cseqHeader = headerFactory.createCSeqHeader(sipDialog.cseq, SIPMethod.INFO);
            sipReq.setCSeq(cseqHeader);
            sipDialog.cseq += 1;

            // 70 is the usual SIP starting hop limit, and every request built here uses it.
            MaxForwards maxForwards = headerFactory.createMaxForwardsHeader(70);
            sipReq.setMaxForwards(maxForwards);

            // For Via
            if (sipDialog.networkClient is System.Net.Sockets.TcpClient)
            {
                // Via follows the transport of the dialog's connection: a TcpClient gets the TCP
                // Via set and a UDP IPEndPoint gets the UDP set. A null or any other client leaves
                // Via unset.
                sipReq.setVia(getMyVias());
            }
            else if (sipDialog.networkClient is System.Net.IPEndPoint)
            {
                sipReq.setVia(getMyUdpVias());
            }

            sipReq.addHeader(getMyUa());

            // The custom user-info header is added only once m_sipGruu holds a value.
            if (m_sipGruu != null)
            {
                sipReq.addHeader(headerFactory.createHeader("X-UnaUserInfo", m_sipGruu));
            }

            sipReq.addHeader(headerFactory.createContentDispositionHeader("by-away"));
            ContentType contentTypeHeader = headerFactory.createContentTypeHeader("application", "csta+xml");
            // The boundary constant is prefixed to the XML before it becomes the body, and every
            // request here that carries CSTA repeats this step.
            xmlCSTA = CSipRequestFactory.MULTIPART_BOUNDARY + xmlCSTA;
            sipReq.setContent(xmlCSTA, contentTypeHeader);

            // Sending the request
            byte[] data = sipReq.encodeAsBytes();

            // A dialog without its own connection falls back to the provider's default link.
            if (sipDialog.networkClient == null)
            {
                SendPDU(data);
            }
            else
            {
                SendPDUToDevice(data, sipDialog.networkClient);
            }

            if (bSipParserTrace)
            {
                printSipProviderMessage(sipReq.ToString(), "CSTA:");
            }

            return getInvokeID(device, sipReq.getCSeqNumber());
        }

        /// <summary>
        /// Opens a fresh CSTA INVITE dialog to a device over the given connection and replaces any
        /// CSTA dialog the device already had. It returns silently when the connection is null or
        /// the device has no register dialog.
        /// </summary>
        public void SendSipInviteToEndPoint(string device, String xmlCSTA, object networkConnection)
        {
            if (networkConnection == null)
                return;

            if (networkConnection is System.Net.Sockets.TcpClient)
            {
                var end = (networkConnection as System.Net.Sockets.TcpClient).Client.RemoteEndPoint;
            }

            // The register dialog supplies the To address and the request URI, so a device that
            // never registered gets no INVITE.
            CSipCSTADialog sipDialog = getSipRegisterDialogByDevice(device);

            if (sipDialog == null)
            {
                TWS_Logger.ClTrace.WriteLine("Device : {0} cannot receive any events. REGISTER failed", device);

                return ;
            }

            // remove all others device dialogs
            foreach (CSipCSTADialog old in m_sipCstaDialogs.Values.Where(cSipCSTADialog => cSipCSTADialog.device == device).ToArray())
            {
                // The matching dialogs are copied with ToArray before the loop, so removing them
                // from m_sipCstaDialogs does not disturb the enumeration. Afterwards the device
                // has no CSTA dialog until the new one is added.
                TWS_Logger.ClTrace.WriteLine("Removed SIP INFO dialog for device {0}", device);
                m_sipCstaDialogs.Remove(old.callId);
            }

            var headerFactory = new HeaderFactory();

            // From is the application's own address and the Contact is ours, while To and the URI
            // come from the register dialog. The connection is kept on the dialog so that later
            // INFO and BYE calls send through it.
            var newSipDialog = new CSipCSTADialog();
            newSipDialog.device = device;
            newSipDialog.to = sipDialog.to;
            newSipDialog.from = getMyApplicationFrom(CLoginClient.address);
            newSipDialog.inviteUri = sipDialog.inviteUri;
            newSipDialog.myContact = getMyContact();
            newSipDialog.networkClient = networkConnection;

            // build the request
            var sipReq = new SIPRequest();
            sipReq.setMethod(SIPMethod.INVITE);
            sipReq.setRequestURI(newSipDialog.inviteUri);
            sipReq.setFrom(newSipDialog.from);
            sipReq.setTo(newSipDialog.to);
            sipReq.setHeader(newSipDialog.myContact);
            // A new Call-ID makes this a separate dialog and is also its key in m_sipCstaDialogs.
            newSipDialog.callId = getNewCallId().ToString();
            sipReq.setCallId(newSipDialog.callId);

            CSeq cseqHeader = headerFactory.createCSeqHeader(newSipDialog.cseq, SIPMethod.INVITE);
            sipReq.setCSeq(cseqHeader);
            newSipDialog.cseq += 1;

            MaxForwards maxForwards = headerFactory.createMaxForwardsHeader(70);
            sipReq.setMaxForwards(maxForwards);

            // Unlike SendSipInfo, this method gives anything other than a UDP IPEndPoint the TCP
            // Via set.
            if (networkConnection is System.Net.IPEndPoint)  // Or if udp
            {
                sipReq.setVia(getMyUdpVias());
            }
            else
            {
                sipReq.setVia(getMyVias());
            }

            sipReq.addHeader(getMyUa());
            sipReq.addHeader(headerFactory.createContentDispositionHeader("by-away"));
            sipReq.addHeader(headerFactory.createMaxForwardsHeader(70));

            m_sipCstaDialogs.Add(newSipDialog.callId, newSipDialog);

            // The check compares the count of all CSTA dialogs with the count of all register
            // dialogs. With 3 register dialogs and 4 CSTA dialogs the warning is logged; the check
            // only reports and removes nothing.
            if (m_sipCstaDialogs.Count() > m_sipRegisterDialogs.Count())
            {
                TWS_Logger.ClTrace.WriteLine("Warning old SIP INFO invites for device {0} are perhaps not removed.", device);
            }

            // set the request content
            var contentTypeHeader = headerFactory.createContentTypeHeader("application", "csta+xml");

            xmlCSTA = CSipRequestFactory.MULTIPART_BOUNDARY + xmlCSTA;
            sipReq.setContent(xmlCSTA, contentTypeHeader);

            // Sending the request
            byte[] data = sipReq.encodeAsBytes();
            // The request is sent straight to the given connection and never through SendPDU.
            SendPDUToDevice(data, networkConnection);

            if (bSipParserTrace)
            {
                printSipProviderMessage(sipReq.ToString(), "CSTA:");
            }

            return;
        }

        /// <summary>
        /// Sends a new INVITE inside the device's existing CSTA dialog, reusing its Call-ID, From,
        /// To and Contact with the next CSeq. Both a register dialog and a CSTA dialog must exist;
        /// the register dialog is only checked and nothing is read from it.
        /// </summary>
        public void SendSipReInviteToEndPoint(string device, String xmlCSTA, object networkConnection)
        {
            if (networkConnection == null)
                return;

            var sipDialog = getSipRegisterDialogByDevice(device);
            if (sipDialog == null)
            {
                TWS_Logger.ClTrace.WriteLine("Device : {0} cannot receive any events. REGISTER failed", device);

                return;
            }

            HeaderFactory headerFactory = new HeaderFactory();

            // Get the original INVITE dialog
            var originalSipDialog = getSipDialogByDevice(device);
            if (originalSipDialog == null)
            {
                TWS_Logger.ClTrace.WriteLine("Device : {0} cannot receive any events.", device);

                return;
            }

            // build our re-invite request
            var sipReq = new SIPRequest();
            sipReq.setMethod(SIPMethod.INVITE);
            sipReq.setRequestURI(originalSipDialog.inviteUri);
            sipReq.setFrom(originalSipDialog.from);
            sipReq.setTo(originalSipDialog.to);
            sipReq.setHeader(originalSipDialog.myContact);
            sipReq.setCallId(originalSipDialog.callId);

            // For example, a dialog whose INFO used CSeq 5 and now holds 6 sends this re-INVITE
            // with CSeq 6 and holds 7 afterwards.
            CSeq cseqHeader = headerFactory.createCSeqHeader(originalSipDialog.cseq, SIPMethod.INVITE);
            sipReq.setCSeq(cseqHeader);
            originalSipDialog.cseq += 1;

            MaxForwards maxForwards = headerFactory.createMaxForwardsHeader(70);
            sipReq.setMaxForwards(maxForwards);

            // Via is always the TCP set here, whatever the connection's transport.
            sipReq.setVia(getMyVias());
            sipReq.addHeader(getMyUa());
            sipReq.addHeader(headerFactory.createContentDispositionHeader("by-away"));
            sipReq.addHeader(headerFactory.createMaxForwardsHeader(70));

            m_sipCstaDialogs.Add(originalSipDialog.callId, originalSipDialog);

            // set the request content
            ContentType contentTypeHeader = headerFactory.createContentTypeHeader("application", "csta+xml");

            xmlCSTA = CSipRequestFactory.MULTIPART_BOUNDARY + xmlCSTA;
            sipReq.setContent(xmlCSTA, contentTypeHeader);

            // Sending the request
            byte[] data = sipReq.encodeAsBytes();
            // The bytes go to the connection passed in, not to the dialog's stored network client.
            SendPDUToDevice(data, networkConnection);

            if (bSipParserTrace)
            {
                printSipProviderMessage(sipReq.ToString(), "CSTA:");
            }

            return;
        }

        /// <summary>
        /// Opens a CSTA INVITE dialog addressed from the device and the provider's endPoint rather
        /// than from a register dialog, and sends it on the default link.
        /// </summary>
        public void SendSipInviteToUaCSTAEndPoint(string device, String xmlCSTA)
        {
            HeaderFactory headerFactory = new HeaderFactory();

            var sipDialog = new CSipCSTADialog();

            sipDialog.device = device;
            sipDialog.to = getMyToEndPoint(device, endPoint);
            sipDialog.from = getMyApplicationFrom(CLoginClient.address);
            // The request URI is taken from the To address just built, so the two always agree.
            sipDialog.inviteUri = sipDialog.to.getAddress().getURI();
            sipDialog.myContact = getMyContact();

            // build the request
            SIPRequest sipReq = new SIPRequest();
            sipReq.setMethod(SIPMethod.INVITE);
            sipReq.setRequestURI(sipDialog.inviteUri);
            sipReq.setFrom(sipDialog.from);
            sipReq.setTo(sipDialog.to);
            sipReq.setHeader(sipDialog.myContact);
            sipDialog.callId = getNewCallId().ToString();
            sipReq.setCallId(sipDialog.callId);

            CSeq cseqHeader = headerFactory.createCSeqHeader(sipDialog.cseq, SIPMethod.INVITE);
            sipReq.setCSeq(cseqHeader);
            sipDialog.cseq += 1;

            MaxForwards maxForwards = headerFactory.createMaxForwardsHeader(70);
            sipReq.setMaxForwards(maxForwards);

            sipReq.setVia(getMyVias());
            sipReq.addHeader(getMyUa());
            sipReq.addHeader(headerFactory.createContentDispositionHeader("by-away"));
            sipReq.addHeader(headerFactory.createMaxForwardsHeader(70));

            // The dialog is stored under its fresh Call-ID, and networkClient is not set here.
            m_sipCstaDialogs.Add(sipDialog.callId, sipDialog);

            // set the request content
            ContentType contentTypeHeader = headerFactory.createContentTypeHeader("application", "csta+xml");

            xmlCSTA = CSipRequestFactory.MULTIPART_BOUNDARY + xmlCSTA;
            sipReq.setContent(xmlCSTA, contentTypeHeader);

            // Sending the request
            byte[] data = sipReq.encodeAsBytes();
            SendPDU(data);

            if (bSipParserTrace)
            {
                printSipProviderMessage(sipReq.ToString(), "CSTA:");
            }

            return;
        }

        /// <summary>
        /// Ends the device's CSTA dialog with a BYE that can carry CSTA XML. It returns -1 without
        /// logging when there is no dialog, and otherwise the invoke ID for the BYE's CSeq.
        /// </summary>
        public long SendSipBye(string device, String xmlCSTA)
        {
            HeaderFactory headerFactory = new HeaderFactory();

            //  get the associated device URI
            getDeviceURI(device);

            var sipDialog = getSipDialogByDevice(device);

            if (sipDialog == null)
            {
                return -1;
            }

            // build the request
            SIPRequest sipReq = new SIPRequest();
            sipReq.setMethod(SIPMethod.BYE);
            sipReq.setRequestURI(sipDialog.inviteUri);
            sipReq.setFrom(sipDialog.from);
            sipReq.setTo(sipDialog.to);
            sipReq.setHeader(sipDialog.myContact);
            sipReq.setCallId(sipDialog.callId);

            CSeq cseqHeader = headerFactory.createCSeqHeader(sipDialog.cseq, SIPMethod.BYE);
            sipReq.setCSeq(cseqHeader);
            sipDialog.cseq += 1;

            MaxForwards maxForwards = headerFactory.createMaxForwardsHeader(70);
            sipReq.setMaxForwards(maxForwards);

            // Unlike INFO, this method uses the TCP Via set whatever the dialog's transport.
            sipReq.setVia(getMyVias());

            sipReq.addHeader(getMyUa());

            if (m_sipGruu != null)
            {
                sipReq.addHeader(headerFactory.createHeader("X-UnaUserInfo", m_sipGruu));
            }

            sipReq.addHeader(headerFactory.createContentDispositionHeader("by-away"));

            // A null xmlCSTA gives a BYE with no body and no Content-Type.
            if (xmlCSTA != null)
            {
                ContentType contentTypeHeader = headerFactory.createContentTypeHeader("application", "csta+xml");
                xmlCSTA = CSipRequestFactory.MULTIPART_BOUNDARY + xmlCSTA;
                sipReq.setContent(xmlCSTA, contentTypeHeader);
            }

            // Sending the request
            byte[] data = sipReq.encodeAsBytes();

            if (sipDialog.networkClient == null)
            {
                SendPDU(data);
            }
            else
            {
                SendPDUToDevice(data, sipDialog.networkClient);
            }

            if (bSipParserTrace)
            {
                printSipProviderMessage(sipReq.ToString(), "CSTA:");
            }

            return getInvokeID(device, sipReq.getCSeqNumber());
        }

        /// <summary>
        /// Acknowledges a response on a dialog and updates the dialog's To, From and infoUri from
        /// that response.
        /// </summary>
        public void SendAck(CSipCSTADialog sipDialog, SIPResponse sipResp)
        {
            HeaderFactory headerFactory = new HeaderFactory();

            SIPRequest sipReq = new SIPRequest();
            sipReq.setMethod(SIPMethod.ACK);

            // To and From are copied from the response, so the dialog keeps the tags the response
            // carries for later requests.
            sipDialog.to = sipResp.getTo();
            sipDialog.from = sipResp.getFrom();

            // Get the first contact header returned
            Contact contact = sipResp.getContactHeaders().getContacts()[0];
            // The response must carry at least one Contact, because the first one becomes infoUri
            // and the target of the ACK.
            sipDialog.infoUri = contact.getAddress().getURI();

            sipReq.setRequestURI(sipDialog.infoUri);
            sipReq.setFrom(sipDialog.from);
            sipReq.setTo(sipDialog.to);
            sipReq.setCallId(sipDialog.callId);

            // The ACK reuses the CSeq number of the response it answers rather than the dialog
            // counter, which stays unchanged. For example, a 200 for CSeq 1 gets an ACK with CSeq
            // 1.
            CSeq cseqHeader = headerFactory.createCSeqHeader(sipResp.getCSeq().getSequenceNumber(), SIPMethod.ACK);
            sipReq.setCSeq(cseqHeader);

            MaxForwards maxForwards = headerFactory.createMaxForwardsHeader(70);
            sipReq.setMaxForwards(maxForwards);

            sipReq.setVia(getMyVias());

            // This ACK carries a fixed User-Agent string built here instead of the header from
            // getMyUa.
            ArrayList userAgentArrayList = new ArrayList();
            userAgentArrayList.Add("Avaya (Lucent) CM 6.3.1");
            UserAgent userAgent = headerFactory.createUserAgentHeader(userAgentArrayList);
            sipReq.addHeader(userAgent);

            // Sending the request
            byte[] data = sipReq.encodeAsBytes();
            if (sipDialog.networkClient == null)
            {
                SendPDU(data);
            }
            else
            {
                SendPDUToDevice(data, sipDialog.networkClient);
            }

            if (bSipParserTrace)
            {
                printSipProviderMessage(sipReq.ToString(), "CSTA:");
            }
        }

        /// <summary>
        /// Answers a request with 200 OK over the default link, with no extra headers.
        /// </summary>
        public void SendOk(SIPRequest sipReq)
        {
            byte[] data = sipReq.createResponse(200).encodeAsBytes();
            SendPDU(data);

            if (bSipParserTrace)
            {
                printSipProviderMessage(sipReq.ToString(), "CSTA:");
            }
        }

        /// <summary>
        /// Answers a request with 200 OK over the given connection. Responses to SUBSCRIBE also get
        /// an Expires header with the fixed value 1600.
        /// </summary>
        public void SendOk(SIPRequest sipReq, object networkConnection)
        {
            var sipResp = sipReq.createResponse(200);

            if (sipReq.getMethod() == SIPMethod.SUBSCRIBE)
            {
                HeaderFactory headerFactory = new HeaderFactory();
                ExpiresHeader expiresHeader = headerFactory.createExpiresHeader(Convert.ToInt32(1600));
                sipResp.addHeader(expiresHeader);
            }

            // Sending the request
            var data = sipResp.encodeAsBytes();

            SendPDUToDevice(data, networkConnection);

            if (bSipParserTrace)
            {
                printSipProviderMessage(sipResp.ToString(), "CSTA:");
            }
        }

        /// <summary>
        /// Sends a response with whatever status code the caller supplies and adds no headers to
        /// it.
        /// </summary>
        public void SendNoOk(SIPRequest sipReq, object networkConnection, int code)
        {
            var sipResp = sipReq.createResponse(code);

            // Sending the request
            var data = sipResp.encodeAsBytes();

            SendPDUToDevice(data, networkConnection);

            if (bSipParserTrace)
            {
                printSipProviderMessage(sipResp.ToString(), "CSTA:");
            }
        }
    }
}
