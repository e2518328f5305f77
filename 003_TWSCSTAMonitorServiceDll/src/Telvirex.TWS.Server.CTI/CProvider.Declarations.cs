using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Database;
using TWS_Logger;
using Unigone.Asn1RT;
using Unigone.SipAPI.Sip.Message;
using Unigone.SipAPI.Sip.Parser;

namespace Telvirex.TWS.Server.CTI
{
    /// <summary>The link's members that its other slices use and none declares: encoders, SIP dialogs and sessions, traces, the PDU
    /// queue of the PBXs that limit their requests, the link's state, and the starts and stops of the link types that run as a service.</summary>
    public partial class CProvider
    {
        #region SIP dialogs
        /// <summary>The register dialogs of the SIP end points (phones) and the CSTA dialogs, by Call-ID.</summary>
        private ConcurrentDictionary<string, CSipCSTADialog> m_sipRegisterDialogs = new ConcurrentDictionary<string, CSipCSTADialog>();
        private Dictionary<string, CSipCSTADialog> m_sipCstaDialogs = new Dictionary<string, CSipCSTADialog>();
        private SortedList<string, CSipCSTADialog> m_SipDialogList;
        private ConcurrentDictionary<string, CSipCSTADialog> dictDialogList;
        /// <summary>The REGISTER the link refreshes (its CSeq goes up), every m_sipRegisterRefreshPeriod ms (the registration's expiry less 10 s), on the thread m_sipKeepAliveThread.</summary>
        private SIPRequest m_sipRegisterRequest;
        /// <summary>
        /// 150000 ms is 150 s; this is the refresh period until a registration sets it.
        /// </summary>
        private int m_sipRegisterRefreshPeriod = 150000;
        private Thread m_sipKeepAliveThread;
        /// <summary>The GRUU the PBX gave at the registration (X-UnaUserInfo header).</summary>
        private string m_sipGruu;
        /// <summary>The ECMA-323 application session: its id and duration (seconds).</summary>
        private string m_applicationSessionId;
        private int m_applicationSessionDuration;
        private SIPParser m_sipParser;
        private SIPParser m_receiveSipParser = new SIPParser();
        private byte[] m_udpReceiveBuffer;
        #endregion

        #region encoders
        private IEncoder m_berEnc;
        private IEncoder m_berEnc1;
        private BerEncoder m_berEncCstap3;
        private ExtendedXerEncoder m_ExtendedXerEncCstap3XmlEd3;
        private ExtendedXerDecoder m_ExtendedXerDecCstap3XmlEd3;
        private ExtendedXerEncoder m_ExtendedXerEncCstap3XmlEd4;
        private ExtendedXerEncoder m_ExtendedXerEncCstap3XmlEd4Qsig;
        private ExtendedXerEncoder m_ExtendedXerEncCstap3XmlEd5;
        /// <summary>CSTA XML ed3, ed4, ed5 and application session (ed3) encoders.</summary>
        private IEncoder m_xmlEd3Encoder = CSTAp3XMLEd3.CSTAp3XMLEd3Factory.CreateEncoder();
        private IEncoder m_sessionEncoder = CSTAp3XMLEd3.CSTAp3XMLEd3Factory.CreateEncoder();
        #endregion

        #region traces
        /// <summary>SIP traces (UA_CSTA_PARSER_TRACE, STACK_SIP_TRACE) and their counts.</summary>
        private bool bSipParserTrace;
        private bool bStackSipTrace;
        private CParserExceptionTrace sipExceptionTrace;
        private CParserTrace sipParserTrace;
        private CParserExceptionTrace tcpExceptionTrace;
        private CParserTrace tcpParserTrace;
        private readonly object sipMessageLogLock = new object();
        private int sipMessageLogCount;
        private long pduSentCount;
        private FileStream writeBinaryFile;

        private static string sipResponse200OK
        {
            get { return CProviderText.SentLabel; }
        }

        private void release(ref string mess, long invokeId, string dir)
        {
            WriteSipProviderMessage(ref mess, invokeId, dir);
        }

        private void TraceReceiveException(Exception ex, string source)
        {
            CLogger.Error(ex, "({0})->" + source + "->Exception: {1}", m_szId, ex.Message);
        }

        private void TraceExceptionError(Exception ex, string source)
        {
            TraceReceiveException(ex, source);
        }
        #endregion

