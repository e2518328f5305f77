/*
 * Builds and sends the SIP messages that carry CSTA XML between this server and a PBX or SIP
 * endpoints. OpenSipSession, OpenSipSessionToEndPoint and CloseSipSession encode a CSTA service
 * PDU to UTF-8 XML with an edition 3 or edition 4 encoder and pass it to SendSipInvite,
 * SendSipInviteToEndPoint or SendSipBye. They return the m_InvokeID field, or -1 if any step
 * throws. SendSipRegister and SendSipInvite build requests header by header, using the get-My
 * helpers, which take URIs from localEndPoint (this side) and endPoint (the remote side that
 * REGISTER and the To header address). INVITE dialogs are stored in m_sipCstaDialogs by Call-ID so
 * SendSipReInvite can reuse a dialog's From, To, Call-ID and CSeq, and SendSipRegister empties
 * that table.
 */
using System;
using System.Collections;
using System.Net;
using System.Text;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Interfaces;
using TWS_Logger;
using Unigone.Asn1RT.Type;
using Unigone.SipAPI.Sip.Address;
using Unigone.SipAPI.Sip.Header;
using Unigone.SipAPI.Sip.Message;
using Unigone.SipAPI.Util;

namespace Telvirex.TWS.Server.CTI
{
	/// <summary>
	/// Fixed strings for traces, SIP header values and URI parts. CProvider reads them instead of
	/// using literals, so a change here alters every message built below.
	/// </summary>
	internal static class CProviderText
	{
		public static string OpenSessionTrace = "OpenSipSession: device {0}";
		public static string OpenSessionToEndPointTrace = "OpenSipSessionToEndPoint: device {0}";
		public static string RegisterTrace = "SendSipRegister: application {0}";
		public static string MissingDialogTrace = "Device : {0} has no CSTA SIP dialog";
		public static string ServerUser = "csta";
		public static string TransportParameter = "transport";
		public static string TransportValue = "tcp";
		public static string Transport = "TCP";
		public static string UdpTransport = "UDP";
		public static string UserAgentName = "Telvirex TWS Server";
		public static string CallIdSuffix = "@tws";
		public static string RegisterMethod = "REGISTER";
		public static string InviteMethod = "INVITE";
		public static string ApplicationHeader = "X-UnaUserInfo";
		public static string SentLabel = "Sent";
		public static string InviteDevice = "TWS";
		public static string ContentDisposition = "by-away";
		public static string ContentSubType = "csta+xml";
		/// <summary>
		/// Set from the request factory's multipart boundary when the type initializes. Only the
		/// re-INVITE body is prefixed with it.
		/// </summary>
		public static string ContentPrefix = CSipRequestFactory.MULTIPART_BOUNDARY;
	}

