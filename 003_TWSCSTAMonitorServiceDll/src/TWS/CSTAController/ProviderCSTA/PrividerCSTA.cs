/*
 * Frames outgoing CSTA PDUs for a PBX link and reads incoming ones back off it, using a wire
 * format chosen by m_pbxType. The send methods share one output buffer (m_msOut, written through
 * m_bwOut and sent from m_PduOut) and the counters pduSentCount and m_InvokeID. The XML methods
 * encode an ASN.1 object to UTF-8 bytes before handing it to a send path. ReceivePdu runs as the
 * reading thread: it loops until the status becomes eStopped, uses Receive to pull exact byte
 * counts for length-prefixed formats or a SIP parser for SIP links, and raises each PDU through
 * OnEvent or OnReceiveSipMessage. Socket failures feed SetProviderStatus, and both the send path
 * and the end of the reading thread may start a CRestartProvider, which is created only while
 * m_restarter is null.
 */
using System.IO;
using System;
using System.Threading;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Telvirex.TWS.GenericClass;
using TWS_Logger;

namespace Telvirex.TWS.Server.CTI
{
    using System;
    using System.Diagnostics;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.ExceptionServices;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using System.Linq;
    using System.Xml;
    using Unigone.Asn1RT;
    using Unigone.Asn1RT.Type;
    using Unigone.SipAPI;
    using Unigone.SipAPI.Sip.Address;
    using Unigone.SipAPI.Sip.Header;
    using Unigone.SipAPI.Sip.Message;
    using Unigone.SipAPI.Sip.Parser;

    public partial class CProvider : CGenericProvider, IGenericProvider, IProvider
    {
        #region function

        #region IProvider Membres

