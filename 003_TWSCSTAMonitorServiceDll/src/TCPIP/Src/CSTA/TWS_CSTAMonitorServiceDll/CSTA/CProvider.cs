/*
 * Holds the per-PBX-type login, start and stop logic of the provider, a receive loop for UA CSTA
 * TCP clients, lookups over the SIP CSTA dialog tables, and senders that wrap XML Ed3-encoded CSTA
 * PDUs in SIP INFO, INVITE or re-INVITE messages. Login, Start and Stop branch on m_pbxType and
 * fall back to the base provider for types they do not handle. Several logins build a private-data
 * escape request through createUserIDLogical and send it before calling base.Login.
 * ReceivePduFormEndPoint parses SIP messages from one client and hands each to
 * OnReceiveSipMessageFromUaClient. The dialog lookups and Stop share the m_sipCstaDialogs lock,
 * and the send methods share m_xmlEd3Encoder and m_InvokeID.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.IO;

using TWS_Constants;
using TWS_Logger;
using TWS_Context;
using TWS_Database;
using CSTAp2V3.CSTA_escape_service;
using CSTAp3V3.CSTA_escape_service;
using CSTAp3XMLEd3.Ed3;
using Unigone.SipAPI.Sip.Parser;
using Unigone.SipAPI.Sip.Message;
using Unigone.SipAPI.Sip.Header;

namespace Telvirex.TWS.Server.CTI
{
    public partial class CProvider : Telvirex.TWS.GenericClass.CGenericProvider , IProvider
    {
        /// <summary>
        /// Thread body for one accepted UA CSTA client, taking the client as Object so it can be
        /// started as a thread. It reads SIP messages until the provider is Stopped, the socket
        /// reports disconnected, or a socket, IO, index or thread-abort exception occurs. On exit
        /// it reports a BYE for the client and, unless the provider is stopping, drops the client's
        /// endpoint entry.
        /// </summary>
        public override void ReceivePduFormEndPoint(Object _tcpClient)
        {
            Unigone.SipAPI.Sip.Message.SIPMessage msg;

            NetworkStream networkStream = null;
            myTcpClient tcpClient = _tcpClient as myTcpClient;
            // Each thread has its own parser, with 16384 as the capacity for both its buffer and
            // its input buffer, so parse state is never shared between clients.
            Unigone.SipAPI.Sip.Parser.SIPParser parser = new Unigone.SipAPI.Sip.Parser.SIPParser();
            parser.setBufferCapacity(16384);
            parser.setInputBufferCapacity(16384);

            // If the argument is not a myTcpClient, networkStream stays null and the loop below
            // returns on its first pass.
            if (tcpClient != null)
            {
                networkStream = tcpClient.GetStream();
            }

            // Parser tracing is read from the UA_CSTA_PARSER_TRACE parameter, default false. The
            // trace objects are keyed by the client's remote endpoint string.
            bSipParserTrace = CContext.Controllers.Parameters.GetValue<bool>("UA_CSTA_PARSER_TRACE", false);
            if (bSipParserTrace == true)
            {
                tcpExceptionTrace = new CParserExceptionTrace(tcpClient.Client.RemoteEndPoint.ToString(), bSipParserTrace);
                tcpParserTrace = new CParserTrace(tcpClient.Client.RemoteEndPoint.ToString(), bSipParserTrace);
                parser.setExceptionListener(tcpExceptionTrace);
                parser.setExceptionListener(tcpParserTrace);
            }

            ClTrace.WriteLine("---------------------------Tcp thread start ---------------------------");

            // The loop condition is rechecked on every message, so a Stop is only seen after the
            // current parse call returns.
            while (m_Status != EProviderStatus.Stopped)
            {

                // Returning here leaves the method before the BYE notification and the endpoint
                // removal at the end.
                if (tcpClient == null)
                    return;

                if (!tcpClient.Connected)
                {
                    ClTrace.WriteLine("---------------------------Tcp Client Disconnect---------------------------");
                    break;
                }
                try
                {
                    // Messages are parsed only when the provider is of type UA_CSTA. parse blocks
                    // on the network stream until a full SIP message has been read.
                    if (m_pbxType == EPbxType.UA_CSTA)
                    {
                        msg = parser.parse(networkStream);
                        if (msg is Unigone.SipAPI.Sip.Message.SIPRequest)
                        {
                            ClTrace.WriteLine("--------------Receive Pdu from UA Client CSTAMonitor  MethodName {0} Form {1} To {2} -------------",
                                (msg as Unigone.SipAPI.Sip.Message.SIPRequest).getMethod(), ((Unigone.SipAPI.Sip.Header.AddressParametersHeader)msg.getFrom()).getAddress().getURI(), tcpClient.Client.RemoteEndPoint.ToString(), localEndPoint.ToString());
                        }
                        else
                        {
                            ClTrace.WriteLine("--------------Receive Pdu from UA Client CSTAMonitor  MethodName {0} or StatusCode {1}  Form {2} To {3} -------------",
                                 (msg as Unigone.SipAPI.Sip.Message.SIPResponse).getStatusCode(), ((Unigone.SipAPI.Sip.Header.AddressParametersHeader)msg.getFrom()).getAddress().getURI(), tcpClient.Client.RemoteEndPoint.ToString(), localEndPoint.ToString());
                        }

                        // Requests and responses alike are passed on with the client, so the
                        // handler can answer on the same connection.
                        OnReceiveSipMessageFromUaClient(msg, tcpClient);
                    }



                }
                catch (ThreadAbortException e0)
                {
                    // Each of these exception types ends the loop and falls through to the BYE and
                    // cleanup steps below.
                    TraceReceiveException(e0, "---------------------------Receive Pdu thread Abort ---------------------------");
                    break;
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    TraceReceiveException(e, "--------------Receive notification -------------");
                    break;

                }
                catch (System.IO.IOException e1)
                {

                    TraceReceiveException(e1, "IOException");
                    break;


                }
                catch (IndexOutOfRangeException iore)
                {
                    TraceReceiveException(iore, "IndexOutOfRangeException");
                    break;
                }
                catch (System.Exception e3)
                {
                    // Any other exception is written to the event log and the trace, but the loop
                    // continues with the next parse.
                    ClTraceEvt.WriteEvt("{0} {1} {2}", System.Diagnostics.EventLogEntryType.Error, e3.Message, e3.Source, e3.StackTrace);
                    TraceReceiveException(e3, "--------------Receive Pdu Thread Exception-------------");
                }

            }


            // The string "BYE" is passed in place of a parsed message, so the handler can end the
            // client's session whatever the reason for leaving the loop.
            OnReceiveSipMessageFromUaClient("BYE", tcpClient);

            // When the provider is Stopped, the endpoint entry is left in place, and only a live
            // provider removes the entry keyed by the client's remote endpoint string.
            if (m_Status != EProviderStatus.Stopped)
            {
                m_uaCSTAEndPoint.Remove(tcpClient.remoteEndPoint().ToString());
            }

            ClTrace.WriteLine("-------------------Tcp Thread END -------------------------------");
        }

        /// <summary>
        /// Chooses the login routine for m_pbxType. The first matching type wins and returns, and
        /// any other type goes straight to base.Login. Every branch ends in base.Login, directly or
        /// inside its routine.
        /// </summary>
        public override void Login()
        {
            if (m_pbxType == EPbxType.EADS)
            {
                LoginEADS();
                return;
            }
            if (m_pbxType == EPbxType.Alcatel)
            {
                this.LoginAlcatel();
                // Alcatel, AlcatelOxo and Siemens logins are followed by a one-second pause before
                // Login returns.
                Thread.Sleep(1000);
                return;
            }
            if (m_pbxType == EPbxType.AlcatelOxo)
            {
                this.LoginAlcatelOxo();
                Thread.Sleep(1000);
                return;
            }
            if (m_pbxType == EPbxType.Siemens)
            {
                this.LoginSiemens();
                Thread.Sleep(1000);
                return;
            }
            if (m_pbxType == EPbxType.ERICSSON)
            {
                LoginERICSSON();
                return;
            }
            if (m_pbxType == EPbxType.ERICSSON_ExpartnerEnterprise)
            {
                LoginERICSSON();
                return;
            }
            if (m_pbxType == EPbxType.ERICSSON_Xlink)
            {
                this.LoginERICSSONXlink();
                return;
            }

            if (m_pbxType == EPbxType.A800)
            {
                this.LoginA800();
                return;
            }

            if (m_pbxType == EPbxType.PANASONIC)
            {
                this.LoginPANASONIC();
                return;
            }

            if (m_pbxType == EPbxType.CISCO)
            {
                this.LoginCisco();
                return;
            }
            if (m_pbxType == EPbxType.MITEL)
            {
                this.LoginMitel();
                return;
            }

            if (m_pbxType == EPbxType.SIEMENS_CSTA_P3)
            {
                this.LoginSiemensCSTAp3();
                return;
            }

            if (m_pbxType == EPbxType.ASTERISK)
            {
                LoginAsterisk();
                return;
            }

            if (m_pbxType == EPbxType.UA_CSTA_ED3)
            {
                LoginUaCSTAEd3();
                return;
            }

            if (m_pbxType == EPbxType.UA_CSTA_SNOMONE)
            {
                LoginSnomOne();
                return;
            }

            if (m_pbxType == EPbxType.SIEMENS_OSV_CSTA_P3)
            {
                LoginSiemensOSV();
                return;
            }

            if (m_pbxType == EPbxType.A400)
            {
                LoginA400();
                return;
            }
            if (m_pbxType == EPbxType.MX_ONE_CSTA_P3_XML)
            {
                LoginMxOneCstap3Xml();
                return;
            }

            // Types with no branch above, such as CISCO_CUCM_AXL_CSTA_P3, only get the generic
            // login.
            base.Login();
        }
        /// <summary>
        /// Only CISCO_CUCM_AXL_CSTA_P3 does anything here, logging in through LoginCme. Every other
        /// type returns without action.
        /// </summary>
        public override void DelayedLogin()
        {
            if (m_pbxType == EPbxType.CISCO_CUCM_AXL_CSTA_P3)
            {
                LoginCme();
                return;
            }
        }
        #region login and logoff 

        /// <summary>
        /// These logins add nothing to the generic one and always return true.
        /// </summary>
        public bool LoginEADS()
        {
            base.Login();
            return true;
        }

        public bool LoginERICSSON()
        {
            base.Login();
            return true;
        }
        public bool LoginERICSSONXlink()
        {
            base.Login();
            return true;
        }
        /// <summary>
        /// Sends a single byte on socket s and waits for a one-byte reply before the generic login.
        /// The reply's content is not checked, and the method returns true whatever it is.
        /// </summary>
        public bool LoginAlcatel()
        {
            byte[] bytes = new byte[1];
            bytes[0] = 0x42;
            byte[] _bytes = new Byte[128];

            // Send and Receive are blocking calls, so Login stalls here until the PBX answers or
            // the socket fails, and a socket error propagates out of Login.
            s.Send(bytes, 1, SocketFlags.None);
            ClTrace.WriteLine("--------------SEND ALCATEL TPKT 42-------------");
            s.Receive(_bytes, 1, SocketFlags.None);
            ClTrace.WriteLine("--------------SEND RECEIVE  42 OK-------------{0}", _bytes);

            base.Login();
            return true;

        }


        /// <summary>
        /// Same one-byte exchange as LoginAlcatel, used for the AlcatelOxo type.
        /// </summary>
        public bool LoginAlcatelOxo()
        {
            byte[] bytes = new byte[1];
            bytes[0] = 0x42;
            byte[] _bytes = new Byte[128];

            s.Send(bytes, 1, SocketFlags.None);
            ClTrace.WriteLine("--------------SEND ALCATEL TPKT 42-------------");
            s.Receive(_bytes, 1, SocketFlags.None);
            ClTrace.WriteLine("--------------SEND RECEIVE  42 OK-------------{0}", _bytes);

            base.Login();
            return true;

        }


        /// <summary>
        /// Sends a fixed seven-byte connect sequence on s, reads one reply of up to 256 bytes, and
        /// then runs the generic login.
        /// </summary>
        public bool LoginSiemens()
        {
            Int32 rlen;
            byte[] b_connect = { 0x20, 0x00, 0x04, 0x01, 0x11, 0x07, 0x97 };

            byte[] _bytes = new Byte[256];

            ClTrace.WriteLine("--------------SEND SIEMENS CONNECT-------------");
            s.Send(b_connect, 7, SocketFlags.None);
            ClTrace.WriteLine("--------------SEND RECEIVE  CONNECT RESP-------------");

            // Only the received length is logged. The reply bytes are not examined, so any answer
            // lets the login go on.
            rlen = s.Receive(_bytes, 256, SocketFlags.None);
            ClTrace.WriteLine("--------------SEND RECEIVE  CONNECT RESP OK-------------{0}", rlen);
            base.Login();
            return true;
        }
        public bool LoginSiemensCSTAp3()
        {

            base.Login();
            return true;

        }

        public bool LoginA800()
        {

            base.Login();
            return true;

        }

        public bool LoginPANASONIC()
        {

            base.Login();
            return true;

        }

        /// <summary>
        /// Builds a BER tag-length-value for the user name: tag 0x80, then the length, then the
        /// UTF-8 bytes. The length counts bytes, not characters, so a name with accented letters
        /// takes more than one byte per letter. A null name makes GetBytes throw, and an empty name
        /// gives the two bytes 0x80 0x00.
        /// </summary>
        private byte[] createUserIDLogical(string userName)
        {
            // User ID Type LogicalName Tag   0x80
            // User ID Type RepresentationPrivate UserID  0x00 UTF8String

            byte[] bytesLoginUTF8 = null;
            byte[] userNameUTF8 = System.Text.Encoding.UTF8.GetBytes(userName);
            int bytesLoginUTF8Length = userNameUTF8.Length;


            // Short form for lengths 0 to 126, with the length in a single byte. For example,
            // "abc" becomes 0x80 0x03 'a' 'b' 'c'.
            if (bytesLoginUTF8Length < 127)
            {
                bytesLoginUTF8 = new byte[2 + bytesLoginUTF8Length];
                bytesLoginUTF8[0] = 0x80;
                bytesLoginUTF8[1] = (byte)(bytesLoginUTF8Length);
                Array.Copy(userNameUTF8, 0, bytesLoginUTF8, 2, bytesLoginUTF8Length);
            }
            else
            {
                // longueur du champs 
                int szLength = Unigone.Asn1RT.Util.Tools.nbBytesForPositiveNumber(bytesLoginUTF8Length);

                // Long form for 127 bytes or more. The tag and the length-of-length byte come
                // first, followed by szLength length bytes and then the data.
                bytesLoginUTF8 = new byte[bytesLoginUTF8Length + 2 + szLength]; // 2 pour Tag Logical et longueur du u8 //
                bytesLoginUTF8[0] = 0x80;
                // The high bit marks the long form, and the low bits give how many length bytes
                // follow.
                bytesLoginUTF8[1] = (byte)(0x80 | szLength);

                int numberBitShift = 0;
                // Length bytes are written most significant first. If szLength is 1 and the length
                // is 200, the shift is 0 and the output starts 0x80 0x81 0xC8. If szLength is 2
                // and the length is 300, it starts 0x80 0x82 0x01 0x2C.
                for (int ii = 1; ii <= szLength; ii++)
                {
                    numberBitShift = (szLength - ii) * 8;

                    bytesLoginUTF8[1 + ii] = (byte)(bytesLoginUTF8Length >> numberBitShift & 0xff);
                }

                // copie d ele user ID apres le byte de longueur 

                Array.Copy(userNameUTF8, 0, bytesLoginUTF8, 2 + szLength, bytesLoginUTF8Length);
            }
            return bytesLoginUTF8;

        }


        /// <summary>
        /// Sends an escape-service request whose private data carries the server address, user name
        /// and password, and then runs the generic login. The request goes out before base.Login,
        /// so the link must already be able to send.
        /// </summary>
        public bool LoginCisco()
        {
            ClTrace.WriteLine("----Sending Cisco Login Resquest  requestIp {0} requestPort {1} User {2}--------",
                                        remoteIp, remotePort, m_pbxLink.Username);

            // Status is set to Starting before the request is built, and again just before it is
            // sent.
            m_Status = EProviderStatus.Starting;
            EscapeServiceArgument escapeArgument = new EscapeServiceArgument();
            CPbxLink _pbxLink = this.m_pbxLink;

            // AppendLine ends each tag line with a newline, and the tags have no closing
            // counterparts. The whole text becomes the user-ID value.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<PRIVATE_DATA>");
            sb.AppendLine("<SERVER_IP>" + remoteIp);
            sb.AppendLine("<USERID>" + _pbxLink.Username);
            sb.AppendLine("<PASSWORD>" + _pbxLink.Password);

            EscapeServiceArgument._privateData._element_ escapeArgumentElement = escapeArgument.PrivateData.NewElement();

            // The text is BER-wrapped by createUserIDLogical and stored as the open-type value of
            // the first private-data element.
            byte[] bytesOpenTypeLogin = createUserIDLogical(sb.ToString());
            ((CSTAp2V3.CSTA_extension_types.CSTAPrivateData)escapeArgumentElement).Open.SetValue(bytesOpenTypeLogin);
            escapeArgument.PrivateData.Add(escapeArgumentElement);

            // A ROS invoke carries the escape argument under the escape service's operation code
            // and is sent through SendPDU.
            CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS ros_data = new CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS();
            ros_data.Invoke.Opcode.SetValue(escapeService_object.operationCode);
            ros_data.Invoke.Argument = escapeArgument;
            m_Status = EProviderStatus.Starting;
            SendPDU(ros_data);

            base.Login();
            return true;

        }

        /// <summary>
        /// Same escape-service login as LoginCisco, with the same private-data text. Status is set
        /// to Starting only just before the send.
        /// </summary>
        public bool LoginMitel()
        {
            ClTrace.WriteLine("----Sending Mitel Login Resquest  requestIp {0} requestPort {1} User {2}--------",
                                      remoteIp, remotePort, m_pbxLink.Username);

            EscapeServiceArgument escapeArgument = new EscapeServiceArgument();
            CPbxLink _pbxLink = this.m_pbxLink;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<PRIVATE_DATA>");
            sb.AppendLine("<SERVER_IP>" + remoteIp);
            sb.AppendLine("<USERID>" + _pbxLink.Username);
            sb.AppendLine("<PASSWORD>" + _pbxLink.Password);

            EscapeServiceArgument._privateData._element_ escapeArgumentElement = escapeArgument.PrivateData.NewElement();

            byte[] bytesOpenTypeLogin = createUserIDLogical(sb.ToString());
            ((CSTAp2V3.CSTA_extension_types.CSTAPrivateData)escapeArgumentElement).Open.SetValue(bytesOpenTypeLogin);
            escapeArgument.PrivateData.Add(escapeArgumentElement);


            CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS ros_data = new CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS();
            ros_data.Invoke.Opcode.SetValue(escapeService_object.operationCode);
            ros_data.Invoke.Argument = escapeArgument;
            m_Status = EProviderStatus.Starting;
            SendPDU(ros_data);

            base.Login();
            return true;

        }
        /// <summary>
        /// Same escape-service login as LoginMitel, used for the ASTERISK type.
        /// </summary>
        public bool LoginAsterisk()
        {
            ClTrace.WriteLine("----Sending Asterisk Login Resquest  requestIp {0} requestPort {1} User {2}--------",
                                      remoteIp, remotePort, m_pbxLink.Username);

            EscapeServiceArgument escapeArgument = new EscapeServiceArgument();
            CPbxLink _pbxLink = this.m_pbxLink;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<PRIVATE_DATA>");
            sb.AppendLine("<SERVER_IP>" + remoteIp);
            sb.AppendLine("<USERID>" + _pbxLink.Username);
            sb.AppendLine("<PASSWORD>" + _pbxLink.Password);

            EscapeServiceArgument._privateData._element_ escapeArgumentElement = escapeArgument.PrivateData.NewElement();

            byte[] bytesOpenTypeLogin = createUserIDLogical(sb.ToString());
            ((CSTAp2V3.CSTA_extension_types.CSTAPrivateData)escapeArgumentElement).Open.SetValue(bytesOpenTypeLogin);
            escapeArgument.PrivateData.Add(escapeArgumentElement);


            CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS ros_data = new CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS();
            ros_data.Invoke.Opcode.SetValue(escapeService_object.operationCode);
            ros_data.Invoke.Argument = escapeArgument;
            m_Status = EProviderStatus.Starting;
            SendPDU(ros_data);
            base.Login();
            return true;
        }

        /// <summary>
        /// Runs the generic login first and then asks the switch for its system status with an XML
        /// Ed3 RequestSystemStatus. It returns true without waiting for the answer.
        /// </summary>
        public bool LoginMxOneCstap3Xml()
        {
            m_Status = EProviderStatus.Starting;
            // base.Login runs before the request is sent, so the request goes out only after the
            // generic login has returned.
            base.Login();
            // SystemStatus request
            RequestSystemStatus cstaRequest = new RequestSystemStatus();


            // The request is encoded into m_xmlEd3Encoder before SendXmlEd3PDU is called with the
            // same object.
            m_xmlEd3Encoder.Encode(cstaRequest);
            SendXmlEd3PDU(cstaRequest);

            return true;
        }

        /// <summary>
        /// Stops the link by type. CME types log off first, UA_CSTA stops its listener and closes
        /// client sockets, and the register dialog table is cleared for every type. The final
        /// switch then stops the type-specific service, or the base provider for other types.
        /// </summary>
        public override void Stop()
        {
            if (m_pbxType == EPbxType.CISCO_CUCM_AXL_CSTA_P3)
            {
                LogOffCme();
            }

            // For UA_CSTA the listener is stopped first, so no new client arrives while the
            // existing sockets are closed.
            if (m_pbxType == EPbxType.UA_CSTA)
            {
                if (tcpUaCSTAListener != null)
                {
                    tcpUaCSTAListener.Stop();
                }
                // fermer toutes les connection

                lock (m_sipCstaDialogs)
                {
                    // The register dialogs are walked under the m_sipCstaDialogs lock, the same
                    // lock the lookup methods take. Only sockets that still report Connected are
                    // closed.
                    foreach (CSipCSTADialog _csipDialog in m_sipRegisterDialogs.Values)
                    {
                        if (_csipDialog.networkClient != null)
                        {

                            myTcpClient uaClient = _csipDialog.networkClient as myTcpClient;
                            if (uaClient.Client.Connected == true)
                            {
                                uaClient.Client.Close();
                            }
                        }
                    }
                }

            }

            // This clear runs for every PBX type, outside the lock, and after the UA_CSTA sockets
            // have been closed.
            m_sipRegisterDialogs.Clear();

            switch (m_pbxType)
            {
                case EPbxType.PBX_IP_YEALINK:
                case EPbxType.AASTRAPHONE:
                case EPbxType.ANDROID:
                    lock (this)
                    {
                        // Setting m_httpHostStopped before closing the host keeps a later Start
                        // from reopening it while the flag stays true.
                        m_httpHostStopped = true;
                        stopYealinkProvider(); // closes the link's REST host, of whichever phone type
                        // The link is marked down, so status checks see it as disconnected once
                        // the REST host is closed.
                        m_Connected = false;
                        break;
                    }
                case EPbxType.UA_CSTA_SERVICE:
                    {
                        Stop_UACSTA();
                        break;
                    }
                case EPbxType.UA_CSTA_SNOMONE_SERVICE:
                    {
                        Stop_SnomOne();
                        break;
                    }
                case EPbxType.SIEMENS_OSV_SERVICE:
                    {
                        Stop_Osv();
                        break;
                    }
                case EPbxType.PBX_FREESWITCH:
                    {
                        IRproxyStop();
                        break;
                    }
                default:
                    {
                        // This default also covers UA_CSTA, which shares Start_UACSTA with
                        // UA_CSTA_SERVICE in Start but has no Stop_UACSTA branch here.
                        base.Stop();
                        break;
                    }
            }

        }

        /// <summary>
        /// Starts the link by type: phone types open a REST host, UA CSTA, SnomOne, OSV, SiemensV9
        /// and FreeSWITCH types start their own services, and all others use the base provider.
        /// </summary>
        public override void Start()
        {
            switch (m_pbxType)
            {
                case EPbxType.PBX_IP_YEALINK:
                case EPbxType.AASTRAPHONE:
                case EPbxType.ANDROID:
                    lock (this)
                    {
                        // the phones call the link's REST host; the link is up while it listens (a stopped link's host stays closed)
                        lock (CContext.HttpHostsLock)
                        {
                            // Under both locks, the host that fits the phone type is opened, but
                            // only while m_httpHostStopped is false. AASTRAPHONE and ANDROID have
                            // their own hosts, and PBX_IP_YEALINK uses the Yealink one.
                            if (!m_httpHostStopped && m_pbxType == EPbxType.AASTRAPHONE) startAastraProvider();
                            else if (!m_httpHostStopped && m_pbxType == EPbxType.ANDROID) startAndroidProvider();
                            else if (!m_httpHostStopped) startYealinkProvider();
                        }
                        // Connected follows the host state: it is true only when _ServiceHostRest
                        // exists and is Opened, and a null host gives false.
                        m_Connected = _ServiceHostRest?.State == System.ServiceModel.CommunicationState.Opened;
                        break;
                    }
                // Both UA CSTA variants start through the same routine.
                case EPbxType.UA_CSTA:
                case EPbxType.UA_CSTA_SERVICE:
                    {
                        Start_UACSTA();
                        break;
                    }
                case EPbxType.UA_CSTA_SNOMONE_SERVICE:
                    {
                        Start_SnomOne();
                        break;
                    }
                case EPbxType.SIEMENS_OSV_SERVICE:
                    {
                        Start_Osv();
                        break;
                    }
                case EPbxType.SIEMENSV9:
                    {
                        Start_SiemensHipath();
                        break;
                    }
                case EPbxType.PBX_FREESWITCH:
                    {
                        StartFSProxy();
                        break;
                    }

                default:
                    {
                        base.Start();
                        break;
                    }
            }
        }
        #endregion


        /// <summary>
        /// Dumps a message to BaseDirectory\Logs\&lt;dir&gt;_SIP_&lt;invokeId&gt;.txt. For example,
        /// dir "0" and invokeId 12 give Logs\0_SIP_12.txt. Any error is logged through CLogger and
        /// not rethrown.
        /// </summary>
        void WriteSipProviderMessage(ref string mess, Int64 invokeId, string dir)
        {
            string filePath = System.AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\" + dir + "_SIP_";
            try
            {
                // This StreamWriter constructor overwrites an existing file, so a repeated
                // invokeId keeps only the last dump.
                StreamWriter file1 = new StreamWriter(filePath + invokeId.ToString() + ".txt");
                file1.WriteLine(mess.ToString());
                file1.Close();
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
            }
        }

        /// <summary>
        /// Appends a message with a header line of time, length, m_szId and direction to a daily
        /// file under Logs. sipMessageLogMessageLock serialises writers, and errors only go to the
        /// trace.
        /// </summary>
        public void printSipProviderMessage(string mess, string inout)
        {
            lock (sipMessageLogLock)
            {
                try
                {
                    StreamWriter LogWriter;
                    // The file name comes from the short date with every '/' replaced by '_', so
                    // the name depends on the culture's date format.
                    string serverLogPath = System.AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\" + DateTime.Now.ToShortDateString().Replace(@"/", "_") + ".txt";




                    // The file is created on the first message of the day and appended to after
                    // that.
                    if (!File.Exists(serverLogPath))
                    {
                        LogWriter = File.CreateText(serverLogPath);
                    }
                    else
                    {
                        LogWriter = File.AppendText(serverLogPath);
                    }

                    LogWriter.WriteLine("--------------------------------------------------");
                    LogWriter.WriteLine("Date:{0},MilliSecond{1}, Len{2}. CurrentNum {3} Direction{4}", DateTime.Now, DateTime.Now.Millisecond, mess.Length, m_szId, inout);
                    LogWriter.WriteLine("--------------------------------------------------");


                    LogWriter.WriteLine(mess);
                    LogWriter.Close();
                    // The counter rises only when the whole entry has been written, because a
                    // failure jumps to the catch first.
                    sipMessageLogCount++;
                }
                catch (Exception e)
                {
                    ClTrace.WriteLine(e.Message);
                }
            }
        }


        // retourne le dialog CSTA par son ID unique
        public CSipCSTADialog getSipDialogByCallId(string callId)
        {
            // Linear scan under the dialog lock that returns the first CSTA dialog whose callId
            // matches, or null if none does.
            CSipCSTADialog _sipDialog = null;

            lock (m_sipCstaDialogs)
            {
                foreach (CSipCSTADialog _csipDialog in m_sipCstaDialogs.Values)
                {
                    if (_csipDialog.callId == callId)
                    {
                        _sipDialog = _csipDialog;
                        break;
                    }
                }
            }

            return _sipDialog;
        }

        public CSipCSTADialog getSipRegisterDialogByCallId(string callId)
        {
            // Same scan over the register dialogs. It also locks m_sipCstaDialogs, so both tables
            // are guarded by that one lock.
            CSipCSTADialog _sipDialog = null;

            lock (m_sipCstaDialogs)
            {
                foreach (CSipCSTADialog _csipDialog in m_sipRegisterDialogs.Values)
                {
                    if (_csipDialog.callId == callId)
                    {
                        _sipDialog = _csipDialog;
                        break;
                    }
                }
            }

            return _sipDialog;
        }
        public CSipCSTADialog getSipRegisterDialogBytcpConnection(TcpClient tcpClient)
        {
            // Matches by object reference on networkClient, so only the same TcpClient instance is
            // found, not another client with the same endpoint.
            CSipCSTADialog _sipDialog = null;

            lock (m_sipCstaDialogs)
            {
                foreach (CSipCSTADialog _csipDialog in m_sipRegisterDialogs.Values)
                {
                    if (_csipDialog.networkClient == tcpClient)
                    {
                        _sipDialog = _csipDialog;
                        break;
                    }
                }
            }

            return _sipDialog;

        }

        // retourne le dialog CSTA par device
        public CSipCSTADialog getSipDialogByDevice(string device)
        {
            // First CSTA dialog whose device string equals the argument, or null. If several
            // dialogs share a device, the first one enumerated wins.
            CSipCSTADialog _sipDialog = null;

            lock (m_sipCstaDialogs)
            {
                foreach (CSipCSTADialog _csipDialog in m_sipCstaDialogs.Values)
                {
                    if (_csipDialog.device == device)
                    {
                        _sipDialog = _csipDialog;
                        break;
                    }
                }
            }

            return _sipDialog;

        }

        public CSipCSTADialog getSipRegisterDialogByDevice(string device)
        {
            // Register-table counterpart of getSipDialogByDevice, under the same lock.
            CSipCSTADialog _sipDialog = null;

            lock (m_sipCstaDialogs)
            {
                foreach (CSipCSTADialog _csipDialog in m_sipRegisterDialogs.Values)
                {
                    if (_csipDialog.device == device)
                    {
                        _sipDialog = _csipDialog;
                        break;
                    }
                }
            }

            return _sipDialog;
        }
        public string getDeviceByCallId(string callId)
        {
            // Returns the device of the first CSTA dialog with the given callId, or null when
            // there is none.
            string device = null;

            lock (m_sipCstaDialogs)
            {
                foreach (CSipCSTADialog _csipDialog in m_sipCstaDialogs.Values)
                {
                    if (_csipDialog.callId == callId)
                    {

                        device = _csipDialog.device;
                        break;
                    }
                }
            }

            return device;
        }






        /// <summary>
        /// For CUCM AXL, UA CSTA Ed3, UA CSTA and UA CSTA SIP types, encodes the PDU as XML Ed3,
        /// decodes it as UTF-8 and sends it as a SIP INFO to the device. Other types send nothing
        /// and return the current m_InvokeID unchanged.
        /// </summary>
        public override Int64 SendSipInfoPDU(string device, Object objPdu)
        {
            string bytes = null;
            if ((m_pbxType == EPbxType.CISCO_CUCM_AXL_CSTA_P3) || (m_pbxType == EPbxType.UA_CSTA_ED3) ||
                    (m_pbxType == EPbxType.UA_CSTA) || (m_pbxType == EPbxType.UA_CSTA_SIP))
            {
                ClTrace.WriteLine("---------------------------SENDING SIP MESSAGE for DEVICE---------------------------{0}", device);
                try
                {

                    // The shared encoder keeps its output in Data, so the encode and the read of
                    // Data must stay together.
                    m_xmlEd3Encoder.Encode(objPdu as Unigone.Asn1RT.Type.Asn1Type);
                    byte[] notify = m_xmlEd3Encoder.Data;
                    bytes = Encoding.UTF8.GetString(notify);
                    // Only for UA_CSTA, every comma in the encoded text is replaced by the
                    // sequence quote, colon, quote before sending.
                    if (m_pbxType == EPbxType.UA_CSTA)
                    {
                        bytes = bytes.Replace(",", "\":\"");
                    }
                    // The invoke id returned by SendSipInfo is stored in m_InvokeID and is also
                    // this method's result.
                    m_InvokeID = SendSipInfo(device, bytes);

                }
                catch (Exception e)
                {
                    // On failure, the text so far is dumped under the last invoke id with
                    // direction "0", and -1 is returned so callers can tell a failed send from an
                    // id.
                    WriteSipProviderMessage(ref bytes, m_InvokeID, "0");
                    CLogger.Error(e, true);
                    return -1;
                }
            }


            return m_InvokeID;
        }
        

        /// <summary>
        /// Same encode-and-send path as SendSipInfoPDU, but sent as a SIP INVITE with no comma
        /// rewrite, and only for CUCM AXL, UA CSTA Ed3 and UA CSTA types.
        /// </summary>
        public override Int64  SendSipInvitePDU(string device, Object objPdu)
        {
            string bytes = null;
            if ((m_pbxType == EPbxType.CISCO_CUCM_AXL_CSTA_P3) ||
                    (m_pbxType == EPbxType.UA_CSTA_ED3)
                   || (m_pbxType == EPbxType.UA_CSTA)
                   )
            {
                {
                    ClTrace.WriteLine("---------------------------SENDING SIP MESSAGE for DEVICE---------------------------{0}", device);
                    try
                    {
                        m_xmlEd3Encoder.Encode(objPdu as Unigone.Asn1RT.Type.Asn1Type);
                        byte[] notify = m_xmlEd3Encoder.Data;
                        bytes = Encoding.UTF8.GetString(notify);

                        m_InvokeID = SendSipInvite(device, bytes);

                    }
                    catch (Exception e)
                    {
                        WriteSipProviderMessage(ref bytes, m_InvokeID, "0");
                        CLogger.Error(e, true);
                        return -1;
                    }
                }
            }
            return m_InvokeID;
        }

        /// <summary>
        /// Same as SendSipInvitePDU but sent through SendSipReInvite, for the same three types. It
        /// returns -1 on error and the current m_InvokeID otherwise.
        /// </summary>
        public override Int64  SendSipReInvitePDU(string device, Object objPdu)
        {
            string bytes = null;
            if ((m_pbxType == EPbxType.CISCO_CUCM_AXL_CSTA_P3) ||
                    (m_pbxType == EPbxType.UA_CSTA_ED3)||
                    (m_pbxType == EPbxType.UA_CSTA))
            {
                {
                    ClTrace.WriteLine("---------------------------SENDING SIP MESSAGE for DEVICE---------------------------{0}", device);
                    try
                    {
                        m_xmlEd3Encoder.Encode(objPdu as Unigone.Asn1RT.Type.Asn1Type);
                        byte[] notify = m_xmlEd3Encoder.Data;
                        bytes = Encoding.UTF8.GetString(notify);
                        m_InvokeID = SendSipReInvite(device, bytes);

                    }
                    catch (Exception e)
                    {
                        WriteSipProviderMessage(ref bytes, m_InvokeID, "0");
                        CLogger.Error(e, true);
                        return -1;
                    }
                }
            }

            return m_InvokeID;
        }
    }
}