	public partial class CProvider : CGenericProvider, IGenericProvider, IProvider
	{
		/// <summary>
		/// For the SIP PBX types, the first branch always uses the edition 3 encoder, whatever the
		/// PDU's edition. For other PBX types, the encoder is chosen by the PDU's runtime type. If
		/// the PDU matches neither type, nothing is sent and the current m_InvokeID is returned
		/// unchanged.
		/// </summary>
		public override long OpenSipSession(string device, object objPdu)
		{
			string pdu = null;
			if (m_pbxType == EPbxType.CstaSip || m_pbxType == EPbxType.CstaSipTls || m_pbxType == EPbxType.CstaSipEndPoint || m_pbxType == EPbxType.CstaSipEndPointTls || m_pbxType == EPbxType.UA_CSTA)
			{
				ClTrace.WriteLine(CProviderText.OpenSessionTrace, new object[]
				{
					device
				});
				try
				{
					// m_InvokeID wraps back to 1 once it passes 32766, so after this check it is
					// at most 32766. No method in this file increments it.
					if (m_InvokeID > 32766L)
					{
						m_InvokeID = 1L;
					}
					m_xmlEd3Encoder.Encode(objPdu as Asn1Type);
					byte[] array = m_xmlEd3Encoder.Data;
					pdu = Encoding.UTF8.GetString(array);
					// Plain CSTA-SIP types send an INVITE to the PBX. Endpoint types route the
					// INVITE through the network client of the device's register dialog, or pass
					// null when the device has none.
					if (m_pbxType == EPbxType.CstaSip || m_pbxType == EPbxType.CstaSipTls)
					{
						SendSipInvite(device, pdu);
					}
					else if (m_pbxType == EPbxType.CstaSipEndPoint || m_pbxType == EPbxType.CstaSipEndPointTls || m_pbxType == EPbxType.UA_CSTA)
					{
						CSipCSTADialog sipRegisterDialogByDevice = getSipRegisterDialogByDevice(device);
						object networkClient = null;
						if (sipRegisterDialogByDevice != null)
						{
							networkClient = sipRegisterDialogByDevice.networkClient;
						}
						SendSipInviteToEndPoint(device, pdu, networkClient);
					}
				}
				catch (Exception ex)
				{
					// pdu is still null here if encoding itself threw, so the logged message may
					// be empty.
					WriteSipProviderMessage(ref pdu, m_InvokeID, "WhatFor___Login");
					CLogger.Error(ex, true);
					return -1L;
				}
			}
			else if (objPdu is CSTAp3XMLEd4.PDUS.ServicePDU)
			{
				try
				{
					if (m_InvokeID > 32766L)
					{
						m_InvokeID = 1L;
					}
					m_ExtendedXerEncCstap3XmlEd4.Encode(objPdu as Asn1Type);
					byte[] array = m_ExtendedXerEncCstap3XmlEd4.Data;
					pdu = Encoding.UTF8.GetString(array);
					SendSipInvite(device, pdu);
				}
				catch (Exception ex3)
				{
					WriteSipProviderMessage(ref pdu, m_InvokeID, "WhatFor___Login");
					CLogger.Error(ex3, true);
					return -1L;
				}
			}
			else if (objPdu is CSTAp3XMLEd3.PDUS.ServicePDU)
			{
				try
				{
					if (m_InvokeID > 32766L)
					{
						m_InvokeID = 1L;
					}
					m_xmlEd3Encoder.Encode(objPdu as Asn1Type);
					byte[] array = m_xmlEd3Encoder.Data;
					pdu = Encoding.UTF8.GetString(array);
					SendSipInvite(device, pdu);
				}
				catch (Exception ex4)
				{
					WriteSipProviderMessage(ref pdu, m_InvokeID, "WhatFor___Login");
					CLogger.Error(ex4, true);
					return -1L;
				}
			}
			return m_InvokeID;
		}

		/// <summary>
		/// Always uses the edition 3 encoder and sends to the explicit endpoint instead of looking
		/// up a register dialog.
		/// </summary>
		public override long OpenSipSessionToEndPoint(string device, object objPdu, IPEndPoint endPoint)
		{
			string pdu = null;
			ClTrace.WriteLine(CProviderText.OpenSessionToEndPointTrace, new object[]
			{
				device
			});
			try
			{
				if (m_InvokeID > 32766L)
				{
					m_InvokeID = 1L;
				}
				m_xmlEd3Encoder.Encode(objPdu as Asn1Type);
				byte[] array = m_xmlEd3Encoder.Data;
				pdu = Encoding.UTF8.GetString(array);
				SendSipInviteToEndPoint(device, pdu, endPoint);
			}
			catch (Exception ex)
			{
				WriteSipProviderMessage(ref pdu, m_InvokeID, "WhatFor___Login");
				CLogger.Error(ex, true);
				return -1L;
			}
			return m_InvokeID;
		}