        /// <summary>
        /// Writes one PDU to the PBX socket s with the framing for m_pbxType and returns m_InvokeID
        /// - 1, which for the TSAPI-style framing is the invoke ID just placed in the header. It
        /// returns 0 without sending when the socket is missing or closed, or when the provider is
        /// neither eRunning nor eConnecting, and -1 after any exception.
        /// </summary>
        public long SendPDUToPbx(byte[] pduEnc)
        {
            try
            {
                // Counted before the checks below, so calls that return 0 without sending are
                // still counted.
                pduSentCount++;

                if (this.s == null) return 0;
                if (!this.s.Connected) return 0;
                if (m_Status != TWS_Constants.EProviderStatus.eRunning &&
                    m_Status != TWS_Constants.EProviderStatus.eConnecting)
                {
                    TWS_Logger.ClTrace.WriteLine("SendPDU providerStatus is {0}", m_Status);
                    return 0;
                }
                // Each frame is built from the start of the shared output stream; the send calls
                // read the same byte count from m_PduOut, so that buffer must hold what m_bwOut
                // has just written from position 0.
                m_msOut.Position = 0;
                if (m_pbxType == TWS_Constants.EPbxType.ePbxAvaya ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxSiemens ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxAastra ||
                    m_pbxType == TWS_Constants.EPbxType.BROADSOFT ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxApenas ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxApenas35x ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxApenasHard ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxApenasHardGZO ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxNOE ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxAsterisk ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxNetsize ||
                    m_pbxType == TWS_Constants.EPbxType.EPbxType_INNOVAPHONE || m_pbxType == TWS_Constants.EPbxType.EPbxType_CISCO_MCC ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxMejos || m_pbxType == TWS_Constants.EPbxType.ERICSSON
                    )
                {
                    // Two-byte big-endian length, then the PDU: a 300-byte PDU goes out as 0x01
                    // 0x2C followed by its 300 bytes, 302 bytes in all, which ReceivePdu reads
                    // back as 44 + 256 * 1.
                    var shTemp = IPAddress.HostToNetworkOrder((Int16)pduEnc.Length);
                    this.m_bwOut.Write(shTemp);
                    this.m_bwOut.Write(pduEnc, 0, pduEnc.Length);
                    s.Send(m_PduOut, pduEnc.Length + 2, SocketFlags.None);
                }
                else if (m_pbxType == TWS_Constants.EPbxType.ePbxAlcatelVoIP)
                {
                    // Fixed bytes 0x20 and 0x03, then a one-byte length, so a PDU in this format
                    // can only announce a length up to 255; ReceivePdu takes the size from this
                    // third byte.
                    this.m_bwOut.Write((Byte)'\x20');
                    this.m_bwOut.Write((Byte)'\x03');
                    this.m_bwOut.Write((Byte)pduEnc.Length);
                    this.m_bwOut.Write(pduEnc, 0, pduEnc.Length);
                    s.Send(m_PduOut, pduEnc.Length + 3, SocketFlags.None);
                }
                else if (m_pbxType == TWS_Constants.EPbxType.ePbxAlcatel)
                {
                    // Subtracting 32768 from a length under 32768 sets bit 15 of the 16-bit value:
                    // 100 becomes 0x8064 and is sent as 0x26 0x80 0x64 followed by the body, and
                    // ReceivePdu subtracts 32768 again to get 100 back.
                    Int16 sh = (Int16)pduEnc.Length;
                    sh = (Int16)(sh - 32768);   // Inverse the most most significant bit.
                    sh = IPAddress.HostToNetworkOrder(sh);

                    this.m_bwOut.Write((Byte)'\x26');
                    this.m_bwOut.Write((Int16)sh);
                    this.m_bwOut.Write(pduEnc, 0, pduEnc.Length);
                    s.Send(m_PduOut, pduEnc.Length + 3, SocketFlags.None);
                }
                else if (m_pbxType == TWS_Constants.EPbxType.eCSTATSAPI ||
                  m_pbxType == TWS_Constants.EPbxType.eCSTAXmlTSAPI ||
                  m_pbxType == TWS_Constants.EPbxType.eCSTAXmlCorba ||
                  m_pbxType == TWS_Constants.EPbxType.eESL3Asterisk)
                {
                    // The ID goes into a four-character ASCII field, so it wraps from 10000 back
                    // to 1 before formatting; 42 is written as "0042".
                    if (m_InvokeID > 9999)
                        m_InvokeID = 1;
                    string appIDSTr = m_InvokeID.ToString("D4");
                    byte[] appIDbytes = Encoding.ASCII.GetBytes(appIDSTr);

                    m_msOut.Position = 0;
                    this.m_bwOut.Write((Byte)0x00);  // First V1 for TServer 
                    this.m_bwOut.Write((Byte)0x00);  // second V1 for TServer 

                    // The 8-byte header is two zero bytes, a big-endian length that counts the
                    // header itself, and the four ASCII ID digits: a 100-byte PDU gets length 108
                    // (0x00 0x6C), and 108 bytes are sent.
                    Int16 pduLength = IPAddress.HostToNetworkOrder((Int16)(pduEnc.Length + 8));
                    this.m_bwOut.Write((Int16)pduLength);

                    this.m_bwOut.Write(appIDbytes, 0, appIDbytes.Length);

                    this.m_bwOut.Write(pduEnc, 0, pduEnc.Length);

                    s.Send(m_PduOut, pduEnc.Length + 8, SocketFlags.None);
                    // Incremented after the send, so the return value m_InvokeID - 1 is the ID
                    // just used.
                    m_InvokeID++;
                }
                else if (m_pbxType == TWS_Constants.EPbxType.eCSTASipCisco ||
                         m_pbxType == TWS_Constants.EPbxType.eCSTASipCiscoNet ||
                         m_pbxType == TWS_Constants.EPbxType.eCSTA3GPP ||
                         m_pbxType == TWS_Constants.EPbxType.eCSTANetwork ||
                         m_pbxType == TWS_Constants.EPbxType.eCSTATSAPI ||
                         m_pbxType == TWS_Constants.EPbxType.eCSTAXmlCorba ||
                         m_pbxType == TWS_Constants.EPbxType.eESL3Asterisk)
                {
                    // eCSTATSAPI, eCSTAXmlCorba and eESL3Asterisk are taken by the branch above,
                    // so only the SIP and network types reach this one; their PDU is sent as is,
                    // with no prefix.
                    s.Send(pduEnc, pduEnc.Length, SocketFlags.None);
                }
                return m_InvokeID - 1;
            }
            catch (System.Net.Sockets.SocketException soex)
            {
                try
                {
                    // Only one restarter is started; if m_restarter is already set, a failing send
                    // only updates the provider status.
                    if (m_restarter == null)
                    {
                        m_restarter = new CRestartProvider(this);
                        m_restarter.Restart();
                    }
                    SetProviderStatus(soex, "CProvider::SendSipMessage");
                }
                catch (Exception e0)
                {
                    TWS_Logger.CLogger.Error(e0, "CProvider::SendPDUToPbx - Could not create or/and use CRestartProvider class instance in {m_Id} ", m_Id);
                }
                // -1 tells the caller the send failed, as opposed to the 0 returned when the link
                // was not ready.
                return -1;
            }
            catch (Exception ex)
            {
                TWS_Logger.CLogger.Error(ex, true);
                return -1;
            }
        }
        /// <summary>
        /// Response variant of SendPDUToPbx with the same checks and framing, except that the
        /// TSAPI-style header carries the caller's invID instead of m_InvokeID, and a socket error
        /// disconnects the socket rather than starting a restarter. Return values follow
        /// SendPDUToPbx, including m_InvokeID - 1 rather than invID.
        /// </summary>
        public long SendRespPDUToPbx(long invID, byte[] pduEnc)
        {
            try
            {
                pduSentCount++;

                if (this.s == null) return 0;
                if (!this.s.Connected) return 0;
                if (m_Status != TWS_Constants.EProviderStatus.eRunning &&
                      m_Status != TWS_Constants.EProviderStatus.eConnecting)
                {
                    TWS_Logger.ClTrace.WriteLine("SendPDU providerStatus is {0}", m_Status);
                    return 0;
                }
                m_msOut.Position = 0;
                // Unlike SendPDUToPbx, this list leaves out BROADSOFT, EPbxType_INNOVAPHONE,
                // EPbxType_CISCO_MCC and ERICSSON; for those types no branch here matches and
                // nothing is written to the socket.
                if (m_pbxType == TWS_Constants.EPbxType.ePbxAvaya ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxSiemens ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxAastra ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxApenas ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxApenas35x ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxApenasHard ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxApenasHardGZO ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxNOE ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxAsterisk ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxNetsize ||
                    m_pbxType == TWS_Constants.EPbxType.ePbxMejos
                    )
                {
                    var shTemp = IPAddress.HostToNetworkOrder((Int16)pduEnc.Length);
                    this.m_bwOut.Write(shTemp);
                    this.m_bwOut.Write(pduEnc, 0, pduEnc.Length);
                    s.Send(m_PduOut, pduEnc.Length + 2, SocketFlags.None);
                }
                else if (m_pbxType == TWS_Constants.EPbxType.ePbxAlcatelVoIP)
                {
                    this.m_bwOut.Write((Byte)'\x20');
                    this.m_bwOut.Write((Byte)'\x03');
                    this.m_bwOut.Write((Byte)pduEnc.Length);
                    this.m_bwOut.Write(pduEnc, 0, pduEnc.Length);
                    s.Send(m_PduOut, pduEnc.Length + 3, SocketFlags.None);
                }
                else if (m_pbxType == TWS_Constants.EPbxType.ePbxAlcatel)
                {
                    Int16 sh = (Int16)pduEnc.Length;
                    sh = (Int16)(sh - 32768);   // Inverse the most most significant bit.
                    sh = IPAddress.HostToNetworkOrder(sh);

                    this.m_bwOut.Write((Byte)'\x26');
                    this.m_bwOut.Write((Int16)sh);
                    this.m_bwOut.Write(pduEnc, 0, pduEnc.Length);
                    s.Send(m_PduOut, pduEnc.Length + 3, SocketFlags.None);
                }
                else if (m_pbxType == TWS_Constants.EPbxType.eCSTATSAPI ||
                  m_pbxType == TWS_Constants.EPbxType.eCSTAXmlTSAPI ||
                  m_pbxType == TWS_Constants.EPbxType.eCSTAXmlCorba ||
                  m_pbxType == TWS_Constants.EPbxType.eESL3Asterisk)
                {
                    // invID must lie between 0 and 9999 so that "D4" yields exactly the four bytes
                    // the 8-byte header counts; there is no wrap here as in SendPDUToPbx.
                    string appIDSTr = invID.ToString("D4");
                    byte[] appIDbytes = Encoding.ASCII.GetBytes(appIDSTr);

                    m_msOut.Position = 0;
                    this.m_bwOut.Write((Byte)0x00);  // First V1 for TServer 
                    this.m_bwOut.Write((Byte)0x00);  // second V1 for TServer 

                    // The two bytes are written one by one. On a little-endian host the swapped
                    // value's low byte is the high byte of the length, so the result is the same
                    // big-endian length that SendPDUToPbx writes as an Int16.
                    Int16 sval = (Int16)(pduEnc.Length + 8);
                    sval = System.Net.IPAddress.HostToNetworkOrder(sval);
                    this.m_bwOut.Write((Byte)(sval));
                    this.m_bwOut.Write((Byte)(sval >> 8));

                    this.m_bwOut.Write(appIDbytes, 0, appIDbytes.Length);

                    this.m_bwOut.Write(pduEnc, 0, pduEnc.Length);

                    s.Send(m_PduOut, pduEnc.Length + 8, SocketFlags.None);
                    // m_InvokeID still advances even though the header carried invID.
                    m_InvokeID++;
                }
                else if (m_pbxType == TWS_Constants.EPbxType.eCSTASipCisco ||
                         m_pbxType == TWS_Constants.EPbxType.eCSTASipCiscoNet ||
                         m_pbxType == TWS_Constants.EPbxType.eCSTA3GPP ||
                         m_pbxType == TWS_Constants.EPbxType.eCSTANetwork ||
                         m_pbxType == TWS_Constants.EPbxType.eCSTATSAPI ||
                         m_pbxType == TWS_Constants.EPbxType.eCSTAXmlCorba ||
                         m_pbxType == TWS_Constants.EPbxType.eESL3Asterisk)
                {
                    s.Send(pduEnc, pduEnc.Length, SocketFlags.None);
                }
                return m_InvokeID - 1;
            }
            catch (System.Net.Sockets.SocketException soex)
            {
                try
                {
                    // Disconnect(true) leaves the socket reusable for a later connect; the status
                    // update follows it.
                    s.Disconnect(true);
                    SetProviderStatus(soex, "CProvider::SendSipMessage");
                }
                catch (Exception e0)
                {
                    TWS_Logger.CLogger.Error(e0, "CProvider::SendRespPDUToPbx - Could not create or/and use CRestartProvider class instance in {m_Id} ", m_Id);
                }
                return -1;
            }
            catch (Exception ex)
            {
                TWS_Logger.CLogger.Error(ex, true);
                return -1;
            }
        }
        /// <summary>
        /// Sends a PDU straight to a device rather than to the PBX: a TcpClient gets it on its
        /// socket, and an IPEndPoint gets a UDP datagram through udpClient. Returns the PDU length
        /// on success, 0 when the provider is neither eRunning nor eConnecting, and -1 after an
        /// exception. A networkConnection of any other kind sends nothing yet still returns the
        /// length.
        /// </summary>
        public long SendPDUToDevice(byte[] pduEnc, object networkConnection)
        {
            try
            {
                // Used only for the trace line; stays null for a connection of any other type.
                string rAdress = null;
                if (networkConnection is TcpClient)
                {
                    rAdress = (networkConnection as TcpClient).Client.RemoteEndPoint.ToString();
                }
                else if (networkConnection is IPEndPoint)
                {
                    rAdress = (networkConnection as IPEndPoint).ToString();
                }
                TWS_Logger.ClTrace.WriteLine(" Send To : {0}", rAdress);
                pduSentCount++;
                if (m_Status != TWS_Constants.EProviderStatus.eRunning &&
                      m_Status != TWS_Constants.EProviderStatus.eConnecting)
                {
                    TWS_Logger.ClTrace.WriteLine("SendPDU providerStatus is {0}", m_Status);
                    return 0;
                }

                if (networkConnection is TcpClient)
                {
                    (networkConnection as TcpClient).Client.Send(pduEnc);
                }
                else if (networkConnection is IPEndPoint)
                {
                    udpClient.Send(pduEnc, pduEnc.Length, networkConnection as IPEndPoint);
                }
                // The returned count is the PDU length, not a byte count reported by the socket.
                return pduEnc.Length;
            }
            catch (Exception ex)
            {
                TWS_Logger.CLogger.Error(ex, true);
                TWS_Logger.ClTrace.WriteLine("Send to target {0} failed",
                  (networkConnection as TcpClient)?.Client?.RemoteEndPoint?.ToString() ?? Convert.ToString(networkConnection));
                return -1;
            }
        }
        #endregion

