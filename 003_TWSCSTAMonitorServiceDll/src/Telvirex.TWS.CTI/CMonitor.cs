/*
 * Decodes CSTA protocol data units from CTI providers in several flavours: XML Edition 4 service
 * responses, ASN.1 phase 1, 2 and 3 invokes, and XML Edition 3 events. Each one is routed to the
 * Device it concerns in the shared Devices collection. Devices are looked up by invoke id and
 * provider, by monitor cross-reference id, or by a device number taken from the PDU extensions,
 * and the matched Device then handles the event itself. An ASN.1 event whose cross-reference id
 * matches no device is passed to a stop-monitor call, except for some PBX types. For one PBX type,
 * a vendor security event is answered with an escape request that carries a response built by the
 * static hashing helpers.
 */
namespace Telvirex.TWS.Server.CTI
{
	using System;
	using System.Web.Services;
	using System.Diagnostics ;
	using System.ServiceModel;
	using System.Threading ;

	using Unigone.Asn1RT ;

	using Telvirex.TWS.GenericClass ;
	using TWS_Constants ;
	using TWS_Database;

	using TWSLogger	= TWS_Logger;

	using Unigone.Asn1RT.Type;
	using System.Security.Cryptography;

	#region CMonitor

	/// <summary>
	/// This class listen to CSTA Events and dispatch Events to Clients which registered to Device (CallMonitorStartCTI)/(CallMonitorStopCTI)
	/// </summary>
	public partial class CMonitor : CGenericMonitor, IMonitor, IGenericMonitor
	{
		#region CSTAp3 XML Ed4
		/// <summary>
		/// Branches on the response kind. Only MonitorStart looks the device up by invoke id and
		/// provider. MonitorStop, ConsultationCall and GetForwarding find it by the device number
		/// that ExtractDeviceFromURITel takes from Extensions. Other kinds return null.
		/// </summary>
		public Device DecodeCSTAp3Ed4XmlreturnResult(string providerId, long invokeID, ref CSTAp3XMLEd4.PDUS.ServiceResponsePDU m_pdu)
		{
			Device								l_device	= null;

			try
			{
				if (m_pdu.IsMonitorStartResponse())
				{
					CSTAp3XMLEd4.Ed4.MonitorStartResponse l_event = (CSTAp3XMLEd4.Ed4.MonitorStartResponse) m_pdu.MonitorStartResponse;	
					string l_crossId = l_event.monitorCrossRefID().PrintableValue;
				
				    l_device = Devices.GetByInvIdProviderId(invokeID, providerId) as Device;
				    if (l_device != null)
					{
						l_device.onCSTAp3Ed4XmlMonitorStartResult(providerId, l_event);
				    }
					// The event is set even when no device matched, so anything waiting on it is
					// released whether or not the start result was applied.
					m_evtServiceCx.Set();
				}
				else if (m_pdu.IsMonitorStopResponse())
				{
					CSTAp3XMLEd4.Ed4.MonitorStopResponse l_event = (CSTAp3XMLEd4.Ed4.MonitorStopResponse) m_pdu.MonitorStopResponse;
				    string l_DevId = ExtractDeviceFromURITel(l_event.Extensions.PrintableValue);
			
					if (l_DevId != null)
					{
						l_device = Devices[l_DevId] as Device;

						// Clearing m_CrossId means GetByCrossId in the invoke decoders no longer
						// finds this device for its old monitor cross-reference.
						if (l_device != null)
							l_device.m_CrossId = null;
					}
				}
				else if (m_pdu.IsSystemStatusResponse())
				{
					// A system status response only increments the provider's m_RecvAudit counter.
					// genericProvider[providerId] must hold a CGenericProvider, or the cast throws
					// and the catch logs it.
					CSTAp3XMLEd4.Ed4.SystemStatusResponse l_event3 = (CSTAp3XMLEd4.Ed4.SystemStatusResponse) m_pdu.SystemStatusResponse;				
					((CGenericProvider)genericProvider[providerId]).m_RecvAudit++;
				}
				else if (m_pdu.IsMakeCallResponse())
				{
					CSTAp3XMLEd4.Ed4.MakeCallResponse l_event = (CSTAp3XMLEd4.Ed4.MakeCallResponse) m_pdu.MakeCallResponse;
				}
				else if (m_pdu.IsConsultationCallResponse())
				{
					CSTAp3XMLEd4.Ed4.ConsultationCallResponse l_event3 = (CSTAp3XMLEd4.Ed4.ConsultationCallResponse) m_pdu.ConsultationCallResponse;
					string l_DevId = ExtractDeviceFromURITel(l_event3.Extensions.PrintableValue);

					if (l_DevId != null)
					{
						l_device = Devices[l_DevId] as Device;

						if (l_device != null)
						{
							// The initiated call's printable value is kept on the device in
							// m_CCORef.
							l_device.m_CCORef = l_event3.InitiatedCall.PrintableValue;
						}
					}
				}
				else if (m_pdu.IsGetForwardingResponse())
				{
					CSTAp3XMLEd4.Ed4.GetForwardingResponse l_event3 = (CSTAp3XMLEd4.Ed4.GetForwardingResponse) m_pdu.GetForwardingResponse;
					int											l_i;
					int											l_iCount	= l_event3.ForwardingList.Length;
					// A new CForwardInfo replaces the device's previous one whole, so nothing from
					// its earlier forwarding info is carried over.
					CForwardInfo								l_newInfo	= new CForwardInfo();

					// Count is the full list length, including entries whose ForwardStatus is
					// false.
					l_newInfo.Count = l_event3.ForwardingList.Length;

					for (l_i = 0; l_i < l_iCount; l_i++)
					{
						// Only active entries fill a field. Example: three items with type 0
						// active, type 1 inactive and type 2 active set Imm and NoAns, leave Busy
						// untouched, and give Count 3.
						if (((CSTAp3XMLEd4.Ed4.ForwardListItem)l_event3.ForwardingList.ForwardListItem_list[l_i]).ForwardStatus.Equals(true))
						{
							// Each numeric ForwardingType selects one destination field. A code
							// outside 0 to 8 matches no case and is skipped, and a later active
							// entry of the same type overwrites an earlier one.
							switch(((CSTAp3XMLEd4.Ed4.ForwardListItem)l_event3.ForwardingList.ForwardListItem_list[l_i]).ForwardingType)
							{
								case 2:	l_newInfo.NoAns = ((CSTAp3XMLEd4.Ed4.DeviceID)((CSTAp3XMLEd4.Ed4.ForwardListItem)l_event3.ForwardingList.ForwardListItem_list[l_i]).ForwardDN).Number; break;
								case 6:	l_newInfo.NoAnsExt = ((CSTAp3XMLEd4.Ed4.DeviceID)((CSTAp3XMLEd4.Ed4.ForwardListItem)l_event3.ForwardingList.ForwardListItem_list[l_i]).ForwardDN).Number; break;
								case 5:	l_newInfo.NoAnsInt = ((CSTAp3XMLEd4.Ed4.DeviceID)((CSTAp3XMLEd4.Ed4.ForwardListItem)l_event3.ForwardingList.ForwardListItem_list[l_i]).ForwardDN).Number; break;
								case 1:	l_newInfo.Busy = ((CSTAp3XMLEd4.Ed4.DeviceID)((CSTAp3XMLEd4.Ed4.ForwardListItem)l_event3.ForwardingList.ForwardListItem_list[l_i]).ForwardDN).Number; break;
								case 4:	l_newInfo.BusyExt = ((CSTAp3XMLEd4.Ed4.DeviceID)((CSTAp3XMLEd4.Ed4.ForwardListItem)l_event3.ForwardingList.ForwardListItem_list[l_i]).ForwardDN).Number; break;
								case 3:	l_newInfo.BusyInt = ((CSTAp3XMLEd4.Ed4.DeviceID)((CSTAp3XMLEd4.Ed4.ForwardListItem)l_event3.ForwardingList.ForwardListItem_list[l_i]).ForwardDN).Number; break;
								case 0:	l_newInfo.Imm = ((CSTAp3XMLEd4.Ed4.DeviceID)((CSTAp3XMLEd4.Ed4.ForwardListItem)l_event3.ForwardingList.ForwardListItem_list[l_i]).ForwardDN).Number; break;
								case 8:	l_newInfo.ImmExt = ((CSTAp3XMLEd4.Ed4.DeviceID)((CSTAp3XMLEd4.Ed4.ForwardListItem)l_event3.ForwardingList.ForwardListItem_list[l_i]).ForwardDN).Number; break;
								case 7:	l_newInfo.ImmInt = ((CSTAp3XMLEd4.Ed4.DeviceID)((CSTAp3XMLEd4.Ed4.ForwardListItem)l_event3.ForwardingList.ForwardListItem_list[l_i]).ForwardDN).Number; break;
							}
						}
					}

					// The device is looked up only after the info is built. If no device matches,
					// the new forwarding info is discarded.
					string	l_DevId	= ExtractDeviceFromURITel(l_event3.Extensions.PrintableValue);

					if (l_DevId != null)
					{
						l_device = Devices[l_DevId] as Device;

						if (l_device != null)
						{
							l_device.m_forwardInfo = l_newInfo;
						}
					}
				}
				// Runs for every response kind, handled or not, but is skipped when an exception
				// was thrown earlier in the try block.
				removeDeviceRequest(invokeID);

			}
			catch (Exception e)
			{
				// Any failure is logged with the domain name and exception details, and the device
				// found so far, possibly null, is still returned.
				TWSLogger::ClTraceEvt.WriteEvt(StringTable.Get(67758), EventLogEntryType.Error, new object[] {m_domain.Name, e.Message, e.Source, e.StackTrace});
			}
			return(l_device);
		
		}
		#endregion