		/// <summary>
		/// An edition 3 or edition 4 PDU is encoded into the BYE body. Any other object, including
		/// null, sends a BYE with a null body, and that path has no try/catch.
		/// </summary>
		public override long CloseSipSession(string device, object objPdu)
		{
			string pdu = null;
			if (objPdu is CSTAp3XMLEd3.PDUS.ServicePDU)
			{
				try
				{
					if (m_InvokeID > 32766L)
					{
						m_InvokeID = 1L;
					}
					if (objPdu != null)
					{
						m_xmlEd3Encoder.Encode(objPdu as Asn1Type);
						byte[] array = m_xmlEd3Encoder.Data;
						pdu = Encoding.UTF8.GetString(array);
					}
					SendSipBye(device, pdu);
				}
				catch (Exception ex)
				{
					WriteSipProviderMessage(ref pdu, m_InvokeID, "WhatFor___Login");
					CLogger.Error(ex, true);
					return -1L;
				}
			}
			else if (objPdu is CSTAp3XMLEd4.PDUS.ServicePDU)
			{
				try
				{
					if (m_InvokeID > 32766L)
					{
						m_InvokeID = 1L;
					}
					m_ExtendedXerEncCstap3XmlEd4.Encode(objPdu as Asn1Type);
					byte[] array = m_ExtendedXerEncCstap3XmlEd4.Data;
					pdu = Encoding.UTF8.GetString(array);
					SendSipBye(device, pdu);
				}
				catch (Exception ex3)
				{
					WriteSipProviderMessage(ref pdu, m_InvokeID, "WhatFor___Login");
					CLogger.Error(ex3, true);
					return -1L;
				}
			}
			else
			{
				if (m_InvokeID > 32766L)
				{
					m_InvokeID = 1L;
				}
				SendSipBye(device, pdu);
			}
			return m_InvokeID;
		}

		/// <summary>
		/// Produces a SIP URI with the device as user part and this server's local address as host.
		/// </summary>
		public string getDeviceURI(string device)
		{
			SipURI sipURI = new SipURI();
			sipURI.setUser(device);
			sipURI.setHost(localEndPoint.Address.ToString());
			return sipURI.ToString();
		}

		/// <summary>
		/// Packs the numeric device into the high 32 bits and the CSeq into the low bits. For
		/// example, device "12" with CSeq 3 gives 12 × 4294967296 + 3 = 51539607555. A device
		/// string that is not an integer makes Convert.ToInt64 throw.
		/// </summary>
		public long getInvokeID(string device, int cseq)
		{
			return (Convert.ToInt64(device) << 32) + cseq;
		}

