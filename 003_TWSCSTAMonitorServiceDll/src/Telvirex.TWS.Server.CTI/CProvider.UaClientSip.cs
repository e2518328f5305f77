/*
 * Turns SIP traffic from user-agent clients on TCP connections into CSTA events, which it raises
 * through OnEvent. A REGISTER creates, refreshes or removes an entry in m_sipRegisterDialogs,
 * which is keyed by Call-ID. Every other request and response is matched to a CSTA dialog in
 * m_sipCstaDialogs. A String argument instead of a SIPMessage means a lost connection and is
 * handled like an unregistration. Each event payload is either the raw SIP body or a
 * BackInService/OutOfService message built with the shared m_xmlEd3Encoder. doConnectt retries the
 * connection of _fsProvider, and SendResponseError writes an encoded SIP message back to a device
 * connection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Text.RegularExpressions;
using System.Linq;
using System.Xml.Linq;
using System.Net.Mail;
using System.Text;
using System.Web;
using System.Xml.Serialization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;

using TWS_Context;
using TWS_Logger;
using TWS_Interfaces;
using TWS_Constants;
using TWS_Database;
using Telvirex.TWS.GenericClass;

using Unigone.SipAPI.Sip.Message;
using Unigone.SipAPI.Sip.Header;
using Unigone.SipAPI.Sip.Address;

using System.Diagnostics;

using CSTAp3XMLEd3.Ed3;

using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;


namespace Telvirex.TWS.Server.CTI
{
    public partial class CProvider : CGenericProvider, IProvider
    {
        #region "Methods"
        /// <summary>
        /// Works in two phases. The first handles REGISTER against the register dialogs and
        /// returns. The second finds the CSTA dialog by Call-ID and dispatches on request method or
        /// response status. On the disconnect and new-registration paths networkClient is used as a
        /// TcpClient. Any exception is logged and swallowed, so the caller never sees a failure.
        /// </summary>
        public void OnReceiveSipMessageFromUaClient(Object _sipMessage, Object networkClient)
        {
            try
            {
                // sd first holds the register dialog for the Call-ID and is later reused for the
                // CSTA dialog.
                CSipCSTADialog sd = null;
                CSipCSTADialog rd = null;
                String cA;

                // A String payload carries no SIP data. The registration is found by the TcpClient
                // alone and then torn down.
                if (_sipMessage is String)
                {
                    rd = getSipRegisterDialogBytcpConnection(networkClient as TcpClient);
                    if (null == rd)
                    {
                        ClTrace.WriteLine("rd == null");
                        return;
                    }

                    ClTrace.WriteLine("OnReceiveSipMessageFromUaClient DISCONNECTED [{0}] [{1}]", rd.device, rd.remoteEP);

                    // TryRemove overwrites rd with the removed entry, which is then used for the
                    // device number.
                    m_sipRegisterDialogs.TryRemove(rd.callId, out rd);

                    // The device's CSTA dialog is dropped too, so later messages on its Call-ID
                    // take the "Dialog not found" path.
                    CSipCSTADialog csd = getSipDialogByDevice(rd.device);
                    if (null != csd)
                    {
                        m_sipCstaDialogs.Remove(csd.callId);
                    }

                    // The device is passed in ProviderEventArgs rather than in the message. The
                    // invoke ID is -1 because there is no CSeq to derive one from.
                    OutOfServiceEvent message = new OutOfServiceEvent();
                    message.Cause = OutOfServiceCause.ServiceBusy;

                    m_xmlEd3Encoder.Encode(message);
                    byte[] msgData = m_xmlEd3Encoder.Data;
                    ProviderEventArgs da = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, rd.device, -1, msgData, msgData.Length);
                    this.OnEvent(da);
                    return;
                }

                SIPMessage sm = _sipMessage as SIPMessage;
                if (bSipParserTrace)
                {
                    printSipProviderMessage(sm.ToString(), "Txn");
                }

                // The Call-ID is the key for both dialog maps.
                cA = sm.getCallId().getCallId();
                String from = sm.getFrom().getAddress().getURI().ToString();

                // This is looked up before the method is checked, so a REGISTER can tell a new
                // registration (null) from a refresh or an unregistration.
                sd = getSipRegisterDialogByCallId(cA);

                if (sm is SIPRequest)
                {
                    SIPRequest sR = sm as SIPRequest;

                    try
                    {
                        // Each REGISTER that completes is answered and returned from inside this
                        // block. Every other request continues to the CSTA dialog lookup.
                        if (sR.getMethod() == CSipConstants.SIP_REGISTER)
                        {
                            CSipCSTADialog _sd = null;

                            // For a new registration, the device number is taken first from the
                            // From display name and otherwise from the To user part.
                            if (null == sd)
                            {
                                _sd = new CSipCSTADialog();

                                /*
                                    Check if correct tenant
                                */
                                String cti = null;
                                // Example: display name "<12>4711:acct" splits at ':' into
                                // "<12>4711". The regex strips "<12>", so the device is "4711",
                                // while ctiAccount keeps "<12>4711".
                                if ((sR as SIPMessage).getFrom().getDisplayName() != null)
                                {
                                    String[] splittedPhoneFromSipUri = (sR as SIPMessage).getFrom().getDisplayName().Split(':');
                                    cti = System.Text.RegularExpressions.Regex.Replace(splittedPhoneFromSipUri[0], @"<\d*>", "");
                                    _sd.ctiAccount = splittedPhoneFromSipUri[0];
                                }

                                if (String.IsNullOrWhiteSpace(cti))
                                {
                                    // The split at ':' drops any port, so only user@host is
                                    // examined.
                                    String toUserAtDomain = sR.getTo().getAddress().getUserAtHostPort().ToString();
                                    string[] userSplitted = toUserAtDomain.Split(':');

                                    // A '-' after at least one character selects the prefix form.
                                    // A leading '-' or no '-' falls to the '@' form.
                                    if ((userSplitted[0].IndexOf('-') > 0))
                                    {
                                        String[] _device = userSplitted[0].Split('-');
                                        Guid tempGuid;

                                        // A GUID prefix names a user profile. The device becomes
                                        // that user's first device number, and registration is
                                        // refused with 404 unless the profile exists and that
                                        // device belongs to this PBX link.
                                        if (Guid.TryParse(_device[0], out tempGuid))
                                        {
                                            CUserProfile up = TWS_Context.CContext.Controllers.User.GetProfile(tempGuid.ToString());

                                            if (null == up)
                                            {
                                                // The 404 returns leave no dialog behind and raise
                                                // no event.
                                                ClTrace.WriteLine("No profile [{0}]", _device[0]);
                                                SendNoOk(sR, networkClient, 404);
                                                return;
                                            }
                                            else
                                            {
                                                if (up.User.Devices[0].PbxLinkGuid != this.m_pbxLink.Guid)
                                                {
                                                    ClTrace.WriteLine("PBX Link [{0}]", _device[0]);
                                                    SendNoOk(sR, networkClient, 404);
                                                    return;
                                                }
                                            }

                                            cti = up.User.Devices[0].Number;
                                        }
                                        else
                                        {
                                            cti = _device[0];
                                        }

                                        // Example: "1234-acct@host" gives device "1234" and
                                        // ctiAccount "acct@host".
                                        if (_device.Length > 1)
                                        {
                                            _sd.ctiAccount = _device[1];
                                        }
                                    }
                                    else
                                    {
                                        // Example: "1234@pbx" gives device "1234" and ctiAccount
                                        // "pbx".
                                        String[] _device = userSplitted[0].Split('@');
                                        cti = _device[0];

                                        if (_device.Length > 1)
                                        {
                                            _sd.ctiAccount = _device[1];
                                        }
                                    }
                                }

                                _sd.callId = cA;
                                _sd.device = cti;
                                _sd.to = sR.getTo();
                                _sd.from = sR.getFrom();
                                _sd.pbxDomain = sR.getFrom().getHostPort().getHost().getHostname();

                                // Only the first Contact is used. Every ">" and "sip:" in its
                                // address text is removed before it is stored as inviteUri.
                                Contact c = sR.getContactHeaders().getContacts()[0];
                                _sd.inviteUri = new GenericURI(c.getAddress().ToString().Replace(@">", "").Replace("sip:", ""));

                                _sd.networkClient = networkClient;
                                // The remote endpoint is kept as text for the disconnect trace.
                                _sd.remoteEP = (networkClient as TcpClient).Client.RemoteEndPoint.ToString();

                                // Only one registration per device is kept. An older register
                                // dialog for the same device, under another Call-ID, is dropped
                                // before the new one is added.
                                CSipCSTADialog dsd = getSipRegisterDialogByDevice(_sd.device);
                                if (dsd != null)
                                {
                                    if (m_sipRegisterDialogs.ContainsKey(dsd.callId))
                                    {
                                        m_sipRegisterDialogs.TryRemove(dsd.callId, out dsd);
                                    }
                                }

                                m_sipRegisterDialogs.TryAdd(cA, _sd);

                                // Announces the newly registered device as back in service, with
                                // an invoke ID built from the device and the REGISTER's CSeq.
                                BackInServiceEvent message = new BackInServiceEvent();
                                message.Device.Choice.DeviceIdentifier.Number = _sd.device;
                                message.Cause = BackInServiceCause.NewCall;
                                message.MonitorCrossRefID = String.Empty;
                                m_xmlEd3Encoder.Encode(message);
                                byte[] msgData = m_xmlEd3Encoder.Data;

                                Int64 ID = getInvokeID(_sd.device, sR.getCSeqNumber());
                                ProviderEventArgs da = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, _sd.device, ID, msgData, msgData.Length);
                                this.OnEvent(da);
                                // The lock on m_sipCstaDialogs serializes the keep-alive with
                                // other code that takes the same lock.
                                lock (m_sipCstaDialogs) ApplicationSendKeepAlive(_sd.device); // the registered UA's CSTA dialog: INVITE with a system status request
                            }
                            else
                            {
                                // On an existing registration, Expires 0 means unregister. A
                                // missing header or any other value counts as a refresh. A
                                // non-numeric Expires throws into the catch below.
                                String expires = null;
                                if (sR.getExpires() != null)
                                {
                                    expires = sR.getExpires().getValue();
                                }

                                if ((expires != null) && (Convert.ToInt32(expires) == 0))
                                {
                                    ClTrace.WriteLine("Disconnect [{0}]", expires);

                                    // Unregistering mirrors the disconnect path: both dialogs are
                                    // removed and an OutOfService event with invoke ID -1 is
                                    // raised.
                                    m_sipRegisterDialogs.TryRemove(cA, out sd);

                                    CSipCSTADialog csd = getSipDialogByDevice(sd.device);
                                    if (null != csd)
                                    {
                                        m_sipCstaDialogs.Remove(csd.callId);
                                    }

                                    OutOfServiceEvent message = new OutOfServiceEvent();
                                    message.MonitorCrossRefID = String.Empty;
                                    message.Cause = OutOfServiceCause.ServiceBusy;
                                    m_xmlEd3Encoder.Encode(message);
                                    byte[] msgData = m_xmlEd3Encoder.Data;

                                    ProviderEventArgs da = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, sd.device, -1, msgData, msgData.Length);

                                    this.OnEvent(da);
                                }
                                else
                                {
                                    // On a refresh, the dialog is rebound to the connection the
                                    // REGISTER arrived on, so later sends use the newest socket.
                                    _sd = sd;
                                    _sd.networkClient = networkClient;
                                }
                            }

                            // 200 OK is sent for new, refreshed and removed registrations alike.
                            // Only the 404 paths skip it.
                            SendOk(sR, networkClient);

                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // After a logged exception, control falls through to the CSTA dialog
                        // lookup below. If the exception came before SendOk, no response is sent.
                        ClTrace.WriteLine("OnReceiveSipMessageFromUaClient:register \r\n\t[{0}] \r\n\t[{1}] \r\n\t[{2}]", ex.Message, ex.Source, ex.StackTrace);
                    }
                }

                // From here on, sd is the CSTA dialog. Messages without one are not processed
                // further.
                sd = getSipDialogByCallId(cA);
                if (null == sd)
                {
                    ClTrace.WriteLine("Dialog not found for [{0}]", from);

                    if (sm is SIPRequest)
                    {
                        SIPRequest sR = sm as SIPRequest;
                        // An unmatched NOTIFY is acknowledged and then ended with BYE. Other
                        // unmatched messages are dropped without a reply.
                        if (sR.getMethod() == CSipConstants.SIP_NOTIFY)
                        {
                            SendOk(sR, networkClient);
                            SendBye(sR, networkClient);
                        }
                    }

                    return;
                }

                if (null != sd)
                {
                    ClTrace.WriteLine("OnReceiveSipMessageFromUaClient [{0}] [{1}] [{2}]", sd.device, sd.callId, sd.infoUri);
                }

                if (sm is SIPRequest)
                {
                    try
                    {
                        SIPRequest sR = sm as SIPRequest;
                        // A REGISTER reaches this point only when the register block above threw.
                        // It is then answered with 200 OK.
                        if (sR.getMethod() == CSipConstants.SIP_REGISTER)
                        {
                            SendOk(sR, networkClient);
                        }
                        else if (sR.getMethod() == CSipConstants.SIP_NOTIFY)
                        {
                            SendOk(sR, networkClient);

                            // The NOTIFY body is forwarded unchanged. Its invoke ID comes from the
                            // cseq stored in the dialog, not from this NOTIFY's CSeq.
                            if (sR.hasContent())
                            {
                                byte[] msgData = sR.getRawContent();
                                Int64 ID = getInvokeID(sd.device, sd.cseq);
                                ProviderEventArgs da = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, sd.device, ID, msgData, msgData.Length);
                                this.OnEvent(da);
                            }
                        }
                        else if (sR.getMethod() == CSipConstants.SIP_INFO)
                        {
                            // An INFO from the UA ends the CSTA dialog. It is answered, reported
                            // as out of service with cause Network, and removed.
                            SendOk(sR, networkClient);
                            if (null != sd)
                            {
                                OutOfServiceEvent message = new OutOfServiceEvent();
                                message.Device.Choice.DeviceIdentifier.Number = sd.device;
                                message.Cause = OutOfServiceCause.Network;
                                message.MonitorCrossRefID = sd.device;

                                m_xmlEd3Encoder.Encode(message);
                                byte[] msgData = m_xmlEd3Encoder.Data;
                                Int64 ID = getInvokeID(sd.device, sR.getCSeqNumber());
                                ProviderEventArgs da = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, sd.device, ID, msgData, msgData.Length);
                                this.OnEvent(da);

                                m_sipCstaDialogs.Remove(sd.callId);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ClTrace.WriteLine("OnReceiveSipMessageFromUaClient:notify \r\n\t[{0}] \r\n\t[{1}] \r\n\t[{2}]", ex.Message, ex.Source, ex.StackTrace);
                    }
                }
                else if (sm is SIPResponse)
                {
                    try
                    {
                        SIPResponse sR = sm as SIPResponse;
                        // Responses are matched to what they answer by the method in their CSeq
                        // header.
                        string method = (sR as SIPMessage).getCSeq().getMethod();

                        if (sR.getStatusCode() == 200)
                        {
                            if (method == CSipConstants.SIP_NOTIFY)
                            {
                                // The trace fires only when "registered" appears in the
                                // lower-cased body after its first character.
                                if (Encoding.UTF8.GetString((sR as SIPMessage).getRawContent()).ToLower().IndexOf("registered", 0) > 0)
                                {
                                    ClTrace.WriteLine(sR.ToString());
                                }

                                if (sR.hasContent())
                                {
                                    byte[] msgData = sm.getRawContent();
                                    Int64 ID = getInvokeID(sd.device, (sR as SIPMessage).getCSeqNumber());
                                    ProviderEventArgs da = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, sd.device, ID, msgData, msgData.Length);
                                    this.OnEvent(da);
                                }
                            }
                            else if (method == CSipConstants.SIP_SUBSCRIBE)
                            {
                                // The 200 to a SUBSCRIBE is acknowledged before its body is
                                // forwarded.
                                SendAck(sd, sR);
                                if (sR.hasContent())
                                {
                                    byte[] msgData = sm.getRawContent();
                                    Int64 ID = getInvokeID(sd.device, (sR as SIPMessage).getCSeqNumber());
                                    ProviderEventArgs da = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, sd.device, ID, msgData, msgData.Length);
                                    this.OnEvent(da);
                                }
                            }
                            else if (method == CSipConstants.SIP_REGISTER)
                            {
                                // The refresh period is set 10 s before expiry, in milliseconds.
                                // Example: Expires 3600 gives 3600*1000-10000 = 3,590,000 ms. A
                                // missing Expires header throws into the catch below.
                                String expires = (sR as SIPMessage).getExpires().getValue();
                                m_sipRegisterRefreshPeriod = (Convert.ToInt32(expires) * 1000) - 10000;

                                // The whole Contact header value is kept as m_sipGruu.
                                SIPHeader gruu = (sR as SIPMessage).getHeader("Contact");
                                if (null != gruu)
                                {
                                    m_sipGruu = gruu.getValue();
                                }
                            }
                            else if (method == CSipConstants.SIP_INFO)
                            {
                                if (sR.hasContent()) // the CSTA request's answer; the dialog stays for the next requests
                                {
                                    byte[] msgData = sm.getRawContent();
                                    Int64 ID = getInvokeID(sd.device, (sR as SIPMessage).getCSeqNumber());
                                    ProviderEventArgs da = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, sd.device, ID, msgData, msgData.Length);
                                    this.OnEvent(da);
                                }
                            }
                        }
                        else if (sR.getStatusCode() == 423)
                        {
                            // On 423 for a REGISTER, the period follows Min-Expires instead.
                            // Example: 60 gives 50,000 ms.
                            if (method == CSipConstants.SIP_REGISTER)
                            {
                                String minExpires = (sR as SIPMessage).getMinExpires().getValue();
                                m_sipRegisterRefreshPeriod = (Convert.ToInt32(minExpires) * 1000) - 10000;
                            }
                        }
                        else if (sR.getStatusCode() == 481)
                        {
                            // 481 and 404 both end the dialog with an OutOfService event. They
                            // differ only in cause: Network for 481, ServiceBusy for 404. Other
                            // status codes are ignored.
                            if (null != sd)
                            {
                                OutOfServiceEvent message = new OutOfServiceEvent();
                                message.Device.Choice.DeviceIdentifier.Number = sd.device;
                                message.Cause = OutOfServiceCause.Network;
                                message.MonitorCrossRefID = sd.device;
                                m_xmlEd3Encoder.Encode(message);
                                byte[] msgData = m_xmlEd3Encoder.Data;
                                Int64 ID = getInvokeID(sd.device, sR.getCSeqNumber());
                                ProviderEventArgs da = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, sd.device, ID, msgData, msgData.Length);
                                this.OnEvent(da);

                                m_sipCstaDialogs.Remove(sd.callId);
                            }
                        }
                        else if (sR.getStatusCode() == 404)
                        {
                            if (null != sd)
                            {
                                OutOfServiceEvent message = new OutOfServiceEvent();
                                message.Device.Choice.DeviceIdentifier.Number = sd.device;
                                message.Cause = OutOfServiceCause.ServiceBusy;
                                message.MonitorCrossRefID = sd.device;
                                m_xmlEd3Encoder.Encode(message);
                                byte[] msgData = m_xmlEd3Encoder.Data;
                                Int64 ID = getInvokeID(sd.device, sR.getCSeqNumber());
                                ProviderEventArgs da = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, sd.device, ID, msgData, msgData.Length);
                                this.OnEvent(da);

                                m_sipCstaDialogs.Remove(sd.callId);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ClTrace.WriteLine("OnReceiveSipMessageFromUaClient:response \r\n\t[{0}] \r\n\t[{1}] \r\n\t[{2}]", ex.Message, ex.Source, ex.StackTrace);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only failures outside the three inner try blocks reach here. They are also sent
                // to CLogger.
                ClTrace.WriteLine("OnReceiveSipMessageFromUaClient\r\n\t[{0}] \r\n\t[{1}] \r\n\t[{2}]", ex.Message, ex.Source, ex.StackTrace);
                CLogger.Error(ex, true);
            }
        }

        /// <summary>
        /// Keeps calling _fsProvider.Start with the PBX link settings until it reports a connection
        /// or _source is cancelled. The result is stored in m_ConnectedStateForOtherPBX.
        /// </summary>
        async private Task doConnectt()
        {
            while (!(m_ConnectedStateForOtherPBX) && !(_source.IsCancellationRequested))
            {
                m_ConnectedStateForOtherPBX = await _fsProvider.Start(this.m_pbxLink.Ip,
                this.m_pbxLink.Port, this.m_pbxLink.Password,
                this.m_pbxLink.PbxDomain);

                if (!m_ConnectedStateForOtherPBX)
                {
                    // Thread.Sleep blocks the thread between attempts. Cancellation is checked
                    // only between attempts, so it can take up to a minute to take effect.
                    Thread.Sleep(60000);
                }
            }
        }
        #endregion

        /// <summary>
        /// Encodes the given SIP message, writes it to the device connection through
        /// SendPDUToDevice, then traces it as UTF-8 text. Failures are logged and not rethrown.
        /// </summary>
        public void SendResponseError(SIPMessage sipResponse, Object networkclient)
        {
            try
            {
                Byte[] msgData = sipResponse.encodeAsBytes();
                SendPDUToDevice(msgData, networkclient);
                tcpParserTrace.printSipMessage(Encoding.UTF8.GetString(msgData), String.Format("XML TXN To Siebel"));
            }
            catch (Exception ex)
            {
                CLogger.Error(ex, true);
            }
        }
    }
}
