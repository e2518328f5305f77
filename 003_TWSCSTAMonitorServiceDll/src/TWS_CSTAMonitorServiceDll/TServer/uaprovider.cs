/*
 * Logs this provider into a PBX, keeps the link alive and ends SIP dialogs, either through SIP
 * messages or through CSTA XML application sessions sent over the socket s. On the SIP path,
 * LoginCme registers and starts sipKeepAlive, which resends the stored REGISTER with a growing
 * CSeq, and LogOffCme sends it once more with Expires 0. On the session path, LoginSnomOne and
 * LoginA400 send StartApplicationSession in an 8-byte framed PDU, read the reply synchronously and
 * store the session ID and duration, which ApplicationSessionKeepAlive then uses to reset the
 * session timer. Both loops share m_sipKeepAliveThread, so only the first login started on a
 * provider creates a keep-alive thread.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Linq;
using System.Xml.Linq;

using TWS_Context;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Database;
using TWS_Logger;
using System.Net.Mail;
using Unigone.Asn1RT;
using AASN1 = Unigone.Asn1RT.Type;
using S = Unigone.SipAPI.Sip;
using System.Net;

namespace Telvirex.TWS.Server.CTI
{
	public partial class CProvider : CGenericProvider, IProvider
	{

		#region SipMethods
		/// <summary>
		/// Ends the dialog of an incoming request by sending a BYE back to the peer's first Contact
		/// URI. Its From and To headers are the incoming To and From swapped, tags included, so the
		/// peer matches the BYE to its dialog. The Call-ID and Max-Forwards are copied, and Via,
		/// Contact and User-Agent are this provider's own.
		/// </summary>
		public void SendBye(S.Message.SIPRequest sipMessage, object networkClient)
		{
			//Bye Request
			S.Message.SIPRequest sipRequest = new S.Message.SIPRequest();
			sipRequest.setMethod(Constants.MESSAGE_BYE);
			S.Header.Contact ct = (S.Header.Contact)sipMessage.getContactHeaders().getContacts()[0];
			S.Address.Address a = ct.getAddress();
			string uri = a.getURI().ToString();
			sipRequest.setRequestURI(ct.getAddress().getURI());

			//sipRequest from 'To'
			S.Header.From from = new S.Header.From();
			// The new From takes the incoming To's tag, host/port and display name, because this
			// side was the callee.
			from.setTag(sipMessage.getTo().getTag());
			S.Address.SipURI toUri = new S.Address.SipURI();
			toUri.setHostPort(sipMessage.getTo().getHostPort());
			S.Address.SipAddress toAddr = new S.Address.SipAddress();
			toAddr.setDisplayName(sipMessage.getTo().getDisplayName());
			toAddr.setURI(toUri);
			from.setAddress(toAddr);
			sipRequest.setFrom(from);

			//sipRequest to 'From'
			S.Header.To to = new S.Header.To();
			S.Address.SipURI fromUri = new S.Address.SipURI();
			fromUri.setHostPort(sipMessage.getFrom().getHostPort());
			// The new To takes the incoming From's tag, host/port and display name.
			to.setTag(sipMessage.getFrom().getTag());
			S.Address.SipAddress fromAddr = new S.Address.SipAddress();
			fromAddr.setDisplayName(sipMessage.getFrom().getDisplayName());
			fromAddr.setURI(fromUri);
			to.setAddress(fromAddr);
			sipRequest.setTo(to);
			sipRequest.setHeader(getMyContact());
			sipRequest.setCallId(sipMessage.getCallId().getCallId());

			S.Header.HeaderFactory hf = new S.Header.HeaderFactory();
			// The BYE always carries the fixed sequence number 0xFFFFFF rather than a counter kept
			// per dialog.
			int t = 0xFFFFFF;
			S.Header.CSeq cs = hf.createCSeqHeader(t, Constants.MESSAGE_BYE);
			sipRequest.setCSeq(cs);

			sipRequest.setMaxForwards(sipMessage.getMaxForwards());
			sipRequest.setVia(getMyVias());
			sipRequest.addHeader(getMyUa());

			byte[] sljs = sipRequest.encodeAsBytes();
			SendPDUToDevice(sljs, networkClient);
			if (bSipParserTrace == true)
			{
				printSipProviderMessage(sipRequest.ToString(), sipResponse200OK);
			}
		}

		/// <summary>
		/// The SIP REGISTER is sent first. The keep-alive thread is created only if no earlier
		/// login created one, so logging in again does not start a second refresh loop.
		/// </summary>
		public bool LoginCme()
		{

			CPbxLink pbxLink = m_pbxLink;
			SendSipRegister(pbxLink.Username, 160);
			if (m_sipKeepAliveThread == null)
			{
				m_sipKeepAliveThread = new Thread(new ThreadStart(sipKeepAlive));
				m_sipKeepAliveThread.IsBackground = true;
				m_sipKeepAliveThread.Start();
			}
			base.Login();
			return true;
		}

		/// <summary>
		/// Runs forever on a background thread, so it does not keep the process alive. Each period
		/// it raises the stored REGISTER's CSeq by one and resends it. An exception is logged and
		/// the loop goes on to the next period. Nothing happens while m_sipRegisterRequest is null.
		/// </summary>
		public void sipKeepAlive()
		{
			while (true)
			{
				Thread.Sleep(m_sipRegisterRefreshPeriod);
				try
				{
					if (m_sipRegisterRequest != null)
					{
						S.Header.CSeq cseq = m_sipRegisterRequest.getCSeq();
						if (cseq != null)
						{
							// The CSeq is raised before each resend so the registrar treats each
							// refresh as a new request and not as a retransmission.
							cseq.setSequenceNumber(cseq.getSequenceNumber() + 1);
							m_sipRegisterRequest.setCSeq(cseq);
							byte[] sljs = m_sipRegisterRequest.encodeAsBytes();
							SendPDU(sljs);
							if (bSipParserTrace == true)
							{
								printSipProviderMessage(m_sipRegisterRequest.ToString(), sipResponse200OK);
							}
						}
					}
				}
				catch (Exception ex)
				{
					CLogger.Error(ex, true);
				}
			}
		}
		#endregion

		#region LoginEd3
		public bool LoginEd4()
		{
			base.Login();
			return true;
		}

		/// <summary>
		/// Marks the provider as logged in, then opens the session by sending a CSTA
		/// RequestSystemStatus, encoded as UTF-8 XML, as the body of a SIP INVITE to "uasultimate".
		/// </summary>
		public bool LoginUaCSTAEd3()
		{
			base.m_Status = EProviderStatus.Login;
			base.Login();


			CSTAp3XMLEd3.Ed3.RequestSystemStatus v = new CSTAp3XMLEd3.Ed3.RequestSystemStatus();
			m_xmlEd3Encoder.Encode(v);
			byte[] data1 = m_xmlEd3Encoder.Data;
			string sdpBody = System.Text.Encoding.UTF8.GetString(data1);
			this.SendSipInvite("uasultimate", sdpBody);

			return true;
		}

		/// <summary>
		/// Resets the CSTA application session shortly before it would expire. A duration of 0 is
		/// treated as 30 seconds. Each wait is duration*1000-10000 ms; for example, 30 s gives
		/// 20000 ms, so each reset goes out 10 s early.
		/// </summary>
		public void ApplicationSessionKeepAlive()
		{

			Encoding utf8 = new UTF8Encoding();
			if (m_applicationSessionDuration == 0)
			{
				m_applicationSessionDuration = 30;
			}
			while (true)
			{
				Thread.Sleep((m_applicationSessionDuration * 1000) - 10000);
				try
				{
					CSTAp3XMLEd3.Appl_session.ResetApplicationSessionTimer v = new CSTAp3XMLEd3.Appl_session.ResetApplicationSessionTimer();
					v.SessionID = m_applicationSessionId;
					v.RequestedSessionDuration = (long)m_applicationSessionDuration;
					m_sessionEncoder.Encode(v);
					byte[] data = m_sessionEncoder.Data;
					// Sends under lock(this) so this frame does not interleave on the socket with
					// other sends that lock the provider.
					lock (this)
					{
						SendPDU(data);
					}
				}
				catch (Exception ex)
				{
					CLogger.Error(ex, true);
				}

			}
		}

		/// <summary>
		/// Sends StartApplicationSession with the user name inside ApplicationSpecificInfo, then
		/// blocks on the socket for the reply. If the first reply is not ApplicationSessionStarted,
		/// it is raised as a provider event and one more reply is read. The session ID and
		/// negotiated duration are stored only when that text is found.
		/// </summary>
		public bool LoginSnomOne()
		{

			ClTrace.WriteLine("Login {0}", new object[] { m_szDomain });
			Encoding utf8 = new UTF8Encoding();
			CSTAp3XMLEd3.Appl_session.StartApplicationSession v = new CSTAp3XMLEd3.Appl_session.StartApplicationSession();
			v.ApplicationInfo.ApplicationID = "UASULTIMATE";
			string specificInfo = "<CSTAXML:ApplicationSpecificInfo><CSTAXML:Elem> Any string passed into the application </CSTAXML:Elem ></CSTAXML:ApplicationSpecificInfo>";
			specificInfo = specificInfo.Replace(" Any string passed into the application ", m_pbxLink.Username);
			specificInfo = specificInfo.Replace(" Any string1 passed into the application ", m_pbxLink.Password);
			specificInfo = specificInfo.Replace(" Any string2 passed into the application ", m_sipDomain);
			// The password is written to the trace as asterisks, never in clear.
			ClTrace.WriteLine("<UASP uasusr=\"{0}\" uaspwd=\"{1}\" sipdomain=\"{2}\" />", new object[] { m_pbxLink.Username, "********", m_sipDomain });
			v.ApplicationInfo.ApplicationSpecificInfo.Elem_list.Add(specificInfo);
			v.RequestedProtocolVersions.ProtocolVersion_list.Add("http://www.ecma-international.org/standards/ecma-323/ppdu/ed3");
			v.RequestedSessionDuration = 180;
			m_sessionEncoder.Encode(v);
			byte[] data = m_sessionEncoder.Data;
			// The invoke counter stays within 1..9999 so it fits four digits. For example, 42
			// formats as "0042", and a value of 10000 left by the last increment is reset to 1
			// here.
			if (m_InvokeID > 9999)
			{
				m_InvokeID = 1;
			}
			string invokeID = m_InvokeID.ToString("0000");

			// The fixed four bytes in m fill the invoke-ID slot of the header. The formatted
			// invokeID is not written.
			byte[] m = new byte[4];

			m[0] = (byte)48;
			m[1] = (byte)48;
			m[2] = (byte)48;
			m[3] = (byte)49;
			// Builds the 8-byte header in m_PduOut: two zero bytes, a big-endian 16-bit total
			// length, and four invoke-ID bytes. For example, a 292-byte body gives 300, written as
			// 0x01 0x2C. The total must fit an Int16.
			m_msOut.Position = 0;
			m_bwOut.Write((byte)0);
			m_bwOut.Write((byte)0);
			Int16 MSBLeftAddr = IPAddress.HostToNetworkOrder((Int16)(data.Length + 8));
			m_bwOut.Write(MSBLeftAddr);
			m_bwOut.Write(m, 0, m.Length);
			m_bwOut.Write(data, 0, data.Length);
			s.Send(m_PduOut, data.Length + 8, SocketFlags.None);
			m_InvokeID++;

			// Reads the 8-byte reply header first, then exactly the body length it declares.
			byte[] rbresp = new byte[8];
			Receive(s, rbresp, 0, 8);

			int rsplen = GetPduBodyLength(rbresp);
			byte[] rbrespresp = new byte[rsplen];
			Receive(s, rbrespresp, 0, rsplen);

			invokeID = System.Text.Encoding.ASCII.GetString(rbresp, 4, 4);
			String s1 = utf8.GetString(rbrespresp);
			if (s1.IndexOf("ApplicationSessionStarted") < 0)
			{
				// A reply other than ApplicationSessionStarted is passed to OnEvent with its
				// invoke ID and raw bytes before the next reply is read.
				m_Status = EProviderStatus.Login;
				ProviderEventArgs e1 = new ProviderEventArgs(m_Id, m_pbxType, m_pbxLink.Ip, null, Convert.ToInt32(invokeID), rbrespresp, rsplen);
				OnEvent(e1);
				Receive(s, rbresp, 0, 8);
				rsplen = GetPduBodyLength(rbresp);
				rbrespresp = new byte[rsplen];
				Receive(s, rbrespresp, 0, rsplen);
				invokeID = System.Text.Encoding.ASCII.GetString(rbresp, 4, 4);
				s1 = utf8.GetString(rbrespresp);
			}
			// This test needs IndexOf greater than 0, so the text must appear after the start of
			// the reply.
			if (s1.IndexOf("ApplicationSessionStarted") > 0)
			{

				ClTrace.WriteLine("StartApplicationSessionPosConf {0}", new object[] { m_szDomain });
				XDocument doc = XDocument.Parse(s1);
				XNamespace ns = doc.Root.Name.Namespace;
				XElement[] query2 = doc.Root.Elements(ns + "ApplicationSessionID").ToArray();
				m_applicationSessionId = query2[0].Value;
				query2 = doc.Root.Elements(ns + "NegotiatedSessionDuration").ToArray();
				// This duration drives the sleep in ApplicationSessionKeepAlive. If the session is
				// not confirmed, the value stays as it was before.
				m_applicationSessionDuration = Convert.ToInt32(query2[0].Value);
				ClTrace.WriteLine("{0} sessId = {1}", new object[] { m_szDomain, m_applicationSessionId });
			}
			else
			{
				ClTrace.WriteLine("StartApplicationSessionNegConf {0}", new object[] { m_szDomain });
			}

			if (m_sipKeepAliveThread == null)
			{
				m_sipKeepAliveThread = new Thread(new ThreadStart(ApplicationSessionKeepAlive));
				m_sipKeepAliveThread.IsBackground = true;
				m_sipKeepAliveThread.Start();
			}
			base.Login();
			return true;
		}

		/// <summary>
		/// Same framed exchange as LoginSnomOne, but the user name and password go into the
		/// attributes of a uasp element, and an XML declaration is put in front of the body. Only
		/// one reply is read; if it is not ApplicationSessionStarted, only a trace line is written.
		/// </summary>
		public bool LoginA400()
		{

			ClTrace.WriteLine("Login {0}", new object[] { m_szDomain });
			Encoding utf8 = new UTF8Encoding();
			CSTAp3XMLEd3.Appl_session.StartApplicationSession v = new CSTAp3XMLEd3.Appl_session.StartApplicationSession();
			v.ApplicationInfo.ApplicationID = "UASULTIMATE";
			string specificInfo = "<uasp uasusr=' Any string passed into the application ' uaspwd=' Any string1 passed into the application '  xmlns='http://www.ecma-international.org/standards/ecma-348/asu' />";
			specificInfo = specificInfo.Replace(" Any string passed into the application ", m_pbxLink.Username);
			specificInfo = specificInfo.Replace(" Any string1 passed into the application ", m_pbxLink.Password);
			ClTrace.WriteLine("<UASP uasusr=\"{0}\" uaspwd=\"{1}\" sipdomain=\"{2}\" />", new object[] { m_pbxLink.Username, "********", m_sipDomain });
			v.ApplicationInfo.ApplicationSpecificInfo.Elem_list.Add(specificInfo);
			v.RequestedProtocolVersions.ProtocolVersion_list.Add("http://www.ecma-international.org/standards/ecma-323/ppdu/ed3");
			v.RequestedSessionDuration = 180;
			m_sessionEncoder.Encode(v);
			// The encoder output is decoded as ASCII and re-encoded as UTF-8 after the declaration
			// is added, so data.Length counts the declaration too.
			string xml = "<?xml version='1.0' encoding='UTF-8'?>" + System.Text.Encoding.ASCII.GetString(m_sessionEncoder.Data);
			byte[] data = utf8.GetBytes(xml);
			if (m_InvokeID > 9999)
			{
				m_InvokeID = 1;
			}
			string invokeID = m_InvokeID.ToString("0000");

			byte[] m = new byte[4];

			m[0] = (byte)48;
			m[1] = (byte)48;
			m[2] = (byte)48;
			m[3] = (byte)49;
			m_msOut.Position = 0;
			m_bwOut.Write((byte)0);
			m_bwOut.Write((byte)0);
			Int16 MSBLeftAddr = IPAddress.HostToNetworkOrder((Int16)(data.Length + 8));
			m_bwOut.Write(MSBLeftAddr);
			m_bwOut.Write(m, 0, m.Length);
			m_bwOut.Write(data, 0, data.Length);
			s.Send(m_PduOut, data.Length + 8, SocketFlags.None);
			m_InvokeID++;

			byte[] rbresp = new byte[8];
			Receive(s, rbresp, 0, 8);

			int rsplen = GetPduBodyLength(rbresp);
			byte[] rbrespresp = new byte[rsplen];
			Receive(s, rbrespresp, 0, rsplen);

			invokeID = System.Text.Encoding.ASCII.GetString(rbresp, 4, 4);
			String s1 = utf8.GetString(rbrespresp);

			if (s1.IndexOf("ApplicationSessionStarted") > 0)
			{

				ClTrace.WriteLine("StartApplicationSessionPosConf {0}", new object[] { m_szDomain });
				XDocument doc = XDocument.Parse(s1);
				XNamespace ns = doc.Root.Name.Namespace;
				XElement[] query2 = doc.Root.Elements(ns + "ApplicationSessionID").ToArray();
				m_applicationSessionId = query2[0].Value;
				query2 = doc.Root.Elements(ns + "NegotiatedSessionDuration").ToArray();
				m_applicationSessionDuration = Convert.ToInt32(query2[0].Value);
				ClTrace.WriteLine("{0} sessId = {1}", new object[] { m_szDomain, m_applicationSessionId });
			}
			else
			{
				ClTrace.WriteLine("StartApplicationSessionNegConf {0}", new object[] { m_szDomain });
			}

			if (m_sipKeepAliveThread == null)
			{
				m_sipKeepAliveThread = new Thread(new ThreadStart(ApplicationSessionKeepAlive));
				m_sipKeepAliveThread.IsBackground = true;
				m_sipKeepAliveThread.Start();
			}
			base.Login();
			return true;
		}

		/// <summary>
		/// Gets the body length from bytes 2 and 3 of a PDU header, a big-endian total that
		/// includes the 8 header bytes. For example, 0x01 0x2C gives 300-8=292. A total below 8
		/// gives 0, so the caller reads nothing and never makes a negative-size array.
		/// </summary>
		private static int GetPduBodyLength(byte[] header)
		{
			int len = (int)header[2] * 256 + (int)header[3] - 8;
			return len < 0 ? 0 : len;
		}

		/// <summary>
		/// Only runs the base login. The session request is sent separately by
		/// LoginSiemensOSV_Thread.
		/// </summary>
		public bool LoginSiemensOSV()
		{
			base.Login();
			return true;
		}

		/// <summary>
		/// Waits 2 s, then sends StartApplicationSession with the current invoke counter as four
		/// ASCII digits in the header. No reply is read here, and no keep-alive thread is started.
		/// </summary>
		public void LoginSiemensOSV_Thread()
		{
			System.Threading.Thread.Sleep(2000);

			ClTrace.WriteLine("Login {0}", new object[] { m_szDomain });
			Encoding utf8 = new UTF8Encoding();
			CSTAp3XMLEd3.Appl_session.StartApplicationSession v = new CSTAp3XMLEd3.Appl_session.StartApplicationSession();
			v.ApplicationInfo.ApplicationID = "UASULTIMATE";
			string specificInfo = "<CSTAXML:ApplicationSpecificInfo><CSTAXML:Elem> Any string passed into the application </CSTAXML:Elem ></CSTAXML:ApplicationSpecificInfo>";
			specificInfo = specificInfo.Replace(" Any string passed into the application ", m_pbxLink.Username);
			specificInfo = specificInfo.Replace(" Any string1 passed into the application ", m_pbxLink.Password);
			specificInfo = specificInfo.Replace(" Any string2 passed into the application ", m_sipDomain);
			ClTrace.WriteLine("<UASP uasusr=\"{0}\" uaspwd=\"{1}\" sipdomain=\"{2}\" />", new object[] { m_pbxLink.Username, "********", m_sipDomain });
			v.ApplicationInfo.ApplicationSpecificInfo.Elem_list.Add(specificInfo);
			v.RequestedProtocolVersions.ProtocolVersion_list.Add("http://www.ecma-international.org/standards/ecma-323/ppdu/ed3");
			v.RequestedSessionDuration = 180;
			m_sessionEncoder.Encode(v);
			byte[] data = m_sessionEncoder.Data;
			if (m_InvokeID > 9999)
			{
				m_InvokeID = 1;
			}
			string invokeID = m_InvokeID.ToString("0000");
			byte[] bInvokeID = System.Text.Encoding.ASCII.GetBytes(invokeID);
			m_msOut.Position = 0;
			m_bwOut.Write((byte)0);
			m_bwOut.Write((byte)0);
			Int16 MSBLeftAddr = IPAddress.HostToNetworkOrder((Int16)(data.Length + 8));
			m_bwOut.Write(MSBLeftAddr);
			m_bwOut.Write(bInvokeID, 0, bInvokeID.Length);
			m_bwOut.Write(data, 0, data.Length);
			s.Send(m_PduOut, data.Length + 8, SocketFlags.None);
			m_InvokeID++;
		}
		#endregion

		#region Logoff
		/// <summary>
		/// Unregisters by resending the stored REGISTER with a raised CSeq and Expires set to 0.
		/// The 1 s sleep gives the request time to go out before the caller goes on. Nothing is
		/// sent if no REGISTER is stored or it has no CSeq.
		/// </summary>
		public void LogOffCme()
		{
			if (m_sipRegisterRequest != null)
			{
				S.Header.HeaderFactory hf = new S.Header.HeaderFactory();
				S.Header.CSeq cseq = m_sipRegisterRequest.getCSeq();
				if (cseq != null)
				{
					cseq.setSequenceNumber(cseq.getSequenceNumber() + 1);
					m_sipRegisterRequest.setCSeq(cseq);
					m_sipRegisterRequest.getExpires().setExpires(0);
					byte[] sljs = m_sipRegisterRequest.encodeAsBytes();
					SendPDU(sljs);
					if (bSipParserTrace == true)
					{
						printSipProviderMessage(m_sipRegisterRequest.ToString(), sipResponse200OK);
					}

					Thread.Sleep(1000);

				}
			}
		}

		#endregion

		#region ApplicationSession
		public void SendAppSessionPdu(object pdu)
		{
		}

		#endregion

		/// <summary>
		/// Sends a CSTA RequestSystemStatus to the device through OpenSipSession, as a keep-alive
		/// for that SIP session.
		/// </summary>
		public void ApplicationSendKeepAlive(string device)
		{
			CSTAp3XMLEd3.Ed3.RequestSystemStatus v = new CSTAp3XMLEd3.Ed3.RequestSystemStatus();
			OpenSipSession(device, v);
		}

		/// <summary>
		/// Builds a dialog record from an incoming SIP request: its Call-ID, To, From and the From
		/// host as the PBX domain. The request must carry at least one Contact header, and
		/// networkClient must be a myTcpClient, or the cast at the end fails.
		/// </summary>
		public CSipCSTADialog createSipDialogFromReq(S.Message.SIPMessage sipMessage, object networkClient)
		{
			CSipCSTADialog sipCstaDialog = new CSipCSTADialog()
			{
				callId = sipMessage.getCallId().getCallId(),
				to = sipMessage.getTo(),
				from = sipMessage.getFrom(),
				pbxDomain = sipMessage.getFrom().getHostPort().getHost().getHostname()
			};
			S.Header.Contact ct = (S.Header.Contact)sipMessage.getContactHeaders().getContacts()[0];
			// The angle brackets are stripped from the first Contact address before it is parsed
			// as a URI, so "<sip:a@h>" becomes "sip:a@h".
			sipCstaDialog.inviteUri = new S.Address.GenericURI(ct.getAddress().ToString().Replace("<", "").Replace(">", ""));
			sipCstaDialog.networkClient = networkClient;
			sipCstaDialog.remoteEP = ((networkClient as myTcpClient).Client.RemoteEndPoint.ToString());
			return sipCstaDialog;
		}
	}
}