		/// <summary>
		/// Re-registration forgets every stored CSTA dialog before the REGISTER goes out.
		/// </summary>
		public void SendSipRegister(string application, int expires)
		{
			ClTrace.WriteLine(CProviderText.RegisterTrace, new object[]
			{
				application
			});
			// Runs before the request is built, so the dialogs are gone even if encoding or
			// sending later fails.
			m_sipCstaDialogs.Clear();
			HeaderFactory headerFactory = new HeaderFactory();
			SIPRequest sIPRequest = new SIPRequest();
			sIPRequest.setMethod(CProviderText.RegisterMethod);
			SipURI sipURI = new SipURI();
			// The Request-URI targets the remote endpoint's address and port with transport=tcp.
			// To and From both name the application at the remote host, and only From gets a fresh
			// tag.
			sipURI.setHost(endPoint.Address.ToString());
			sipURI.setPort(endPoint.Port);
			sipURI.setParameter(CProviderText.TransportParameter, CProviderText.TransportValue);
			To to = new To();
			SipURI sipURI2 = new SipURI();
			sipURI2.setHost(endPoint.Address.ToString());
			sipURI2.setUser(application);
			SipAddress sipAddress = new SipAddress();
			sipAddress.setURI(sipURI2);
			to.setAddress(sipAddress);
			From from = new From();
			SipURI sipURI3 = new SipURI();
			sipURI3.setHost(endPoint.Address.ToString());
			sipURI3.setUser(application);
			SipAddress sipAddress2 = new SipAddress();
			sipAddress2.setURI(sipURI3);
			from.setAddress(sipAddress2);
			string newTag = Utils.generateTag();
			from.setTag(newTag);
			Contact contact = new Contact();
			SipURI sipURI4 = new SipURI();
			// The Contact host is the local address, but its port is taken from endPoint.Port
			// rather than localEndPoint.Port.
			HostPort hostPort = new HostPort();
			Host host = new Host(localEndPoint.Address.ToString());
			hostPort.setPort(endPoint.Port);
			hostPort.setHost(host);
			sipURI4.setHostPort(hostPort);
			sipURI4.setUser(application);
			sipURI4.setParameter(CProviderText.TransportParameter, CProviderText.TransportValue);
			SipAddress sipAddress3 = new SipAddress();
			sipAddress3.setURI(sipURI4);
			contact.setAddress(sipAddress3);
			ArrayList vias = new ArrayList();
			// The Via port is fixed at 5060 here, unlike getMyVias, which uses the local
			// endpoint's port.
			Via item = headerFactory.createViaHeader(localEndPoint.Address.ToString(), 5060, CProviderText.Transport, Utils.generateBranchId());
			vias.Add(item);
			string text = Utils.generateCallIdentifier(endPoint.Address.ToString());
			sIPRequest.setRequestURI(sipURI);
			sIPRequest.setVia(vias);
			MaxForwards maxForwardsHeader = headerFactory.createMaxForwardsHeader(70);
			sIPRequest.setMaxForwards(maxForwardsHeader);
			sIPRequest.setTo(to);
			sIPRequest.setFrom(from);
			sIPRequest.setCallId(text);
			// A REGISTER built here always starts at CSeq 1 with a new Call-ID derived from the
			// remote address.
			CSeq cSeqHeader = headerFactory.createCSeqHeader(1, CProviderText.RegisterMethod);
			sIPRequest.setCSeq(cSeqHeader);
			sIPRequest.setHeader(contact);
			sIPRequest.addHeader(headerFactory.createExpiresHeader(expires));
			sIPRequest.addHeader(headerFactory.createHeader(CProviderText.ApplicationHeader, application));
			// Stored in a field so the last REGISTER stays available after sending; it always goes
			// out over the default SendPDU path.
			m_sipRegisterRequest = sIPRequest;
			byte[] message = sIPRequest.encodeAsBytes();
			SendPDU(message);
			if (bSipParserTrace)
			{
				printSipProviderMessage(sIPRequest.ToString(), CProviderText.SentLabel);
			}
		}

