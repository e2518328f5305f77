/*
 * Sends a retrieve-call request for this device over whichever transport its protocol or phone
 * type uses. The two CSTA overloads build an XML RetrieveCall PDU from the given connection, send
 * it through the shared provider while holding the provider's lock, and record the returned invoke
 * id and the current action on the device. The phone-based paths ask the provider for the phone's
 * HTTP address and version. YlkRetrieveCall fills raw HTTP POST templates, then either posts them
 * itself or hands them to the user as a MakeCallCallBack generic event, depending on the
 * provider's m_httpDirectRoot flag. Every public method catches exceptions, logs them and returns
 * Error_Generique; otherwise it returns 0 unless it sets another error code.
 */
#region System
using System;
using System.Text;
#endregion System

#region TWS/Framework
using Telvirex.TWS.GenericClass;
using TWS_Context;
using TWS_Database;
using TWS_Logger;
#endregion TWS/Framework

namespace Telvirex.TWS.Server.CTI
{
	public partial class Device
	{
		/// <summary>
		/// Ed3 retrieve: builds the RetrieveCall from the given connection and picks the send
		/// routine from the configured PBX type.
		/// </summary>
		public TWS_Constants.EError CSTAp3RetrieveCall(CSTAp3XMLEd3.Ed3.ConnectionID connection)
		{
			TWS_Constants.EError err = 0;
			try
			{
				TWS_Logger.ClTrace.WriteLine("2060", m_Device);

				// The caller's connection gets its device number overwritten with telURIToTel()
				// before it is copied into CallToBeRetrieved, so that change is still visible in
				// the caller's object after return.
				CSTAp3XMLEd3.Ed3.RetrieveCall ackInitialized = new CSTAp3XMLEd3.Ed3.RetrieveCall();
				((CSTAp3XMLEd3.Ed3.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = telURIToTel();
				((CSTAp3XMLEd3.Ed3.ConnectionID)ackInitialized.CallToBeRetrieved).SetValue(connection);

                // The provider lock spans the send and the writes to m_currentInvId and
                // m_currentAction, so other code that locks the same provider cannot run between
                // the send and this bookkeeping.
                lock (m_provider)
                {
                    // The PBX type selects the transport. The five types listed first send the PDU
                    // as XML. PbxType_PBXnSIP sends it over HTTP with the provider link's username
                    // and password. The three types listed last, and any type not listed, go
                    // through SIP INFO.
                    switch (m_pbxType)
                    {
                        // pbx aastra
                        case TWS_Constants.EPbxType.PbxType_AastraPC2GLGApatch:
                        case TWS_Constants.EPbxType.PbxType_AastraPC2GLGAundo:
                        case TWS_Constants.EPbxType.PbxType_AastraEC500:
                        // pbx cisco
                        case TWS_Constants.EPbxType.PbxType_Cisco:
                        case TWS_Constants.EPbxType.eCSTAXmlTSAPI:
                            m_currentInvId = m_provider.SendXmlEd3PDU(ackInitialized);
                        break;

                        case TWS_Constants.EPbxType.PbxType_PBXnSIP:
                            // The as-cast yields null when m_provider is not a CProvider; the
                            // NullReferenceException that follows is caught below and reported as
                            // Error_Generique.
                            m_currentInvId = m_provider.SendHTTPPDU(m_Device, ackInitialized, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password);
                        break;

                        // pbx3cx
                        case TWS_Constants.EPbxType.PbxType_ipPbx3Cx:
                        // pbx a3c
                        case TWS_Constants.EPbxType.PbxType_a3CPbx:
                        // pbx metaswitch
                        case TWS_Constants.EPbxType.PbxType_MetaswitchLapPlugin:
                        default:
                            m_currentInvId = m_provider.SendSipInfoPDU(m_Device, ackInitialized);
                        break;
				    }
					m_currentAction = TWS_Constants.EDeviceAction.Action_RetrieveCall;
					DevicePrintPdu(ackInitialized, ">\r");
					// When the send returns -1, the PDU is printed a second time, this time with a
					// CRLF terminator.
					if (m_currentInvId == -1)
					{
						DevicePrintPdu(ackInitialized, "\r\n");
					}
				}
			}
			catch (Exception e)
			{
                TWS_Logger.CLogger.Error(e, true);
                err = TWS_Constants.EError.Error_Generique;
            }
			return err;
		}

		/// <summary>
		/// Same flow as the Ed3 overload, but with Ed4 types and no PBX-type switch: the PDU always
		/// goes through SendXmlEd4PDU, and the recorded action is Action_RetrieveHoldCall instead
		/// of Action_RetrieveCall.
		/// </summary>
		public TWS_Constants.EError CSTAp3RetrieveCall(CSTAp3XMLEd4.Ed4.ConnectionID connection)
		{
			TWS_Constants.EError err = 0;
			try
			{
				TWS_Logger.ClTrace.WriteLine("2060", m_Device);

				CSTAp3XMLEd4.Ed4.RetrieveCall ackInitialized = new CSTAp3XMLEd4.Ed4.RetrieveCall();
				((CSTAp3XMLEd4.Ed4.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = telURIToTel();
				((CSTAp3XMLEd4.Ed4.ConnectionID)ackInitialized.CallToBeRetrieved).SetValue(connection);

				lock (m_provider)
				{
					m_currentInvId = m_provider.SendXmlEd4PDU(ackInitialized);
					m_currentAction = TWS_Constants.EDeviceAction.Action_RetrieveHoldCall;
					DevicePrintPdu(ackInitialized, ">\r");
					if (m_currentInvId == -1)
					{
						DevicePrintPdu(ackInitialized, "\r\n");
					}
				}
			}
			catch (Exception e)
			{
                TWS_Logger.CLogger.Error(e, true);
                err = TWS_Constants.EError.Error_Generique;
            }

			return err;
		}

		/// <summary>
		/// Sends a series of HTTP POST orders to the phone at ip, and only when the device has more
		/// than one generic connection. First it sends one order with the first body for each
		/// generic connection. Then it sends one order with the second body for each call that the
		/// provider counts for callid. For example, 3 connections and a count of 2 give 3 then 2
		/// messages, 5 in all. There is no exception handling here; YlkRetrieveCall's catch covers
		/// it.
		/// </summary>
		void ylkSelectCallNumber(string callid, string ip, int version)
		{
			// count is fetched before the connection check and only drives the second loop; zero
			// or a negative value sends nothing there.
			int count = ((CProvider)m_provider).getCallNumber(m_Device, callid);

			if (p_genericConnections.Count > 1)
			{
				for (int cpt = 0; cpt < p_genericConnections.Count; cpt++)
				{	
					string sPhoneOrder;
					// The version picks the request path: below 71 the /ipp/ form, 71 and above
					// the page_ip.htm form; headers and body are the same in both.
					if (version < 71)
					{
						// Content-Length: 10 matches the 10-character body after the blank line,
						// so the header and the body text must change together.
						sPhoneOrder = "POST /ipp/$0/ HTTP/1.1\r\nContent-Length: 10\r\nAuthorization: Basic $1\r\nHost: $3\r\nDetect-Actsw-Status: 1\r\nContent-Type: application/x-www-form-urlencoded\nAccept: */*\r\nAccept-Language: zh-CN\r\nUA-CPU: x86\r\nAccept-Encoding: gzip, deflate\r\nUser-Agent: Microsoft-CryptoAPI/6.1\r\nConnection: Keep-Alive\r\n\r\nHmiFlash22";
					}
					else
					{
						sPhoneOrder = "POST /application/ecmhmi/page_ip.htm HTTP/1.1\r\nContent-Length: 10\r\nAuthorization: Basic $1\r\nHost: $3\r\nDetect-Actsw-Status: 1\r\nContent-Type: application/x-www-form-urlencoded\nAccept: */*\r\nAccept-Language: zh-CN\r\nUA-CPU: x86\r\nAccept-Encoding: gzip, deflate\r\nUser-Agent: Microsoft-CryptoAPI/6.1\r\nConnection: Keep-Alive\r\n\r\nHmiFlash22";
					}
					if (((CProvider)m_provider).m_httpDirectRoot)
					{
						sPhoneOrder = System.Text.RegularExpressions.Regex.Replace(sPhoneOrder, "^http://[^/@]*@", "http://");
					}

					// Placeholder substitution runs after the regex, so the credentials inserted
					// here are not touched by it.
					sPhoneOrder = sPhoneOrder.Replace(T0165_HTTP_ACTIP.HTTP_ACTIP_USER, ((CProvider)m_provider).m_pbxLink.Username);
					sPhoneOrder = sPhoneOrder.Replace(T0166_HTTP_ACTIP.HTTP_ACTIP_PASSWORD, ((CProvider)m_provider).m_pbxLink.Password);
					sPhoneOrder = sPhoneOrder.Replace(T0167_HTTP_ACTIP.HTTP_ACTIP_HOST, ip);
					string sMessage = sPhoneOrder;
					
					// With m_httpDirectRoot set, the server posts the order itself under the
					// provider lock. Otherwise the raw request text goes to the user as a
					// MakeCallCallBack event with an empty value.
					if (((CProvider)m_provider).m_httpDirectRoot)
					{
						lock(m_provider)
						{
							m_provider.SendHTTPPDU(m_Device, sMessage, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password);

							m_currentAction = TWS_Constants.EDeviceAction.Action_SelectCallNumber;

							DevicePrintPdu(sPhoneOrder, ">\r");
						}
					}
					else
					{
						CGenericMessageEvent genericEvent = new CGenericMessageEvent("MakeCallCallBack", T0106_MSG_VALUE.Empty, sMessage);
						sendGenericEvent(m_UserGuid, "", genericEvent);
					}
				}

				// Second pass: same templates, substitution and routing, with a different
				// 10-character body, repeated once per counted call; cpt only counts repetitions.
				for (int cpt = 0; cpt < count; cpt++)
				{
					string sPhoneOrder;
					if (version < 71)
					{
						sPhoneOrder = "POST /ipp/$0/ HTTP/1.1\r\nContent-Length: 10\r\nAuthorization: Basic $1\r\nHost: $3\r\nDetect-Actsw-Status: 1\r\nContent-Type: application/x-www-form-urlencoded\nAccept: */*\r\nAccept-Language: zh-CN\r\nUA-CPU: x86\r\nAccept-Encoding: gzip, deflate\r\nUser-Agent: Microsoft-CryptoAPI/6.1\r\nConnection: Keep-Alive\r\n\r\nHmiNlr22A1";
					}
					else
					{
						sPhoneOrder = "POST /application/ecmhmi/page_ip.htm HTTP/1.1\r\nContent-Length: 10\r\nAuthorization: Basic $1\r\nHost: $3\r\nDetect-Actsw-Status: 1\r\nContent-Type: application/x-www-form-urlencoded\nAccept: */*\r\nAccept-Language: zh-CN\r\nUA-CPU: x86\r\nAccept-Encoding: gzip, deflate\r\nUser-Agent: Microsoft-CryptoAPI/6.1\r\nConnection: Keep-Alive\r\n\r\nHmiNlr22A1";
					}
					if (((CProvider)m_provider).m_httpDirectRoot)
					{
						sPhoneOrder = System.Text.RegularExpressions.Regex.Replace(sPhoneOrder, "^http://[^/@]*@", "http://");
					}

					sPhoneOrder = sPhoneOrder.Replace(T0165_HTTP_ACTIP.HTTP_ACTIP_USER, ((CProvider)m_provider).m_pbxLink.Username);
					sPhoneOrder = sPhoneOrder.Replace(T0166_HTTP_ACTIP.HTTP_ACTIP_PASSWORD, ((CProvider)m_provider).m_pbxLink.Password);
					sPhoneOrder = sPhoneOrder.Replace(T0167_HTTP_ACTIP.HTTP_ACTIP_HOST, ip);
					string sMessage = sPhoneOrder;
					
					if (((CProvider)m_provider).m_httpDirectRoot)
					{
						lock (m_provider)
						{
							m_provider.SendHTTPPDU(m_Device, sMessage, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password);
						
							m_currentAction = TWS_Constants.EDeviceAction.Action_SelectCallNumber;

							DevicePrintPdu(sPhoneOrder, ">\r");
						}
					}
					else
					{
						CGenericMessageEvent genericEvent = new CGenericMessageEvent("MakeCallCallBack", T0106_MSG_VALUE.Empty, sMessage);
						sendGenericEvent(m_UserGuid, "", genericEvent);
					}
				}
			}
		}

		/// <summary>
		/// Retrieves a call on a phone reached over HTTP. With more than one generic connection it
		/// first runs ylkSelectCallNumber for this connection's id and then sends the retrieve
		/// order. With one or no connections it sends the retrieve order directly. Both branches
		/// build the same request.
		/// </summary>
		public TWS_Constants.EError YlkRetrieveCall(CGenericConnection connection)
		{
			TWS_Constants.EError err = 0;
			try
			{
				TWS_Logger.ClTrace.WriteLine("2060", m_Device);

				// retrieve IP

				string sIP = ((CProvider)m_provider).getMyHTTPAddress(m_Device);
				int version = ((CProvider)m_provider).getMyVersion(m_Device);
				// A null, empty or whitespace address returns Error_Missing_Device without sending
				// anything.
				if (!String.IsNullOrWhiteSpace(sIP))
				{
					// The selection orders go out before the retrieve order. In direct mode each
					// message takes the provider lock separately, so other provider users may
					// interleave between them.
					if (p_genericConnections.Count > 1)
					{
						// select the call first
						ylkSelectCallNumber(connection.m_connectionId, sIP, version);
						string sPhoneOrder;
						
						if (version < 71)
						{
							// Content-Length: 12 matches the 12-character body, so header and body
							// must be edited together.
							sPhoneOrder = "POST /ipp/$0/ HTTP/1.1\r\nContent-Length: 12\r\nAuthorization: Basic $1\r\nHost: $3\r\nDetect-Actsw-Status: 1\r\nContent-Type: application/x-www-form-urlencoded\nAccept: */*\r\nAccept-Language: zh-CN\r\nUA-CPU: x86\r\nAccept-Encoding: gzip, deflate\r\nUser-Agent: Microsoft-CryptoAPI/6.1\r\nConnection: Keep-Alive\r\n\r\nDialB2BReqCs";
						}
						else
						{
							sPhoneOrder = "POST /application/ecmhmi/page_ip.htm HTTP/1.1\r\nContent-Length: 12\r\nAuthorization: Basic $1\r\nHost: $3\r\nDetect-Actsw-Status: 1\r\nContent-Type: application/x-www-form-urlencoded\nAccept: */*\r\nAccept-Language: zh-CN\r\nUA-CPU: x86\r\nAccept-Encoding: gzip, deflate\r\nUser-Agent: Microsoft-CryptoAPI/6.1\r\nConnection: Keep-Alive\r\n\r\nDialB2BReqCs";
						}
						if (((CProvider)m_provider).m_httpDirectRoot)
						{
							sPhoneOrder = System.Text.RegularExpressions.Regex.Replace(sPhoneOrder, "^http://[^/@]*@", "http://");
						}

						sPhoneOrder = sPhoneOrder.Replace(T0165_HTTP_ACTIP.HTTP_ACTIP_USER, ((CProvider)m_provider).m_pbxLink.Username);
						sPhoneOrder = sPhoneOrder.Replace(T0166_HTTP_ACTIP.HTTP_ACTIP_PASSWORD, ((CProvider)m_provider).m_pbxLink.Password);
						sPhoneOrder = sPhoneOrder.Replace(T0167_HTTP_ACTIP.HTTP_ACTIP_HOST, sIP);
						string sMessage = sPhoneOrder;
					
						if (((CProvider)m_provider).m_httpDirectRoot)
						{
							lock(m_provider)
							{
								m_provider.SendHTTPPDU(m_Device, sMessage, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password);

								// In direct mode, the action recorded for the retrieve order
								// itself is Action_SelectCallNumber.
								m_currentAction = TWS_Constants.EDeviceAction.Action_SelectCallNumber;

								DevicePrintPdu(sPhoneOrder, ">\r");
							}
						}
						else
						{
							CGenericMessageEvent genericEvent = new CGenericMessageEvent("MakeCallCallBack", T0106_MSG_VALUE.Empty, sMessage);
							sendGenericEvent(m_UserGuid, "", genericEvent);
						}
					}
					else
					{
						string sPhoneOrder;
						if (version < 71)
						{
							sPhoneOrder = "POST /ipp/$0/ HTTP/1.1\r\nContent-Length: 12\r\nAuthorization: Basic $1\r\nHost: $3\r\nDetect-Actsw-Status: 1\r\nContent-Type: application/x-www-form-urlencoded\nAccept: */*\r\nAccept-Language: zh-CN\r\nUA-CPU: x86\r\nAccept-Encoding: gzip, deflate\r\nUser-Agent: Microsoft-CryptoAPI/6.1\r\nConnection: Keep-Alive\r\n\r\nDialB2BReqCs";
						}
						else
						{
							sPhoneOrder = "POST /application/ecmhmi/page_ip.htm HTTP/1.1\r\nContent-Length: 12\r\nAuthorization: Basic $1\r\nHost: $3\r\nDetect-Actsw-Status: 1\r\nContent-Type: application/x-www-form-urlencoded\nAccept: */*\r\nAccept-Language: zh-CN\r\nUA-CPU: x86\r\nAccept-Encoding: gzip, deflate\r\nUser-Agent: Microsoft-CryptoAPI/6.1\r\nConnection: Keep-Alive\r\n\r\nDialB2BReqCs";
						}
						if (((CProvider)m_provider).m_httpDirectRoot)
						{
							sPhoneOrder = System.Text.RegularExpressions.Regex.Replace(sPhoneOrder, "^http://[^/@]*@", "http://");
						}

						sPhoneOrder = sPhoneOrder.Replace(T0165_HTTP_ACTIP.HTTP_ACTIP_USER, ((CProvider)m_provider).m_pbxLink.Username);
						sPhoneOrder = sPhoneOrder.Replace(T0166_HTTP_ACTIP.HTTP_ACTIP_PASSWORD, ((CProvider)m_provider).m_pbxLink.Password);
						sPhoneOrder = sPhoneOrder.Replace(T0167_HTTP_ACTIP.HTTP_ACTIP_HOST, sIP);
						string sMessage = sPhoneOrder;
					
						if (((CProvider)m_provider).m_httpDirectRoot)
						{
							lock(m_provider)
							{
								m_provider.SendHTTPPDU(m_Device, sMessage, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password);

								m_currentAction = TWS_Constants.EDeviceAction.Action_SelectCallNumber;

								DevicePrintPdu(sPhoneOrder, ">\r");
							}
						}
						else
						{
							CGenericMessageEvent genericEvent = new CGenericMessageEvent("MakeCallCallBack", T0106_MSG_VALUE.Empty, sMessage);
							sendGenericEvent(m_UserGuid, "", genericEvent);
						}
					}

				}
				else
				{
					err = TWS_Constants.EError.Error_Missing_Device;
				}
			}
			catch (Exception e)
			{
                TWS_Logger.CLogger.Error(e, true);
                err = TWS_Constants.EError.Error_Generique;
            }

			return err;
		}

		/// <summary>
		/// If the provider has an HTTP address for the device, sends a MakeCallCallBack generic
		/// event with an empty message to the user, whatever the number of connections. A blank
		/// address gives Error_Missing_Device.
		/// </summary>
		public TWS_Constants.EError AastraPhoneRetrieveCall(CGenericConnection connection)
		{
			TWS_Constants.EError err = 0;
			try
			{
				TWS_Logger.ClTrace.WriteLine("2064", m_Device);

				// retrieve IP
				string sIP = ((CProvider)m_provider).getMyHTTPAddress(m_Device);
				int version = ((CProvider)m_provider).getMyVersion(m_Device);

				if (!String.IsNullOrWhiteSpace(sIP))
				{
					if (p_genericConnections.Count > 1)
					{
						string sPhoneOrder = string.Empty;
						CGenericMessageEvent genericEvent = new CGenericMessageEvent("MakeCallCallBack", T0106_MSG_VALUE.Empty, sPhoneOrder);
						sendGenericEvent(m_UserGuid, "", genericEvent);
					}
					else
					{
						string sPhoneOrder = string.Empty;
						CGenericMessageEvent genericEvent = new CGenericMessageEvent("MakeCallCallBack", T0106_MSG_VALUE.Empty, sPhoneOrder);
						sendGenericEvent(m_UserGuid, "", genericEvent);
					}
				}
				else
				{
					err = TWS_Constants.EError.Error_Missing_Device;
				}
			}
			catch (Exception e)
			{
				TWS_Logger.CLogger.Error(e, true);
				err = TWS_Constants.EError.Error_Generique;
			}

			return err;
		}

		/// <summary>
		/// Same behaviour as AastraPhoneRetrieveCall; only the trace id written differs.
		/// </summary>
		public TWS_Constants.EError AndroidRetrieveCall(CGenericConnection connection)
		{
			TWS_Constants.EError err = 0;
			try
			{
				TWS_Logger.ClTrace.WriteLine("2065", m_Device);

				// retrieve IP
				string sIP = ((CProvider)m_provider).getMyHTTPAddress(m_Device);
				int version = ((CProvider)m_provider).getMyVersion(m_Device);

				if (!String.IsNullOrWhiteSpace(sIP))
				{
					if (p_genericConnections.Count > 1)
					{
						string sPhoneOrder = string.Empty;
						CGenericMessageEvent genericEvent = new CGenericMessageEvent("MakeCallCallBack", T0106_MSG_VALUE.Empty, sPhoneOrder);
						sendGenericEvent(m_UserGuid, "", genericEvent);
					}
					else
					{
						string sPhoneOrder = string.Empty;
						CGenericMessageEvent genericEvent = new CGenericMessageEvent("MakeCallCallBack", T0106_MSG_VALUE.Empty, sPhoneOrder);
						sendGenericEvent(m_UserGuid, "", genericEvent);
					}
				}
				else
				{
					err = TWS_Constants.EError.Error_Missing_Device;
				}
			}
			catch (Exception e)
			{
				TWS_Logger.CLogger.Error(e, true);
				err = TWS_Constants.EError.Error_Generique;
			}

			return err;
		}
	}
}
