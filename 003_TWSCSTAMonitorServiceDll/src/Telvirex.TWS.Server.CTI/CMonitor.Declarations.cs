using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Threading;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Logger;
using Unigone.Asn1RT;

namespace Telvirex.TWS.Server.CTI
{
    /// <summary>The monitor's members that its other slices use and none declares: the requests waiting for the PBX's answer, the
    /// decoders of what the PBX links send, the CSTA associations of the PBX types that ask for one, and the thread that restarts
    /// the lost links.</summary>
    public partial class CMonitor
    {
        /// <summary>The requests sent to the PBXs (CRequestQueue), by invoke id.</summary>
        private readonly Hashtable m_requests = Hashtable.Synchronized(new Hashtable());
        /// <summary>The PDU trace file's lock.</summary>
        private readonly object m_pduTraceLock = new object();
        /// <summary>
        /// At most one reconnect thread runs at a time: StartReconnectThread starts a new one only
        /// when this one is null or no longer alive.
        /// </summary>
        private Thread m_reconnectThread;

        #region decoders (CSTA phase I, II, III and XML ed3, ed4)
        private readonly IDecoder m_xmlEd3Decoder = CSTAp3XMLEd3.CSTAp3XMLEd3Factory.CreateDecoder();
        #endregion

        private void OnProviderEvent(object sender, ProviderEventArgs e)
        {
            // the raw PDU trace (TWS_StartRawPduTrace): each PDU as the PBX sent it, in a file of its own
            if (bRawPduTrace && e.Pdu != null) WriteRawPdu(ref e.Pdu, e.lgPdu);
            // The raw trace is written first, so the file keeps the bytes exactly as received.
            // Only e.lgPdu bytes are written, and only when a PDU is present.
            onProviderDataReceived(sender, e);
        }

        /// <summary>The PBX accepted the link's association: the link is up and its audit counts again.</summary>
        private void SetProviderAssociated(string providerId)
        {
            CGenericProvider provider = genericProvider[providerId] as CGenericProvider;
            if (provider != null)
            {
                // If the id is missing or not a CGenericProvider, nothing changes.
                provider.m_Connected = true;
                // Zeroing both counters makes the audit start afresh from the moment of
                // association.
                provider.m_SendAudit = provider.m_RecvAudit = 0;
            }
        }

