using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TWS_Constants;
using TWS_Database;
using TWS_Logger;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>Base of the links to a PBX (CProvider): the PBX link of the database, where the PBX is, the devices monitored
    /// over the link, the audit counters and the events the monitor follows.</summary>
    public partial class CGenericProvider : IGenericProvider
    {
        /// <summary>The link's name in the logs.</summary>
        public string m_szId;
        public CDomain m_domain;
        public string m_szDomain;
        public CPbxLink m_pbxLink;
        public EProtocol m_ProtocolType;
        public string remoteIp;
        public int remotePort;
        public int m_SendAudit;
        public int m_RecvAudit;
        public int m_AuditLost;
        /// <summary>Numbers of the devices monitored over the link.</summary>
        public List<string> m_devices = new List<string>();
        /// <summary>Restarts the link once it is lost (null while none runs).</summary>
        public CRestartProvider m_restarter;
        /// <summary>The PBX's TCP link (s is its socket) and, for the links over UDP, the UDP client.</summary>
        public TcpClient tcpClient;
        public Socket s;
        public UdpClient udpClient;
        /// <summary>Listens to the uaCSTA clients (phones) of the links the PBX's phones connect to; its clients by remote end point.</summary>
        public TcpListener tcpUaCSTAListener;
        public Hashtable m_uaCSTAEndPoint = new Hashtable();
        public IPEndPoint localEndPoint;
        /// <summary>The frame being sent: m_bwOut writes into m_msOut, whose buffer is m_PduOut.</summary>
        public byte[] m_PduOut;
        public MemoryStream m_msOut;
        public BinaryWriter m_bwOut;
        /// <summary>The thread that reads the PDUs the PBX sends (ReceivePdu).</summary>
        public Thread oThRead;
        public int m_DeconnexionNumber;
        /// <summary>Raw PDUs received are written to writeBinaryTrace when bBinaryPduTrace is set.</summary>
        public bool bBinaryPduTrace;
        public BinaryWriter writeBinaryTrace;

        /// <summary>A PDU (event or response) came from the PBX.</summary>
        public event ProviderEventHandler ProviderEvent;
        public event RestartEvent m_RestartEvent;
        public event DisconnectedEvent m_DisconnectedEvent;

        public CGenericProvider(string id, CPbxLink pbxLink, CDomain domain)
        {
            m_Id = m_szId = id;
            m_pbxLink = pbxLink;
            m_domain = domain;
            m_szDomain = domain?.Name;
            m_PduOut = new byte[65536];
            m_msOut = new MemoryStream(m_PduOut);
            m_bwOut = new BinaryWriter(m_msOut);
            remoteIp = pbxLink.Ip;
            remotePort = pbxLink.Port;
            endPoint = ToEndPoint(pbxLink.Ip, pbxLink.Port);
        }

        /// <summary>The PBX link's guid (the monitor's key of the link).</summary>
        public string m_Id { get; set; }
        public EPbxType m_pbxType { get; set; }
        public string m_PbxVersion { get; set; }
        public EProcoleSubType m_ProtocolSubType { get; set; }
        /// <summary>Where the PBX is (null when its address cannot be found).</summary>
        public IPEndPoint endPoint { get; set; }
        public string m_sipDomain { get; set; }
        /// <summary>Whether the link to the PBX is up.</summary>
        public bool m_Connected { get; set; }
        /// <summary>How many devices the link may monitor, and how many it monitors.</summary>
        public int m_maxDevices { get; set; } = ushort.MaxValue;
        public int m_curDevices
        {
            get { return m_devices.Count; }
        }

        private static IPEndPoint ToEndPoint(string host, int port)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(host))
                {
                    return null;
                }

                IPAddress address;
                if (!IPAddress.TryParse(host, out address))
                {
                    address = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                }

                return address == null ? null : new IPEndPoint(address, port);
            }
            catch (SocketException ex)
            {
                CLogger.Warn("PBX link {0}: {1}", host, ex.Message);
                return null;
            }
        }

        /// <summary>Raises ProviderEvent: a PDU came from the PBX.</summary>
        public void OnEvent(ProviderEventArgs e)
        {
            ProviderEvent?.Invoke(this, e);
        }

        public void AddDevice(string szDevice)
        {
            lock (m_devices)
            {
                if (!m_devices.Contains(szDevice))
                {
                    m_devices.Add(szDevice);
                }
            }
        }

        /// <summary>Whether the PDU's key names this link.</summary>
        public virtual bool IsMyProvider(object providerKey)
        {
            return Equals(providerKey, m_Id);
        }

        public virtual long getNextInvId()
        {
            return 0;
        }

        /// <summary>Sends a PDU to the PBX; the invoke id, -1 when not sent (the base has no link).</summary>
        public virtual long SendPDU(object objPdu)
        {
            return -1;
        }

        #region what a link type sends, each returning the invoke id (-1: the base has no link)

        public virtual long SendPDU(byte[] pduEnc)
        {
            return -1;
        }

        public virtual long SendPDUFromLCS(object objPdu)
        {
            return -1;
        }

        public virtual long SendAdminPDU(object objPdu)
        {
            return -1;
        }

        public virtual long SendXmlEd3PDU(object objPdu)
        {
            return -1;
        }

        public virtual long SendXmlEd4PDU(object objPdu)
        {
            return -1;
        }

        public virtual long SendXmlEd5PDU(object objPdu)
        {
            return -1;
        }

        public virtual long TranslateAndSendPDU(object objPdu)
        {
            return -1;
        }

        public virtual long SendHTTPPDU(string device, object objPdu, string user, string password)
        {
            return -1;
        }

        public virtual long SendSipInfoPDU(string device, object objPdu)
        {
            return -1;
        }

        public virtual long SendSipInvitePDU(string device, object objPdu)
        {
            return -1;
        }

        public virtual long SendSipReInvitePDU(string device, object objPdu)
        {
            return -1;
        }

        public virtual long OpenSipSession(string device, object objPdu)
        {
            return -1;
        }

        public virtual long OpenSipSessionToEndPoint(string device, object objPdu, IPEndPoint endPoint)
        {
            return -1;
        }

        public virtual long CloseSipSession(string device, object objPdu)
        {
            return -1;
        }

        /// <summary>Reads the PDUs the PBX sends (a link type reads its own transport).</summary>
        public virtual void ReceivePdu()
        {
        }

        public virtual void ReceivePduFormEndPoint(object _tcpClient)
        {
        }

        #endregion

        public virtual void Login()
        {
        }

        public virtual void DelayedLogin()
        {
        }

        public virtual void Start()
        {
            Start(Login);
        }

        /// <summary>Opens the TCP link to the PBX, logs in with the link type's login and reads what the PBX sends on its own thread.</summary>
        protected void Start(Action login)
        {
            if (Connect())
            {
                login();
                oThRead = new Thread(ReceivePdu) { IsBackground = true, Name = "ReceivePdu " + m_szId };
                oThRead.Start();
            }
        }

        /// <summary>Opens the TCP link to the PBX (endPoint); false when the PBX cannot be reached.</summary>
        public virtual bool Connect()
        {
            try
            {
                tcpClient = new TcpClient();
                tcpClient.Connect(endPoint);
                s = tcpClient.Client;
                localEndPoint = (IPEndPoint)s.LocalEndPoint;
                m_Connected = true;
            }
            catch (Exception ex) when (ex is SocketException || ex is ArgumentNullException)
            {
                CLogger.Warn("PBX link {0} ({1}): {2}", m_szId, endPoint, ex.Message);
                tcpClient?.Close();
                tcpClient = null;
                s = null;
                m_Connected = false;
            }

            return m_Connected;
        }

        /// <summary>Closes the link to the PBX; its reading thread ends.</summary>
        public virtual void Stop()
        {
            m_Connected = false;
            tcpClient?.Close();
            udpClient?.Close();
            tcpClient = null;
            udpClient = null;
            s = null;
        }

        /// <summary>The link stops for good (its monitor removes it or shuts down).</summary>
        public virtual void Shutdown()
        {
            m_restarter?.Shutdown();
            lock (this) Stop(); // not under a restart's Connect
        }

        public virtual void Restart()
        {
            Start();
        }
    }
}