		#region CSTA p1 ASN.1

		/// <summary>
		/// Decode CSTAp1 ASN.1 PDU Invoke
		/// </summary>
		/// <param name="providerId">String Handler of CTI Provider</param>
		public Device DecodeCSTAp1invoke(string providerId, ref CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
		{
			Device l_device = null;

			try
			{
				// Only Invoke PDUs are handled; any other ROS PDU returns null.
				if (m_pdu.IsInvoke())
				{
					if (m_pdu.Invoke.Argument is CSTAp1V3.CSTA_system_status.SystemStatusArgument)
					{
						DecodeCSTAp1SystemStatusArgument(providerId, ref m_pdu);
					}
					else if (m_pdu.Invoke.Argument is CSTAp1V3.CSTA_event_report_definitions.CSTAEventReportArgument)
					{
						string		l_crossRefId	= null;

						CSTAp1V3.CSTA_event_report_definitions.CSTAEventReportArgument		l_event	= (CSTAp1V3.CSTA_event_report_definitions.CSTAEventReportArgument) m_pdu.Invoke.Argument;
						// The cross-reference id is taken in hex string form, the key GetByCrossId
						// matches against for this provider.
						l_crossRefId = l_event.crossRefIdentifier().HexStringValue;

						l_device = Devices.GetByCrossId(providerId, l_crossRefId) as Device;
					
						// An unknown cross-reference id is always handed to CSTAp1_StopCTIMonitor
						// here, unlike the p2 and p3 decoders, which exempt some PBX types.
						if (l_device != null)
							l_device.onCSTAp1EventReportArgument(l_event);
						else
							CSTAp1_StopCTIMonitor(providerId, l_crossRefId);
				    }
				}
			}
			catch (Exception e)
			{
				TWSLogger::ClTraceEvt.WriteEvt(StringTable.Get(67758), EventLogEntryType.Error, new object[] {m_domain.Name, e.Message, e.Source, e.StackTrace});
			}
			return(l_device);

		}
		#endregion

		#region CSTA p2 ASN.1

		/// <summary>
		/// Decode CSTAp2 ASN.1 PDU Invoke
		/// </summary>
		/// <param name="providerId">String Handler of CTI Provider</param>
		public Device DecodeCSTAp2invoke(string providerId, ref CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
		{
			Device l_device = null;

			try
			{
				// l_provider must be non-null whenever no device matches, because m_pbxType is
				// read in that case. Otherwise the exception is logged.
				CGenericProvider l_provider = genericProvider[providerId] as CGenericProvider;

				if (m_pdu.IsInvoke())
				{
					if (m_pdu.Invoke.Argument is CSTAp2V3.CSTA_system_status.SystemStatusArgument)
					{
						DecodeCSTAp2SystemStatusArgument(providerId, ref m_pdu);
					}
					else if (m_pdu.Invoke.Argument is CSTAp2V3.CSTA_event_report_definitions.CSTAEventReportArgument)
					{
						string		l_crossRefId	= null;

						CSTAp2V3.CSTA_event_report_definitions.CSTAEventReportArgument		l_event	= (CSTAp2V3.CSTA_event_report_definitions.CSTAEventReportArgument) m_pdu.Invoke.Argument;
						l_crossRefId = l_event.crossRefIdentifier().HexStringValue;

						l_device = Devices.GetByCrossId(providerId, l_crossRefId) as Device;

						// For a Fortemedia PBX an event with an unknown cross-reference id is
						// ignored entirely, with no stop call and no device handling.
						if ((l_device == null)&&(l_provider.m_pbxType != EPbxType.ePbxFortemedia))
						{
							// On court circuite le stopCTIMonitor car certains PBX (comme Nec SV8100) remettent périodiquement
							// des évènements de maintenance à la fin d'un appel. Ce qui a pour effet d'effacer le device de l'appel.
							// Le cross_id de maintenance n'est pas le même que celui d'écoute de l'agent (!!!)
							if (!l_event.EventSpecificInfo.IsMaintenanceEvent())
							{
								CSTAp2_StopCTIMonitor(providerId, l_crossRefId);
							}
						}	
						else if (l_device != null)
							l_device.onCSTAp2EventReportArgument(l_event);

				    }
				}
			}
			catch (Exception e)
			{
				TWSLogger::ClTraceEvt.WriteEvt(StringTable.Get(67758), EventLogEntryType.Error, new object[] {m_domain.Name, e.Message, e.Source, e.StackTrace});
			}
			return(l_device);

		}
		#endregion

		#region CSTA p3 ASN.1

        /// <summary>
        /// Encodes text with Encoding.Default, the system code page. BitConverter.ToString gives
        /// uppercase byte pairs separated by hyphens, which are lowercased before the StringTable
        /// text is removed. Example: "ab" with 'a' as 0x61 starts as "61-62".
        /// </summary>
        public static string ToHex(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException(StringTable.Get(68354));
            }            

            return BitConverter.ToString(System.Text.Encoding.Default.GetBytes(text)).ToLower().Replace(StringTable.Get(1888), "");
        }

        /// <summary>
        /// Hashes the Encoding.Default bytes of text into a 16-byte MD5 digest. With hex true it is
        /// formatted like ToHex. With hex false the raw digest bytes are decoded as text, which
        /// need not round-trip to the same bytes.
        /// </summary>
        public static string ComputeMd5(string text, bool hex)
        {
            if (text == null)
            {
                throw new ArgumentNullException(StringTable.Get(68354));
            }            

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] result = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(text));