        #endregion


        #region Xml management for Ecma V3 monitor
        /// <summary>
        /// Encodes the ASN.1 object with the Edition 3 XML encoder, whose Data holds the result,
        /// and passes the bytes to SendPDU. objPdu must be an Asn1Type; the "as" cast gives null
        /// for any other object.
        /// </summary>
        public override long SendXmlEd3PDU(Object objPdu)
        {
            m_xmlEd3Encoder.Encode(objPdu as Asn1Type);

            byte[] tabByte = m_xmlEd3Encoder.Data;
            // The bytes are decoded to a string and encoded again as UTF-8, so the PDU sent is the
            // UTF-8 form of the encoder's output.
            string dataStr = System.Text.Encoding.UTF8.GetString(tabByte);
            Byte[] data1 = new System.Text.UTF8Encoding().GetBytes(dataStr);

            return this.SendPDU(data1);
        }
        /// <summary>
        /// Same encoding as SendXmlEd3PDU, but routed to SendRespPDUToPbx so the reply carries the
        /// caller's invokeID in its header.
        /// </summary>
        public long SendRespXmlEd3PDU(long invokeID, Object objPdu)
        {
            m_xmlEd3Encoder.Encode(objPdu as Asn1Type);

            byte[] tabByte = m_xmlEd3Encoder.Data;
            string dataStr = System.Text.Encoding.UTF8.GetString(tabByte);
            Byte[] data1 = new System.Text.UTF8Encoding().GetBytes(dataStr);

            return this.SendRespPDUToPbx(invokeID, data1);
        }
        /// <summary>
        /// Edition 5 counterpart of SendXmlEd3PDU, using its own encoder field.
        /// </summary>
        public override long SendXmlEd5PDU(Object objPdu)
        {
            m_ExtendedXerEncCstap3XmlEd5.Encode(objPdu as Asn1Type);

            byte[] tabByte = m_ExtendedXerEncCstap3XmlEd5.Data;
            string dataStr = System.Text.Encoding.UTF8.GetString(tabByte);
            Byte[] data1 = new System.Text.UTF8Encoding().GetBytes(dataStr);

            return this.SendPDU(data1);
        }
        public override long SendXmlEd4PDU(Object objPdu)
        {
            m_ExtendedXerEncCstap3XmlEd4.Encode(objPdu as Asn1Type);
            byte[] tabByte = m_ExtendedXerEncCstap3XmlEd4.Data;
            string dataStr = System.Text.Encoding.UTF8.GetString(tabByte);

            // Only the Edition 4 path prefixes an XML declaration before the payload is re-encoded
            // and sent.
            dataStr = "<?xml version='1.0' encoding='UTF-8'?>" + dataStr;
            Byte[] data1 = new System.Text.UTF8Encoding().GetBytes(dataStr);

            return this.SendPDU(data1);
        }
        #endregion