		/// <summary>
		/// The register dialog is looked up under the caller's device, but the new INVITE dialog is
		/// created under the fixed device name from CProviderText.InviteDevice. The original name
		/// is kept in invokeDevice because getInvokeID needs a numeric device.
		/// </summary>
		public long SendSipInvite(string device, string xmlCSTA)
		{
			HeaderFactory headerFactory = new HeaderFactory();
			CSipCSTADialog sipRegisterDialogByDevice = getSipRegisterDialogByDevice(device);
			object networkClient = null;
			if (sipRegisterDialogByDevice != null)
			{
				networkClient = sipRegisterDialogByDevice.networkClient;
			}
			string invokeDevice = device;
			device = CProviderText.InviteDevice;
			CSipCSTADialog csipCSTADialog = new CSipCSTADialog();
			csipCSTADialog.device = device;
			csipCSTADialog.to = getMyTo();
			// getMyApplicationFrom makes a new tag on each call, so the dialog keeps this From
			// object and re-INVITEs reuse the same tag.
			csipCSTADialog.from = getMyApplicationFrom(device);
			csipCSTADialog.inviteUri = csipCSTADialog.to.getAddress().getURI();
			csipCSTADialog.myContact = getMyContact();
			csipCSTADialog.networkClient = networkClient;
			// The PBX domain comes from the register dialog when one exists, otherwise from the
			// PBX link configuration.
			if (sipRegisterDialogByDevice != null)
			{
				csipCSTADialog.pbxDomain = sipRegisterDialogByDevice.pbxDomain;
			}
			else
			{
				csipCSTADialog.pbxDomain = m_pbxLink.PbxDomain;
			}
			SIPRequest sIPRequest = new SIPRequest();
			sIPRequest.setMethod(CProviderText.InviteMethod);
			sIPRequest.setRequestURI(csipCSTADialog.inviteUri);
			sIPRequest.setFrom(csipCSTADialog.from);
			sIPRequest.setTo(csipCSTADialog.to);
			sIPRequest.setHeader(csipCSTADialog.myContact);
			// A GUID-based Call-ID keeps each INVITE in its own dialog, and it becomes the key in
			// m_sipCstaDialogs.
			csipCSTADialog.callId = getNewCallId();
			sIPRequest.setCallId(csipCSTADialog.callId);
			// The CSeq header takes the dialog's current value, then the stored counter is
			// incremented, so the next re-INVITE on this dialog uses the following number.
			CSeq cSeqHeader = headerFactory.createCSeqHeader(csipCSTADialog.cseq, CProviderText.InviteMethod);
			sIPRequest.setCSeq(cSeqHeader);
			csipCSTADialog.cseq++;
			MaxForwards maxForwardsHeader = headerFactory.createMaxForwardsHeader(70);
			sIPRequest.setMaxForwards(maxForwardsHeader);
			sIPRequest.setVia(getMyVias());
			sIPRequest.addHeader(getMyUa());
			if (m_sipGruu != null)
			{
				sIPRequest.addHeader(headerFactory.createHeader(CProviderText.ApplicationHeader, m_sipGruu));
			}
			sIPRequest.addHeader(headerFactory.createContentDispositionHeader(CProviderText.ContentDisposition));
			sIPRequest.addHeader(headerFactory.createMaxForwardsHeader(70));
			// The dialog is registered before the bytes are sent, so a response handled by the
			// table can find it even if it arrives quickly.
			m_sipCstaDialogs.Add(csipCSTADialog.callId, csipCSTADialog);
			ContentType contentTypehr = headerFactory.createContentTypeHeader("application", CProviderText.ContentSubType);
			sIPRequest.setContent(xmlCSTA, contentTypehr);
			byte[] message = sIPRequest.encodeAsBytes();
			// With no network client from a register dialog, the message goes over the default
			// connection. Otherwise it goes to that device's client.
			if (networkClient == null)
			{
				SendPDU(message);
			}
			else
			{
				SendPDUToDevice(message, networkClient);
			}
			if (bSipParserTrace)
			{
				printSipProviderMessage(sIPRequest.ToString(), CProviderText.SentLabel);
			}
			// The invoke ID uses the original device and the CSeq actually written into the
			// request. If the device is not numeric, this throws after the message has already
			// been sent.
			return getInvokeID(invokeDevice, sIPRequest.getCSeqNumber());
		}