            if (hex)
            {
                return BitConverter.ToString(result).ToLower().Replace(StringTable.Get(1888), "");
            }
            else
            {
                return System.Text.Encoding.Default.GetString(result);
            }
        }

        private static string ComputeMd5_Bytes(string a)
        {
            // Returns the hex string form from ComputeMd5.
            return ComputeMd5(a, true);
        }

        private static string md5_concat_1(string a, string b)
        {
            // Joins a and b with the StringTable separator and hashes the result to hex.
            return ComputeMd5_Bytes(a + StringTable.Get(42122) + b);
        }

        public static char[] StringToCharArray(string hex)
        {
            int hexLen = hex.Length;
            char[] bytes = new char[hexLen];

            // Copies each character unchanged, giving the same content as string.ToCharArray.
            for (int bytesCount = 0; bytesCount < hexLen; bytesCount++)
                bytes[bytesCount] = Convert.ToChar(hex[bytesCount]);

            return bytes;
        }

        public static byte[] StringToByteArray(string hex)
        {
            int hexLen = hex.Length;
            byte[] bytes = new byte[hexLen];
           
            // Each character becomes one byte with its code value, and no hex pairs are parsed, so
            // "ab" gives {0x61, 0x62}. A character above 255 makes Convert.ToByte throw
            // OverflowException.
            for (int bytesCount = 0; bytesCount < hexLen; bytesCount++)
                bytes[bytesCount] = Convert.ToByte(hex[bytesCount]);

            return bytes;
        }