        /// <summary>
        /// Blocks until exactly size bytes have been stored in buffer starting at offset, issuing
        /// as many socket reads as needed, since one Receive can return fewer bytes than asked. A
        /// read of 0 bytes means the peer closed the connection, and the loop ends with a
        /// SocketException.
        /// </summary>
        public void Receive(Socket socket, byte[] buffer, int offset, int size)
        {
            int receivedBytes = 0;
            do
            {
                try
                {
                    // Each read continues where the previous one stopped: with size 100 and 60
                    // bytes already in, the next call asks for 40 bytes at offset + 60.
                    int read = socket.Receive(buffer, offset + receivedBytes,
                      size - receivedBytes, SocketFlags.None);
                    receivedBytes += read;
                    if (receivedBytes < size)
                    {
                        TWS_Logger.ClTrace.WriteLine("CProvider::ReceivePdu: {0} - Fragmented datagram offset ({1}) difference of size({2})",
                          m_domain.Name, receivedBytes, size);
                    }
                    else
                    {
                        TWS_Logger.ClTrace.WriteLine("CProvider::ReceivePdu: {0} - No Fragmented datagram offset ({1})== size({2})",
                          m_domain.Name, receivedBytes, size);
                    }
                    // Checked after the trace lines, so a closed connection is still logged as
                    // fragmented before the exception.
                    if (read == 0)
                    {
                        // Raising a SocketException with code 10058 lets ReceivePdu's socket
                        // handler treat a closed peer the same as any other socket failure.
                        throw new SocketException(10058);
                    }
                }
                catch (SocketException ex)
                {
                    throw ex;
                }
            } while (receivedBytes < size);
        }