		/// <summary>
		/// Sends a new INVITE inside an existing dialog and returns -1 without sending if the
		/// device has no dialog. The Request-URI, From, To, Contact and Call-ID are copied from the
		/// dialog, while Via gets a new branch.
		/// </summary>
		public long SendSipReInvite(string device, string xmlCSTA)
		{
			HeaderFactory headerFactory = new HeaderFactory();
			CSipCSTADialog sipRegisterDialogByDevice = getSipRegisterDialogByDevice(device);
			object networkClient = null;
			if (sipRegisterDialogByDevice != null)
			{
				networkClient = sipRegisterDialogByDevice.networkClient;
			}
			CSipCSTADialog sipDialogByDevice = getSipDialogByDevice(device);
			if (sipDialogByDevice == null)
			{
				ClTrace.WriteLine(CProviderText.MissingDialogTrace, new object[]
				{
					device
				});
				return -1L;
			}
			SIPRequest sIPRequest = new SIPRequest();
			sIPRequest.setMethod(CProviderText.InviteMethod);
			sIPRequest.setRequestURI(sipDialogByDevice.inviteUri);
			sIPRequest.setFrom(sipDialogByDevice.from);
			sIPRequest.setTo(sipDialogByDevice.to);
			sIPRequest.setHeader(sipDialogByDevice.myContact);
			sIPRequest.setCallId(sipDialogByDevice.callId);
			CSeq cSeqHeader = headerFactory.createCSeqHeader(sipDialogByDevice.cseq, CProviderText.InviteMethod);
			sIPRequest.setCSeq(cSeqHeader);
			sipDialogByDevice.cseq++;
			MaxForwards maxForwardsHeader = headerFactory.createMaxForwardsHeader(70);
			sIPRequest.setMaxForwards(maxForwardsHeader);
			sIPRequest.setVia(getMyVias());
			sIPRequest.addHeader(getMyUa());
			if (m_sipGruu != null)
			{
				sIPRequest.addHeader(headerFactory.createHeader(CProviderText.ApplicationHeader, m_sipGruu));
			}
			sIPRequest.addHeader(headerFactory.createContentDispositionHeader(CProviderText.ContentDisposition));
			sIPRequest.addHeader(headerFactory.createMaxForwardsHeader(70));
			ContentType contentTypehr = headerFactory.createContentTypeHeader("application", CProviderText.ContentSubType);
			// Unlike the first INVITE, this body is prefixed with the multipart boundary constant
			// before being set as application/csta+xml content.
			xmlCSTA = CProviderText.ContentPrefix + xmlCSTA;
			sIPRequest.setContent(xmlCSTA, contentTypehr);
			byte[] message = sIPRequest.encodeAsBytes();
			if (networkClient == null)
			{
				SendPDU(message);
			}
			else
			{
				SendPDUToDevice(message, networkClient);
			}
			if (bSipParserTrace)
			{
				printSipProviderMessage(sIPRequest.ToString(), CProviderText.SentLabel);
			}
			// Unlike SendSipInvite, this passes device itself to getInvokeID, so the device must
			// parse as an integer.
			return getInvokeID(device, sIPRequest.getCSeqNumber());
		}

		/// <summary>
		/// Contact for the server's own CSTA user at the local address and port, over TCP.
		/// </summary>
		public Contact getMyContact()
		{
			Contact contact = new Contact();
			SipURI sipURI = new SipURI();
			HostPort hostPort = new HostPort();
			Host host = new Host(localEndPoint.Address.ToString());
			hostPort.setPort(localEndPoint.Port);
			hostPort.setHost(host);
			sipURI.setHostPort(hostPort);
			sipURI.setUser(CProviderText.ServerUser);
			sipURI.setParameter(CProviderText.TransportParameter, CProviderText.TransportValue);
			SipAddress sipAddress = new SipAddress();
			sipAddress.setURI(sipURI);
			contact.setAddress(sipAddress);
			return contact;
		}

		/// <summary>
		/// Same as the parameterless overload, but with the given device as the user part.
		/// </summary>
		public Contact getMyContact(string device)
		{
			Contact contact = new Contact();
			SipURI sipURI = new SipURI();
			HostPort hostPort = new HostPort();
			Host host = new Host(localEndPoint.Address.ToString());
			hostPort.setPort(localEndPoint.Port);
			hostPort.setHost(host);
			sipURI.setHostPort(hostPort);
			sipURI.setUser(device);
			sipURI.setParameter(CProviderText.TransportParameter, CProviderText.TransportValue);
			SipAddress sipAddress = new SipAddress();
			sipAddress.setURI(sipURI);
			contact.setAddress(sipAddress);
			return contact;
		}

		/// <summary>
		/// The phone number goes only into the display name, and the URI user stays the server's
		/// CSTA user. A new random tag is made on every call.
		/// </summary>
		public From getMyFrom(string phoneNumber)
		{
			From from = new From();
			SipURI sipURI = new SipURI();
			sipURI.setHost(localEndPoint.Address.ToString());
			sipURI.setUser(CProviderText.ServerUser);
			SipAddress sipAddress = new SipAddress();
			sipAddress.setDisplayName(phoneNumber);
			sipAddress.setURI(sipURI);
			from.setAddress(sipAddress);
			string newTag = Utils.generateTag();
			from.setTag(newTag);
			return from;
		}