        #region PDU queue of the PBXs that limit their requests (nbReqProvider a second)
        /// <summary>
        /// requestQueue holds the PDUs waiting to be sent. requestProviderQueue holds the times of
        /// the latest sends and is read only by SendPduThread.
        /// </summary>
        private Queue requestQueue;
        private Queue requestProviderQueue;
        private AutoResetEvent threadSendPduEvt;
        /// <summary>
        /// The most PDUs sent within any one second; read from the PBX-type parameter, with a
        /// default of 20.
        /// </summary>
        private int nbReqProvider;
        private int nReqSend;
        private int intTest;
        #endregion

        #region other PBXs (Freeswitch)
        private bool m_ConnectedStateForOtherPBX;
        #endregion

        /// <summary>Whether the devices send their HTTP commands to the phones themselves through the link (SendHTTPPDU), which only
        /// the Yealink phones' link does; on the others the client application gets them.</summary>
        public bool m_httpDirectRoot
        {
            get { return m_pbxType == EPbxType.PBX_IP_YEALINK; }
        }

        /// <summary>The phones' REST host was stopped (the link shut down, maybe while it was starting): it is not opened again.</summary>
        private bool m_httpHostStopped;

        /// <summary>The key the phone HTTP providers give the link.</summary>
        private object p_providerKey;

        /// <summary>The monitor decodes what the link receives (with the decoder it chose for the PBX type).</summary>
        public CProvider(string id, IDecoder decoder, CPbxLink pbxLink, CDomain domain) : this(id, pbxLink, domain)
        {
        }

        #region link state
        public override bool Connect()
        {
            m_Status = EProviderStatus.eConnecting;
            bool connected = base.Connect();
            // Status is eRunning only when base.Connect succeeded; a failed attempt leaves it at
            // eConnecting, not stopped.
            m_Status = connected ? EProviderStatus.eRunning : EProviderStatus.eConnecting;
            return connected;
        }

        public override void Shutdown()
        {
            // The status is set to eStopped before the base shutdown runs, so code that reads it
            // during the shutdown already sees the link as stopped.
            m_Status = EProviderStatus.eStopped;
            base.Shutdown();
        }

        /// <summary>The link to the PBX is lost (the exception says why): the monitor's reconnect thread restarts it.</summary>
        private void SetProviderStatus(Exception ex, string source)
        {
            m_Connected = false;
            TraceReceiveException(ex, source);
        }
        #endregion

        #region link types that run as a service
        /// <summary>uaCSTA: the phones connect to the link's port; each one's PDUs are read on its own thread.</summary>
        private void Start_UACSTA()
        {
            m_Status = EProviderStatus.eRunning;
            tcpUaCSTAListener = new TcpListener(IPAddress.Any, m_pbxLink.Port);
            tcpUaCSTAListener.Start();
            m_Connected = true;
            new Thread(() =>
            {
                try
                {
                    // The only way out of this loop is a SocketException from AcceptSocket, which
                    // is also what happens once Stop_UACSTA stops the listener.
                    while (true)
                    {
                        myTcpClient client = new myTcpClient(tcpUaCSTAListener.AcceptSocket());
                        // Each accepted phone overwrites localEndPoint, so it holds the local end
                        // point of the most recent connection.
                        localEndPoint = (IPEndPoint)client.Client.LocalEndPoint;
                        // Keyed by the phone's remote end point: a new connection from the same
                        // address and port replaces the earlier entry.
                        m_uaCSTAEndPoint[client.remoteEndPoint()] = client;
                        // Background threads, so neither the readers nor the accept loop keep the
                        // process alive.
                        client.myThread = new Thread(ReceivePduFormEndPoint) { IsBackground = true };
                        client.myThread.Start(client);
                    }
                }
                catch (SocketException ex)
                {
                    TraceReceiveException(ex, "Start_UACSTA");
                }
            }) { IsBackground = true, Name = "uaCSTA " + m_szId }.Start();
        }

        private void Stop_UACSTA()
        {
            m_Connected = false;
            // The null check lets Stop_UACSTA run even when Start_UACSTA never created the
            // listener.
            tcpUaCSTAListener?.Stop();
            m_uaCSTAEndPoint.Clear();
        }

        private void Start_SnomOne()
        {
            Start(() => LoginSnomOne());
        }

        private void Stop_SnomOne()
        {
            base.Stop();
        }

        /// <summary>OpenScape Voice: the application session starts on its own thread once the link is up.</summary>
        private void Start_Osv()
        {
            Start(() => new Thread(LoginSiemensOSV_Thread) { IsBackground = true }.Start());
        }

        private void Stop_Osv()
        {
            base.Stop();
        }

        private void Start_SiemensHipath()
        {
            Start(() => LoginSiemens());
        }
        #endregion
    }
}