        #region system status sent by the PBX
        private void DecodeCSTAp1SystemStatusArgument(string providerId, ref CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
        {
            CSTAp1ProcessSystemStatus(providerId, ref m_pdu);
        }

        private void DecodeCSTAp2SystemStatusArgument(string providerId, ref CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
        {
            CSTAp2ProcessSystemStatus(providerId, ref m_pdu);
        }

        private void DecodeCSTAp3SystemStatusArgument(string providerId, ref CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
        {
            CSTAp3ProcessSystemStatus(providerId, ref m_pdu);
        }
        #endregion

        #region CSTA associations (ACSE)
        public int SendACSEA800CSTAp3(string cpNumber)
        {
            // Bit 2 of CSTAVersion is phase III. The Alcatel 4400 and OXO links set bit 1 (phase
            // II).
            return SendACSE(cpNumber, 2, "SendACSEA800CSTAp3");
        }

        public int SendACSEALCATEL4400(string cpNumber)
        {
            return SendACSE(cpNumber, 1, "SendACSEALCATEL4400");
        }

        public int SendACSEALCATELOXO(string cpNumber)
        {
            return SendACSE(cpNumber, 1, "SendACSEALCATELOXO");
        }

        public int SendACSESIEMENSCSTAp3(string cpNumber)
        {
            return SendACSE(cpNumber, 2, "SendACSESIEMENSCSTAp3");
        }

        /// <summary>Asks the PBX link for the CSTA association (AARQ) with the link's user and password and the CSTA version it
        /// speaks (cstaVersion: the CSTAVersion bit, 1 phase II, 2 phase III), as SendACSEERICSSONSTAp3 does.</summary>
        private int SendACSE(string cpNumber, int cstaVersion, string source)
        {
            try
            {
                ClTrace.WriteLine("[CMonitor::" + source + "] -> cpNumber = {0}", cpNumber);
                // A missing id gives null here, so the next line throws. The catch then returns
                // -1.
                CProvider provider = (CProvider)genericProvider[cpNumber];
                CSTAp3V3.ACSE_1.ACSE_apdu aCSE_apdu = new CSTAp3V3.ACSE_1.ACSE_apdu();
                aCSE_apdu.Aarq.Protocol_version[0] = true;
                aCSE_apdu.Aarq.Application_context_name = new int[5] { 1, 3, 12, 0, 218 };
                // A null username or password becomes an empty field with length byte 0.
                byte[] b1 = Encoding.ASCII.GetBytes(provider.m_pbxLink.Username ?? "");
                byte[] b2 = Encoding.ASCII.GetBytes(provider.m_pbxLink.Password ?? "");
                // Layout is a0, total, 04, userLen, user, 04, pwdLen, pwd. With user "ab" and
                // password "xyz", the array is 11 bytes, b[1] = 9, b[3] = 2, b[6] = 04 and b[7] =
                // 3.
                byte[] b = new byte[6 + b1.Length + b2.Length];
                b[0] = 0xa0;
                // Each length is one byte, and the cast keeps only its low eight bits.
                b[1] = (byte)(4 + b1.Length + b2.Length);
                b[2] = 0x04;
                b[3] = (byte)b1.Length;
                Array.Copy(b1, 0, b, 4, b1.Length);
                b[4 + b1.Length] = 0x04;
                b[5 + b1.Length] = (byte)b2.Length;
                Array.Copy(b2, 0, b, 6 + b1.Length, b2.Length);
                aCSE_apdu.Aarq.Calling_authentication_value.External.Encoding.Single_ASN1_type.SetValue(b);
                aCSE_apdu.Aarq.Sender_acse_requirements[0] = true;

                CSTAp3V3.ACSE_1.Association_information._element_ userinfo = aCSE_apdu.Aarq.User_information.NewElement();
                CSTAp3V3.CSTA_application_context_information_csta3.ACSEUserInformationForCSTA bl = new CSTAp3V3.CSTA_application_context_information_csta3.ACSEUserInformationForCSTA();
                bl.NewDefinition.CSTAVersion[cstaVersion] = true;
                userinfo.Encoding.Single_ASN1_type.SetValue(bl);
                aCSE_apdu.Aarq.User_information.Add(userinfo);

                // This is the same object the other ACSE senders lock, so a send and its trace are
                // not interleaved with theirs.
                lock (provider)
                {
                    provider.SendPDU(aCSE_apdu);
                    PrintPdu(null, aCSE_apdu, "Sending", cpNumber);
                }
            }
            catch (Exception e)
            {
                TraceException(e, source);
                return -1;
            }

            return 0;
        }
        #endregion

        /// <summary>Every audit period (m_AuditTimer ms, 60 s when unset), a lost PBX link (not connected, not stopped) is restarted
        /// by a CRestartProvider, again at each period until it is up; then Restart(id) asks the PBX for the association again.</summary>
        public void StartReconnectThread()
        {
            if (m_reconnectThread != null && m_reconnectThread.IsAlive)
            {
                return;
            }

            m_reconnectThread = new Thread(() =>
            {
                while (m_Status != EServerStatus.Disconnected)
                {
                    // An m_AuditTimer of zero or less falls back to 60000 ms.
                    Thread.Sleep(m_AuditTimer > 0 ? m_AuditTimer : 60000);
                    // The values are copied first, so each pass works on a snapshot of the
                    // providers.
                    foreach (CProvider provider in genericProvider.Values.OfType<CProvider>().ToArray())
                    {
                        try
                        {
                            if (!provider.m_Connected && provider.m_Status != EProviderStatus.eStopped)
                            {
                                // While a link stays down and not stopped, a new restarter is made
                                // at every period.
                                provider.m_restarter = new CRestartProvider(provider);
                                provider.m_restarter.Restart();
                            }
                            else if (provider.m_restarter != null)
                            {
                                // m_restarter is not cleared here, so the association is asked
                                // again at every period while it stays set.
                                Restart(provider.m_Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            // One provider's failure is traced and the pass goes on with the
                            // others. The thread keeps running.
                            TraceException(ex, "ReconnectThread(" + provider.m_Id + ")");
                        }
                    }
                }
            }) { IsBackground = true, Name = "Reconnect " + m_domain?.Name };
            m_reconnectThread.Start();
        }
    }
}