		/// <summary>
		/// Uses appname as both the URI user and the display name at the local host, with a new tag
		/// on every call.
		/// </summary>
		public From getMyApplicationFrom(string appname)
		{
			From from = new From();
			SipURI sipURI = new SipURI();
			sipURI.setHost(localEndPoint.Address.ToString());
			sipURI.setUser(appname);
			SipAddress sipAddress = new SipAddress();
			sipAddress.setDisplayName(appname);
			sipAddress.setURI(sipURI);
			from.setAddress(sipAddress);
			string newTag = Utils.generateTag();
			from.setTag(newTag);
			return from;
		}

		/// <summary>
		/// Addresses the remote side's CSTA user. No tag is set and no port is put in the URI.
		/// </summary>
		public To getMyTo()
		{
			To to = new To();
			SipURI sipURI = new SipURI();
			sipURI.setHost(endPoint.Address.ToString());
			sipURI.setUser(CProviderText.ServerUser);
			SipAddress sipAddress = new SipAddress();
			sipAddress.setDisplayName(CProviderText.ServerUser);
			sipAddress.setURI(sipURI);
			to.setAddress(sipAddress);
			return to;
		}

		/// <summary>
		/// The host comes from the given endpoint's address, and its port is not used.
		/// </summary>
		public To getMyToEndPoint(string toDevice, IPEndPoint toPoint)
		{
			To to = new To();
			SipURI sipURI = new SipURI();
			sipURI.setHost(toPoint.Address.ToString());
			sipURI.setUser(toDevice);
			SipAddress sipAddress = new SipAddress();
			sipAddress.setDisplayName(toDevice);
			sipAddress.setURI(sipURI);
			to.setAddress(sipAddress);
			return to;
		}

		public To getMyTo(string name)
		{
			To to = new To();
			SipURI sipURI = new SipURI();
			sipURI.setHost(endPoint.Address.ToString());
			sipURI.setUser(name);
			SipAddress sipAddress = new SipAddress();
			sipAddress.setDisplayName(name);
			sipAddress.setURI(sipURI);
			to.setAddress(sipAddress);
			return to;
		}

		/// <summary>
		/// Returns a one-element list for setVia: a TCP Via with the local address and port and a
		/// new branch ID. Each call yields a different branch, so each request is a separate
		/// transaction.
		/// </summary>
		public ArrayList getMyVias()
		{
			HeaderFactory headerFactory = new HeaderFactory();
			ArrayList arrayList = new ArrayList();
			Via item = headerFactory.createViaHeader(localEndPoint.Address.ToString(), localEndPoint.Port, CProviderText.Transport, Utils.generateBranchId());
			arrayList.Add(item);
			return arrayList;
		}

		/// <summary>
		/// Same as getMyVias, but with UDP as the transport token.
		/// </summary>
		public ArrayList getMyUdpVias()
		{
			HeaderFactory headerFactory = new HeaderFactory();
			ArrayList arrayList = new ArrayList();
			Via item = headerFactory.createViaHeader(localEndPoint.Address.ToString(), localEndPoint.Port, CProviderText.UdpTransport, Utils.generateBranchId());
			arrayList.Add(item);
			return arrayList;
		}

		/// <summary>
		/// The User-Agent header carries a single product token taken from CProviderText.
		/// </summary>
		public UserAgent getMyUa()
		{
			HeaderFactory headerFactory = new HeaderFactory();
			ArrayList arrayList = new ArrayList();
			arrayList.Add(CProviderText.UserAgentName);
			return headerFactory.createUserAgentHeader(arrayList);
		}

		public string getNewCallId()
		{
			return Guid.NewGuid().ToString() + CProviderText.CallIdSuffix;
		}
	}
}