        //
        //Thread Method
        //
        public override void ReceivePdu()
        {
            // Runs on the reading thread oThRead until the status becomes eStopped or a read
            // fails. Each pass reads one PDU in the framing for m_pbxType and hands it to OnEvent
            // as ProviderEventArgs or to OnReceiveSipMessage. tempBuf is sized for the largest
            // header, the 8-byte TSAPI-style one.
            byte[] tempBuf = new byte[8];
            System.Net.Sockets.NetworkStream stream = null;
            // The stream is used only by the SIP-over-TCP branches, which parse directly from it;
            // it is null when tcpClient is null.
            try { stream = tcpClient?.GetStream(); }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException) { return; } // a restart closed the link before its reading thread began
            // For UDP links a buffer is allocated up front, though the UCM80 branch replaces it
            // with the array returned by each receive.
            if (udpClient != null)
                m_udpReceiveBuffer = new byte[8192];
            TWS_Logger.ClTrace.WriteLine("CProvider::ReceivePdu: {0} -  Wait receive datagram", m_Status);
            while (m_Status != TWS_Constants.EProviderStatus.eStopped)
            {
                if (s == null) return;
                // UCM80 runs over UDP, so the TCP socket's Connected flag does not end the loop
                // for it.
                if (!s.Connected && m_pbxType != TWS_Constants.EPbxType.eCSTAUCM80)
                {
                    TWS_Logger.ClTrace.WriteLine("CProvider::ReceivePdu: {0} - readable is false, exit");
                    break;
                }
                try
                {
                    //D000: Parse and analyse each PDU for each PbxType
                    #region PBX pdu read methode

                    if (m_pbxType == TWS_Constants.EPbxType.ePbxAvaya ||
                        m_pbxType == TWS_Constants.EPbxType.ePbxSiemens ||
                        m_pbxType == TWS_Constants.EPbxType.ePbxAastra ||
                        m_pbxType == TWS_Constants.EPbxType.BROADSOFT ||
                        m_pbxType == TWS_Constants.EPbxType.ePbxApenas ||
                        m_pbxType == TWS_Constants.EPbxType.ePbxApenas35x ||
                        m_pbxType == TWS_Constants.EPbxType.ePbxApenasHard ||
                        m_pbxType == TWS_Constants.EPbxType.ePbxApenasHardGZO ||
                        m_pbxType == TWS_Constants.EPbxType.ePbxNOE ||
                        m_pbxType == TWS_Constants.EPbxType.ePbxAsterisk ||
                        m_pbxType == TWS_Constants.EPbxType.ePbxNetsize ||
                        m_pbxType == TWS_Constants.EPbxType.EPbxType_INNOVAPHONE || m_pbxType == TWS_Constants.EPbxType.EPbxType_CISCO_MCC ||
                        m_pbxType == TWS_Constants.EPbxType.ePbxMejos || m_pbxType == TWS_Constants.EPbxType.ERICSSON
                        )
                    {
                        //Read pdu size on 2 octets
                        Receive(s, tempBuf, 0, 2);

                        // The two-byte big-endian length is read as unsigned, so values up to
                        // 65535 are accepted; a size of 0 raises an event with an empty buffer
                        // without reading further.
                        int size = tempBuf[1] + 256 * tempBuf[0];
                        //Read Pdu in socket
                        byte[] buf = new byte[size];
                        if (size > 0)
                            Receive(s, buf, 0, size);

                        // The raw trace gets the two-byte prefix followed by the body, frame by
                        // frame; only this branch writes it.
                        if (bBinaryPduTrace == true)
                        {
                            //D001 store raw pdu data
                            writeBinaryTrace.Write(tempBuf, 0, 2);
                            writeBinaryTrace.Write(buf, 0, size);
                        }

                        ProviderEventArgs ev = new ProviderEventArgs(m_Id,
                          m_pbxType, m_pbxLink.Ip, buf, size);
                        OnEvent(ev);
                    }
                    else if ((m_pbxType == TWS_Constants.EPbxType.ePbxAlcatelVoIP))
                    {
                        //Read pdu size on 3 octets
                        Receive(s, tempBuf, 0, 3);

                        // Only the third header byte carries the length; the first two are not
                        // checked.
                        int size = tempBuf[2];
                        //Read Pdu in socket
                        byte[] buf = new byte[size];

                        Receive(s, buf, 0, size);

                        ProviderEventArgs ev = new ProviderEventArgs(m_Id,
                          m_pbxType, m_pbxLink.Ip, buf, size);
                        OnEvent(ev);
                    }
                    else if ((m_pbxType == TWS_Constants.EPbxType.ePbxAlcatel))
                    {
                        //Read pdu size on 3 octets
                        Receive(s, tempBuf, 0, 3);

                        int size = tempBuf[2] + 256 * tempBuf[1];
                        // Undoes the high bit set on send: bytes 0x80 0x64 give 32868 - 32768 =
                        // 100. A header with bit 15 clear gives a negative size, which is rejected
                        // before any allocation.
                        size = (size - 32768); // For WCRI 1.8//D00a Need to invert the MSB
                        if (size < 0)
                            throw new InvalidDataException(string.Format("Invalid PDU length {0}", size));

                        //Read Pdu in socket
                        byte[] buf = new byte[size];
                        Receive(s, buf, 0, size);

                        ProviderEventArgs ev = new ProviderEventArgs(m_Id,
                          m_pbxType, m_pbxLink.Ip, buf, size);
                        OnEvent(ev);
                    }
                        #endregion
                    #region CSTA pdu read methode
                    else if (m_pbxType == TWS_Constants.EPbxType.eCSTATSAPI ||
                        m_pbxType == TWS_Constants.EPbxType.eCSTAXmlTSAPI ||
                        m_pbxType == TWS_Constants.EPbxType.eCSTAXmlCorba ||
                        m_pbxType == TWS_Constants.EPbxType.eESL3Asterisk)
                    {
                        Receive(s, tempBuf, 0, 8);

                        //Read pdu size on 2 octets
                        int size = tempBuf[2] * 256 + tempBuf[3] - 8;
                        // A total length below 8 cannot cover its own header, so it is rejected
                        // before allocating; the message reports the length as received.
                        if (size < 0)
                            throw new InvalidDataException(string.Format("Invalid PDU length {0}", size + 8));

                        //Read Pdu in socket
                        byte[] buf = new byte[size];
                        Receive(s, buf, 0, size);

                        // Bytes 4 to 7 are the four ASCII digits of the invoke ID, so "0042" gives
                        // 42. Convert.ToInt32 throws on non-digit text, which the generic handler
                        // below turns into a status update and loop exit.
                        string appIDstr = System.Text.Encoding.ASCII.GetString(tempBuf, 4, 4);
                        int appID = 0;
                        if (m_pbxType == TWS_Constants.EPbxType.eCSTATSAPI ||
                                    m_pbxType == TWS_Constants.EPbxType.eCSTAXmlTSAPI ||
                                    m_pbxType == TWS_Constants.EPbxType.eCSTAXmlCorba ||
                                    m_pbxType == TWS_Constants.EPbxType.eESL3Asterisk)
                        {
                            appID = Convert.ToInt32(appIDstr);
                        }
                        else
                            appID = BitConverter.ToInt32(tempBuf, 4);

                        ProviderEventArgs ev = new ProviderEventArgs(m_Id,
                            m_pbxType, m_pbxLink.Ip, null, appID, buf, size);
                        OnEvent(ev);
                    }
                        #endregion
                    #region CSTA Sip pdu read methode
                    else if (m_pbxType == TWS_Constants.EPbxType.eCSTASipCisco ||
                             m_pbxType == TWS_Constants.EPbxType.eCSTASipCiscoNet ||
                             m_pbxType == TWS_Constants.EPbxType.eCSTA3GPP)
                    {
                        // The parser reads one whole SIP message from the TCP stream. The method
                        // or status code and the From URI are traced before the message is passed
                        // on with the stream it came from.
                        SIPMessage mess = m_receiveSipParser.parse(stream);
                        if (mess is SIPRequest)
                        {
                            TWS_Logger.ClTrace.WriteLine("CProvider::ReceivePdu: {0},Content({1}",
                                ((SIPRequest)mess).getMethod(),
                                ((AddressParametersHeader)mess.getFrom()).getAddress().getURI());
                        }
                        else
                            TWS_Logger.ClTrace.WriteLine("CProvider::ReceivePdu: {0},Content({1}",
                                ((SIPResponse)mess).getStatusCode(),
                                ((AddressParametersHeader)mess.getFrom()).getAddress().getURI());
                        OnReceiveSipMessage(mess, stream);
                    }
                        #endregion
                    #region ISC NO Isc SIP pdu read methode
                    else if (m_pbxType == TWS_Constants.EPbxType.eCSTANetwork)
                    {
                        // Same handling as the SIP branch above, kept separate for eCSTANetwork.
                        SIPMessage mess = m_receiveSipParser.parse(stream);
                        if (mess is SIPRequest)
                        {
                            TWS_Logger.ClTrace.WriteLine("CProvider::ReceivePdu: {0},Content({1}",
                                ((SIPRequest)mess).getMethod(),
                                ((AddressParametersHeader)mess.getFrom()).getAddress().getURI());
                        }
                        else
                            TWS_Logger.ClTrace.WriteLine("CProvider::ReceivePdu: {0},Content({1}",
                                ((SIPResponse)mess).getStatusCode(),
                                ((AddressParametersHeader)mess.getFrom()).getAddress().getURI());
                        OnReceiveSipMessage(mess, stream);
                    }
                        #endregion
                    #region UDP SIP pdu read methode
                    else if (m_pbxType == TWS_Constants.EPbxType.eCSTAUCM80)
                    {
                        // udpClient.Receive returns one datagram and fills RemoteIPEndPoint with
                        // the sender's address, which is passed on with the parsed message so the
                        // handler knows which endpoint sent it.
                        IPEndPoint RemoteIPEndPoint = new IPEndPoint(IPAddress.Any, 0);
                        m_udpReceiveBuffer = udpClient.Receive(ref RemoteIPEndPoint);
                        SIPMessage mess = m_receiveSipParser.parse(m_udpReceiveBuffer);
                        if (mess is SIPRequest)
                        {
                            TWS_Logger.ClTrace.WriteLine("CProvider::ReceivePdu: {0},Content({1}",
                                ((SIPRequest)mess).getMethod(),
                                ((AddressParametersHeader)mess.getFrom()).getAddress().getURI());
                        }
                        else
                            TWS_Logger.ClTrace.WriteLine("CProvider::ReceivePdu: {0},Content({1}",
                                ((SIPResponse)mess).getStatusCode(),
                                ((AddressParametersHeader)mess.getFrom()).getAddress().getURI());
                        OnReceiveSipMessage(mess, RemoteIPEndPoint);
                    }
                    #endregion
                }

                catch (ThreadAbortException)
                {
                    // An aborted thread leaves the loop without a status update; the check after
                    // the loop also skips the restart in that case.
                    break;
                }
                catch (SocketException soex)
                {
                    try
                    {
                        // Every failure path below records the error through SetProviderStatus and
                        // breaks out, so one bad frame or socket error ends this reading thread;
                        // recovery is left to the restart logic after the loop.
                        SetProviderStatus(soex, "CProvider::ReceivePdu");
                        //breack will call onDisconnect
                        TWS_Logger.CLogger.Warn("CProvider::ReceivePdu: {m_Id} - Deconnexion, m_Status:{s}", m_Id, s.Connected);
                    }
                    catch (Exception e0)
                    {
                        TWS_Logger.CLogger.Error(e0, "CProvider::ReceivePdu - Could not create or/and use CRestartProvider class instance in {m_Id}", m_Id);
                    }
                    break;
                }
                catch (System.IO.IOException ioex)
                {
                    SetProviderStatus(ioex, "CProvider::ReceivePdu");
                    //breack will call onDisconnect
                    break;
                }
                catch (IndexOutOfRangeException ioob)
                {
                    SetProviderStatus(ioob, "CProvider::ReceivePdu");
                    break;
                }
                catch (Exception ex)
                {
                    // Catches what the specific handlers do not, such as the InvalidDataException
                    // thrown for a bad length header.
                    TWS_Logger.ClTraceEvt.WriteEvt("%s - %s - %s", EventLogEntryType.Error, ex.Message, ex.Source, ex.StackTrace);
                    SetProviderStatus(ex, "CProvider::ReceivePdu");
                    break;
                }
            }
            TWS_Logger.ClTrace.WriteLine("CProvider::ReceivePdu: {0} - Leave receive Thread Method", m_Status, oThRead.ThreadState);
            // The restart is skipped when the thread is being aborted or stopped, since such an
            // exit was asked for rather than caused by the link.
            if ((oThRead.ThreadState != System.Threading.ThreadState.Aborted) && (oThRead.ThreadState != System.Threading.ThreadState.AbortRequested)
                     && (oThRead.ThreadState != System.Threading.ThreadState.StopRequested))
            {
                // Counts every exit not caused by an abort or stop request, whatever the status.
                m_DeconnexionNumber++;
                // A restart starts only while the status is still eRunning or eConnecting, and
                // only if no restarter exists yet.
                if (m_Status == TWS_Constants.EProviderStatus.eRunning ||
                            m_Status == TWS_Constants.EProviderStatus.eConnecting)
                {
                    if (m_restarter == null)
                    {
                        m_restarter = new CRestartProvider(this);
                        m_restarter.Restart();
                    }
                }
            }
            TWS_Logger.ClTrace.WriteLine("CProvider::ReceivePdu: return");
        }

    }
}
