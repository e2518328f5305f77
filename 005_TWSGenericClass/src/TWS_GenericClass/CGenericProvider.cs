using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TWS_Constants;
using TWS_Database;
using TWS_Logger;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>Base of the links to a PBX (CProvider): the PBX link of the database, where the PBX is, the devices monitored
    /// over the link, the audit counters and the events the monitor follows.</summary>
    public class CGenericProvider : IGenericProvider
    {
        /// <summary>The link's name in the logs.</summary>
        public string m_szId;
        public CDomain m_domain;
        public CPbxLink m_pbxLink;
        public string m_sipDomain;
        public EProtocol m_ProtocolType;
        public string remoteIp;
        public int remotePort;
        public int m_SendAudit;
        public int m_RecvAudit;
        public int m_AuditLost;
        /// <summary>Numbers of the devices monitored over the link.</summary>
        public List<string> m_devices = new List<string>();

        /// <summary>A PDU (event or response) came from the PBX.</summary>
        public event ProviderEventHandler ProviderEvent;
        public event RestartEvent m_RestartEvent;
        public event DisconnectedEvent m_DisconnectedEvent;

        public CGenericProvider(string id, CPbxLink pbxLink, CDomain domain)
        {
            m_Id = m_szId = id;
            m_pbxLink = pbxLink;
            m_domain = domain;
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

        public virtual void Login()
        {
        }

        public virtual void DelayedLogin()
        {
        }

        public virtual void Start()
        {
            Login();
        }

        public virtual void Stop()
        {
        }

        public virtual void Restart()
        {
            Start();
        }
    }
}