        public static string CharArrayToString(char[] ba)
        {
            return new string(ba);
        }

        /// <summary>
        /// Inverse of StringToByteArray: each byte becomes the character with the same code, so the
        /// string has exactly ba.Length characters.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            char[] chars = new char[ba.Length];
            for (int i = 0; i < ba.Length; i++)
            {
                chars[i] = Convert.ToChar(ba[i]);
            }

            return new string(chars);
        }

        public static string CalculateResponse(string userName, string password, byte[] secu)
        {
            // Each challenge byte maps to the character with the same code, so 32 bytes become a
            // 32-character sec string used in the hash inputs.
            char[] chars = new char[secu.Length];
            for (int i = 0; i < secu.Length; i++)
            {
                chars[i] = Convert.ToChar(secu[i]);
            }
            string sec = CharArrayToString(chars);

            // The nonce, qop, uri, cnonce, algorithm and method values all come from StringTable,
            // so the branches below are fixed by the table contents, not by the caller.
            string nonce = StringTable.Get(58984);
            string qop = StringTable.Get(68366);
            string uri = StringTable.Get(68376);
            string cnonce = StringTable.Get(68416);
            string algorithm = StringTable.Get(68450);
            string method = StringTable.Get(68462);
            int nc = 1;

            string a1 = StringTable.Get(2);
            string a2 = StringTable.Get(2);

            // qop is read from the same StringTable entry it is compared with. This branch is
            // taken when that entry is empty or already lowercase; otherwise the second comparison
            // or the exception applies.
            if (string.IsNullOrEmpty(qop) || (qop.ToLower() == StringTable.Get(68366)))
            {
                a1 = userName + StringTable.Get(42122) + uri + StringTable.Get(42122) + password;
                a2 = ComputeMd5_Bytes(a1);
            }
            else if (qop.ToLower() == StringTable.Get(68482))
            {
                // In this variant a1 starts with the hash of user, uri and password, and is then
                // extended with sec and method before being hashed again into a2.
                a1 = ComputeMd5_Bytes(userName + StringTable.Get(42122) + uri + StringTable.Get(42122) + password) + StringTable.Get(42122) + sec + StringTable.Get(42122) + method;
                a2 = ComputeMd5_Bytes(a1);
            }
            else
            {
                throw new ArgumentException(StringTable.Get(68502) + qop + StringTable.Get(68560));
            }

            string a3 = StringTable.Get(2);
            string a4 = StringTable.Get(2);
            // algorithm, like qop, is compared with the entry it was read from, so an uppercase
            // entry ends in the ArgumentException.
            if (string.IsNullOrEmpty(algorithm) || (algorithm.ToLower() == StringTable.Get(68450)))
            {
                a3 = nonce + StringTable.Get(42122) + cnonce;
                a4 = ComputeMd5_Bytes(a3);
            }
            else
            {
                throw new ArgumentException(StringTable.Get(68568) + algorithm + StringTable.Get(68560));
            }

            string response;

            if ((algorithm.ToLower() == StringTable.Get(68450)) || (algorithm.ToLower() == StringTable.Get(68614)))
            {
                string a = ComputeMd5_Bytes(a2 + StringTable.Get(42122) + sec + StringTable.Get(42122) + nc.ToString(StringTable.Get(68634)) + StringTable.Get(42122) + method + StringTable.Get(42122) + algorithm + StringTable.Get(42122) + a4);
                // The response is the hex hash of: hash(a1), sec, nc formatted with the
                // StringTable format, method, algorithm and hash(a3), joined by the separator.
                response = md5_concat_1(ComputeMd5_Bytes(a1), sec + StringTable.Get(42122) + nc.ToString(StringTable.Get(68634)) + StringTable.Get(42122) + method + StringTable.Get(42122) + algorithm + StringTable.Get(42122) + ComputeMd5_Bytes(a3));
                return response;
            }
            else if (string.IsNullOrEmpty(algorithm))
            {
                // This shorter form joins only hash(a1), sec and hash(a3).
                response = md5_concat_1(ComputeMd5_Bytes(a1), sec + StringTable.Get(42122) + ComputeMd5_Bytes(a3));
                return response;
            }
            else
            {
                throw new ArgumentException(StringTable.Get(68568) + algorithm + StringTable.Get(68560));
            }
                            
        }

		/// <summary>
		/// Decode CSTAp3 ASN.1 PDU Invoke
		/// </summary>
		/// <param name="providerId">String Handler of CTI Provider</param>
		public Device DecodeCSTAp3invoke(string providerId, ref CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
		{
			Device l_device = null;

			try
			{
				CGenericProvider l_provider = genericProvider[providerId] as CGenericProvider;

				// Only Invoke PDUs are decoded; any other PDU returns null.
				if (m_pdu.IsInvoke())
				{
					if (m_pdu.Invoke.Argument is CSTAp3V3.CSTA_system_status.SystemStatusArg)
					{
						DecodeCSTAp3SystemStatusArgument(providerId, ref m_pdu);
					}
					else if (m_pdu.Invoke.Argument is CSTAp3V3.CSTA_event_report_definitions.CSTAEventReportArgument)
					{
						string		l_crossRefId	= null;

						CSTAp3V3.CSTA_event_report_definitions.CSTAEventReportArgument		l_event	= (CSTAp3V3.CSTA_event_report_definitions.CSTAEventReportArgument) m_pdu.Invoke.Argument;
						l_crossRefId = l_event.crossRefIdentifier().HexStringValue;
				
						l_device = Devices.GetByCrossId(providerId, l_crossRefId) as Device;

						// For Fortemedia and Huijie PBXs an unknown cross-reference id does not
						// stop the monitor, and control falls through to the checks below.
						if ((l_device == null)&&
							(l_provider.m_pbxType != EPbxType.ePbxFortemedia)&&
							(l_provider.m_pbxType != EPbxType.ePbxHuijie))
						{
							CSTAp3_StopCTIMonitor(providerId, l_crossRefId);
						}	
						else if (l_device != null)
							l_device.onCSTAp3EventReportArgument(l_event);
						else if (l_event.EventSpecificInfo.IsVendorSpecEvents())
						{
							CSTAp3V3.CSTA_event_report_definitions.VendorSpecEvents securityEvent = l_event.EventSpecificInfo.VendorSpecEvents;

							// A Huijie vendor-specific event carrying security data, with no
							// matching device, is answered directly with an escape request.
							if (l_provider != null && l_provider.m_pbxType == EPbxType.ePbxHuijie && securityEvent.PrivateEvent.HasSecurity())
							{
								// The security octets must be at least 40 bytes long. Bytes 8
								// through 39 are taken as the 32-byte challenge, and a shorter
								// array makes Array.Copy throw, which is logged.
								byte[] secu = securityEvent.PrivateEvent.Security.SecurityInfo.String;
								byte[] nonceArray = new byte[32];
								Array.Copy(secu, 8, nonceArray, 0, 32);

								// CalculateResponse returns a string that StringToByteArray turns
								// into one byte per character. Only its first 32 bytes are copied
								// below, and a shorter string makes that copy throw.
								byte[] hash = StringToByteArray(CalculateResponse(StringTable.Get(68642), StringTable.Get(68688), nonceArray));
								// The reply is a fixed 8-byte header followed by the 32 response
								// bytes, 40 bytes in total.
								byte[] authArray = new byte[8 + 32];
								Array.Copy(((byte[])(new byte[] { (byte)0x30, (byte)0x82, (byte)0x00, (byte)0x24, (byte)0x24, (byte)0x00, (byte)0x00, (byte)0x00 })), 0, authArray, 0, 8);
								Array.Copy(hash, 0, authArray, 8, 32);

								CSTAp3V3.CSTA_escape_service.EscapeArgument security = new CSTAp3V3.CSTA_escape_service.EscapeArgument();
								security.PrivateData.String = authArray;

								// Locking the provider keeps building and sending this PDU from
								// interleaving with other code that locks the same provider
								// object.
								lock (l_provider)
								{
									CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS object_ = new CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS();
									object_.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_escape_service.escape_object.operationCode);
									object_.Invoke.Argument = security;

									// The outgoing PDU is traced before it is sent.
									PrintPdu(null, object_, StringTable.Get(2204), providerId);
									l_provider.SendPDU(object_);
								}
							}
						}
				    }
				}
			}
			catch (Exception e)
			{
				TWSLogger::ClTraceEvt.WriteEvt(StringTable.Get(67758), EventLogEntryType.Error, new object[] {m_domain.Name, e.Message, e.Source, e.StackTrace});
			}
			return(l_device);
		}
		#endregion

		#region CSTA p3 XML Ed3

		/// <summary>
		/// connectionCleanerWorkerThread
		/// </summary>
		/// <param name="o">Object to be cast in PDUS.EventPDU</param>
		public void connectionCleanerWorkerThread(Object o)
		{
			try
			{
				// Devices stays locked across the one-second sleep and the whole loop, so other
				// code that locks Devices waits at least that long.
				lock (Devices)
				{
					Thread.Sleep(1000);
					TWSLogger::ClTrace.WriteLine(StringTable.Get(68718));

					// If o is not an EventPDU, l_pu is null and the next line throws. The catch
					// below logs it.
					CSTAp3XMLEd3.PDUS.EventPDU  l_pu	= o as CSTAp3XMLEd3.PDUS.EventPDU;

					if (l_pu.IsFailedEvent())
					{
						CSTAp3XMLEd3.Ed3.FailedEvent		l_event = l_pu.FailedEvent;

						foreach (Device l_device in Devices.Values)
						{
							// The same FailedEvent object is rewritten for each device, so each
							// device receives a failed event naming its own number. After the loop
							// the object holds the last device's number.
							l_event.FailingDevice.Choice.DeviceIdentifier.Number = l_device.m_Device;
							l_event.FailedConnection.Choice.Sequence.DeviceID.Number = l_device.m_Device;
							l_device.onCSTAp3failedEvent((CSTAp3XMLEd3.Ed3.FailedEvent) l_pu.FailedEvent);
						}
					}
					TWSLogger::ClTrace.WriteLine(StringTable.Get(68860));
				}
			}
			catch (Exception e)
			{
					// Failures are logged both to the event log and to the trace, without
					// rethrowing, so the thread simply ends.
					TWSLogger::ClTraceEvt.WriteEvt(StringTable.Get(68998), EventLogEntryType.Error, new object[] {e.Message, e.Source , e.StackTrace});
				TWSLogger::ClTrace.WriteLine(StringTable.Get(69132), new object[] {e.Message});		

			}
		}
	
		public string getCrossRefId(ref CSTAp3XMLEd3.PDUS.EventPDU m_pdu)
		{

			// Returns the monitor cross-reference id of the first event kind that matches. An
			// event of any kind not listed returns null.
			if (m_pdu.IsBackInServiceEvent())
				return((string) m_pdu.BackInServiceEvent.MonitorCrossRefID);
			else if (m_pdu.IsServiceInitiatedEvent())
				return((string) m_pdu.ServiceInitiatedEvent.MonitorCrossRefID);
			else if (m_pdu.IsOriginatedEvent())
				return((string) m_pdu.OriginatedEvent.MonitorCrossRefID);
			else if (m_pdu.IsDeliveredEvent())
				return((string) m_pdu.DeliveredEvent.MonitorCrossRefID);
			else if (m_pdu.IsEstablishedEvent())
				return((string) m_pdu.EstablishedEvent.MonitorCrossRefID);
			else if (m_pdu.IsCallClearedEvent())
				return((string) m_pdu.CallClearedEvent.MonitorCrossRefID);
			else if (m_pdu.IsConnectionClearedEvent())
				return((string) m_pdu.ConnectionClearedEvent.MonitorCrossRefID);
			else if (m_pdu.IsHeldEvent())
				return((string) m_pdu.HeldEvent.MonitorCrossRefID);
			else if (m_pdu.IsConferencedEvent())
				return((string) m_pdu.ConferencedEvent.MonitorCrossRefID);
			else if (m_pdu.IsDivertedEvent())
				return((string) m_pdu.DivertedEvent.MonitorCrossRefID);
			else if (m_pdu.IsFailedEvent())
				return((string) m_pdu.FailedEvent.MonitorCrossRefID);
			else if (m_pdu.IsOfferedEvent())
				return((string) m_pdu.OfferedEvent.MonitorCrossRefID);
			else if (m_pdu.IsOutOfServiceEvent())
				return((string) m_pdu.OutOfServiceEvent.MonitorCrossRefID);
			else if (m_pdu.IsQueuedEvent())
				return((string) m_pdu.QueuedEvent.MonitorCrossRefID);
			else if (m_pdu.IsRetrievedEvent())
				return((string) m_pdu.RetrievedEvent.MonitorCrossRefID);
			else if (m_pdu.IsTransferedEvent())
				return((string) m_pdu.TransferedEvent.MonitorCrossRefID);
			else if (m_pdu.IsForwardingEvent())
				return((string) m_pdu.ForwardingEvent.MonitorCrossRefID);
			return(null);
		}
		#endregion

	}
	#endregion
}
