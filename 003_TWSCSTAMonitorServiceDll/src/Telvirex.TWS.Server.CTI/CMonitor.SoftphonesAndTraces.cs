/*
 * Builds and sends two variants of the ACSE association request (AARQ) that opens a CSTA phase III
 * session with a provider, sending each one under a lock on the provider object and then tracing
 * it. One variant packs the PBX username and password into the authentication value and builds a
 * functionality bit set; the other sends a fixed pre-encoded user-information element. A VoIP
 * entry point starts monitoring of a phone device, creating the device on first use, while the
 * softphone and VTI entry points return fixed status values. PDU traces are appended to a
 * per-domain text file chosen by day of month, gated by bPduTrace and guarded by m_pduTraceLock;
 * raw PDU bytes go to numbered binary files.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Timers;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

using TWS_Logger;
using TWS_Context;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Database;


using AssnPdu = CSTAp3V3.ACSE_1;

namespace Telvirex.TWS.Server.CTI
{
	/// <summary>
	/// Base Monitor class
	/// </summary>
	public partial class CMonitor : CGenericMonitor , IMonitor 
	{
		#region Private AssnMessages
		/// <summary>
		/// SendACSEERiCSSONSTAXmlp3
		/// Send ACSEERiCSSON STAXml p3 PDu
		/// </summary>
		/// <param name="cpNumber"></param>
		/// 

		public int SendACSEERICSSONSTAXmlp3(string cpNumber)
		{
			// Returns 0 once the AARQ has been handed to the provider and -1 on any exception,
			// including a cpNumber that does not resolve to a CProvider, where cp is null and the
			// first use of cp.m_pbxLink throws.
			try
			{
				TWS_Logger.ClTrace.WriteLine("Monitor [SendACSEERICSSONSTAXmlp3] provider {0}", new object [] { cpNumber });

				AssnPdu.ACSE_apdu acsePdu = new CSTAp3V3.ACSE_1.ACSE_apdu();

				// AARQ apdu: Protocol_version
				CSTAp3V3.ACSE_1.AARQ_apdu aarq = (CSTAp3V3.ACSE_1.AARQ_apdu)acsePdu.Aarq;
				aarq.Protocol_version[0] = true;

				// AARQ apdu: Application_Context_Name
				aarq.Application_context_name = new int[] { 1, 3, 12, 0, 218 }; // ASN.1 exports this as an array of int

				// AARQ apdu: Password and  AARQ apdu: Username
				CProvider cp = genericProvider[cpNumber] as CProvider;
				// Both credentials are encoded as ASCII, and their byte counts drive every offset
				// in the packed array below.
				byte[] userArray = System.Text.Encoding.ASCII.GetBytes(cp.m_pbxLink.Username);
				byte[] pawArray = System.Text.Encoding.ASCII.GetBytes(cp.m_pbxLink.Password);
							
				// Create a new array to store both unsername type + username length + username value + password type + password length + password value
				byte[] combinedArray = new byte[6 + userArray.Length + pawArray.Length];

				// username header
				combinedArray[0] = 160;
				// Layout is a header byte, a total length, then for the username and the password
				// a type byte 4, a one-byte length and the bytes. With a 5-byte username and a
				// 6-byte password the array is 17 bytes, index 1 holds 15, the password type sits
				// at 9, its length at 10 and its bytes fill 11 to 16.
				combinedArray[1] = (byte)(4 + userArray.Length + pawArray.Length);

				// Set type information 
				combinedArray[2] = 4;
				// Set the length of the first array
				combinedArray[3] = (byte)userArray.Length;

				// Copy the username after its type and length
				Array.Copy(userArray, 0, combinedArray, 4, userArray.Length);
					
				// Set the password type and length
				combinedArray[4 + userArray.Length] = 4;
				combinedArray[4 + userArray.Length + 1] = (byte)pawArray.Length;

				// Copy the password after its type and length
				Array.Copy(pawArray, 0, combinedArray, 4 + userArray.Length + 2, pawArray.Length);

				// AARQ apdu: Calling_authentication_value
				((Unigone.Asn1RT.Type.Asn1OpenType)((Unigone.Asn1RT.Type.Asn1OpenType)((CSTAp3V3.ACSE_1.Authentication_value)aarq.Calling_authentication_value).External.Encoding.Single_ASN1_type)).SetValue(combinedArray);

				// AARQ apdu: Sender_acse_requirements
				aarq.Sender_acse_requirements[0] = true;

				// AARQ apdu: User_information
				// AARQ apdu: User_information - Set CSP3 information: CSTA AAssociationRequest (ECMA 396 v2.0 - FAQ page 55/pdf)
				CSTAp3V3.ACSE_1.Association_information._element_ singleelement = ((CSTAp3V3.ACSE_1.Association_information)aarq.User_information).NewElement();


				// The user information carries a CSTAp3 ACSEUserInformationForCSTA with one
				// CSTAVersion bit set and the functionality bits set below.
				CSTAp3V3.CSTA_application_context_information_csta3.ACSEUserInformationForCSTA userACSE = new CSTAp3V3.CSTA_application_context_information_csta3.ACSEUserInformationForCSTA();
				userACSE.NewDefinition.CSTAVersion[2] = true;

				CSTAp3V3.CSTA_application_context_information.CSTAFunctionality CSTAFunctionsRequiredByApplication = userACSE.NewDefinition.CSTAFunctionsRequiredByApplication;

				// Each assignment sets one independent position in the SwitchingFunctionServices
				// bit string, so the order of these lines has no effect; adding or removing an
				// index changes which services the request declares as required.
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[0] = true;
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[1] = true;
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[5] = true;
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[6] = true;
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[7] = true;
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[8] = true;
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[9] = true;
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[10] = true;
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[13] = true;
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[14] = true;
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[15] = true;
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[16] = true;
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[17] = true;
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[18] = true;
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[19] = true;
				CSTAFunctionsRequiredByApplication.SwitchingFunctionServices[20] = true;

				// EventReportServices indices are listed out of numeric order, which is harmless
				// because each line sets only its own bit.
				CSTAFunctionsRequiredByApplication.EventReportServices[22] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[1] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[2] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[3] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[4] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[16] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[5] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[6] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[17] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[7] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[18] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[8] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[25] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[9] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[10] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[26] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[11] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[12] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[13] = true;
				CSTAFunctionsRequiredByApplication.EventReportServices[27] = true;

				// Only bits 0, 2 and 3 are set in StatusReportingServices.
				CSTAFunctionsRequiredByApplication.StatusReportingServices[0] = true;
				CSTAFunctionsRequiredByApplication.StatusReportingServices[2] = true;
				CSTAFunctionsRequiredByApplication.StatusReportingServices[3] = true;

				// Fills the can-be-supplied field from the required functionality; it comes after
				// every bit assignment above, so the value it receives already holds them all.
				userACSE.NewDefinition.cSTAFunctionsThatCanBeSupplied().SetValue(userACSE.NewDefinition.cSTAFunctionsRequiredByApplication());
				// The filled user-information object becomes the element's single ASN.1 value
				// before the element is added to User_information.
				singleelement.Encoding.Single_ASN1_type.SetValue(userACSE);
				((CSTAp3V3.ACSE_1.Association_information)aarq.User_information).Add(singleelement);


				// Send and trace run under a lock on the provider object, serializing them against
				// any other code that locks the same object; cp itself was looked up before the
				// lock.
				lock (genericProvider[cpNumber])
				{
					cp.SendPDU(acsePdu);

					// The association request carries the PBX credentials: trace it without its content
					PrintPdu(null, "ACSE AARQ (authentication value not traced)", "O", cpNumber);
				}

			}
			catch (Exception ex)
			{
				TWS_Logger.ClTraceEvt.WriteEvt("SendACSERootP3: error:{0}:{1}", EventLogEntryType.Error, ex.Message, ex.Source);
				TWS_Logger.ClTrace.WriteLine("Monitor [SendACSEERiCSSONSTAXmlp3] ex: {0} ", ex.Message);
				return -1;
			}
			return 0;
		}

		/// <summary>
		/// SendACSEPANASONICCSTAp3
		/// Send ACSE Panasonic STA CSP3 PDu
		/// </summary>
		/// <param name="cpNumber"></param>
		/// 

		public int SendACSEPANASONICCSTAp3(string cpNumber)
		{
			// Same return convention as the other AARQ sender: 0 after the send, -1 on any
			// exception, including a provider entry that is not a CProvider, which makes the cast
			// throw.
			try
			{
				TWS_Logger.ClTrace.WriteLine("Monitor [SendACSEPANASONICCSTAp3] provider {0}", new object [] { cpNumber });

				AssnPdu.ACSE_apdu acsePdu = new CSTAp3V3.ACSE_1.ACSE_apdu();

				// AARQ apdu: Protocol_version
				CSTAp3V3.ACSE_1.AARQ_apdu aarq = (CSTAp3V3.ACSE_1.AARQ_apdu)acsePdu.Aarq;
				aarq.Protocol_version[0] = true;

				// AARQ apdu: Application_Context_Name
				aarq.Application_context_name = new int[] { 1, 3, 12, 0, 218 }; // ASN.1 exports this as an array of int

				// AARQ apdu: User_information - Set CSP3 information: CSTA AAssociationRequest (ECMA 396 v2.0 - FAQ page 55/pdf)
				CSTAp3V3.ACSE_1.Association_information._element_ singleelement = ((CSTAp3V3.ACSE_1.Association_information)aarq.User_information).NewElement();
				// Unlike the other AARQ, this one has no authentication value and no built
				// user-information object: the element takes a fixed direct reference and a fixed
				// pre-encoded byte array set as an open type, so any change means editing these
				// values directly.
				singleelement.Direct_reference = new int[]{1,3,12,0,285,200}; // ASN.1 exports this as an array of int
				byte[] myBytes = new byte[] { 0xa0, 0x05, 0x03, 0x03, 0x00, 0x08, 0x00 };
				((Unigone.Asn1RT.Type.Asn1OpenType)singleelement.Encoding.Single_ASN1_type).SetValue(myBytes);
				((CSTAp3V3.ACSE_1.Association_information)aarq.User_information).Add(singleelement);

				lock (genericProvider[cpNumber])
				{
					CProvider cp = (CProvider)genericProvider[cpNumber];
					cp.SendPDU(acsePdu);

					// The whole PDU object is traced with a null device, so when
					// m_pduDeviceToTrace holds a device list this trace is skipped.
					PrintPdu(null,acsePdu, "O", cpNumber);
				}

			}
			catch (Exception ex)
			{
				TWS_Logger.ClTraceEvt.WriteEvt("SendACSEPANASONICCSTAp3: error:{0}:{1}", EventLogEntryType.Error, ex.Message, ex.Source);
				TWS_Logger.ClTrace.WriteLine("Monitor [SendACSEPANASONICCSTAp3] ex: {0} ", ex.Message);
				return -1;
			}
			return 0;
		}

		#endregion

		/// <summary>
		/// Empty override: calling it has no effect.
		/// </summary>
		public override void AutoStartDevicesForIntercomGroup()
		{
		}
		#region Softphone

		/// <summary>
		/// Realize a MakeCall to a device in monitoring
		/// </summary>
		/// <param name="szDevice"></param>
		/// <returns>error code</returns>
		public EError StartSoftphoneMonitor(string szDevice)
		{
			// Returns the NotImplemented transaction status cast to EError, without touching any
			// device.
			return (EError)TWS_Constants.ETWSTransactionStatus.TransactionStatus_NotImplemented;
		}
		#region Phone Web service
		/// <summary>
		/// Both WebStartVTIPhone overloads ignore their arguments and return NotImplemented.
		/// </summary>
		public EError WebStartVTIPhone(string szApp, string szDevice, string szAlertIp, int iAlertPort, int iAlertType, string szAlertIpVoice, int iAlertPortVoice, string szIpVoice, int iPortVoice, string szCodec, int frameRate)
		{
			return (EError)TWS_Constants.ETWSTransactionStatus.TransactionStatus_NotImplemented;
		}

		public EError WebStartVTIPhone(string szDevice, string szIpVoice, int iPortVoice, string szCodec, int frameRate)
		{
			return (EError)TWS_Constants.ETWSTransactionStatus.TransactionStatus_NotImplemented;
		}

		/// <summary>
		/// The VTI stop and start members below return fixed values whatever their input: false for
		/// the stops, 0 for the starts.
		/// </summary>
		public bool WebStopVTIPhone(string szApp, string szDevice, string szIpClient, int iPort)
		{
			return false;
		}

		public int WebStartVTISupervisorClientMonitor(string szIpClient, int iPort, int iAlertType)
		{
			return 0;
		}

		public bool WebStopVTISupervisorClientMonitor(string szIpClient, int iPort)
		{
			return false;
		}

		public int WebStartVTIQueuesMonitor(string szApp, string szDevices, string szIpClient, int iPort, int iAlertType)
		{
			return 0;
		}
		#endregion
		/// <summary>
		/// Gives the same NotImplemented result as StartSoftphoneMonitor.
		/// </summary>
		public EError RestoreSoftphoneMonitor(string szDevice)
		{
			return (EError)TWS_Constants.ETWSTransactionStatus.TransactionStatus_NotImplemented;
		}
		#endregion
		#region VOiP

		public EError WebStartVoipMonitor(string szApp, string szDevice, string szIpVoice, int iPortVoice, string szCodec, int frameRate)
		{
			// Locks this monitor instance, so concurrent calls on it run one at a time and device
			// lookup and creation cannot interleave.
			lock (this)
			{
				try
				{
					TWS_Logger.ClTrace.WriteLine("CMonitor[{0}] WebStartVoipMonitor {1} - {2}", m_domain.Name, szApp, szDevice);
					Device device = (Device)Devices[szDevice];
					// A device missing from Devices is created as a phone with a fresh
					// CGenericApplication bound to this monitor and its event provider; an
					// existing one only reloads its properties.
					if (device == null) // Device does not exist
					{
						CGenericApplication genApp = new CGenericApplication((IGenericMonitor)this, m_genericEventProvider);
						device = (Device)Devices.createDevice(szDevice, m_domain, EServiceDeviceType.Service_Device_Phone, ref genApp);
					}
					else // Device exist: already Monitored
					{
						device.getMyProperties();
					}
					// Type and media are set on both paths, so an existing device of another type
					// becomes a phone here and takes the latest voice IP, port, codec and frame
					// rate.
					device.m_DeviceType = EServiceDeviceType.Service_Device_Phone;
					device.SetMediaConfig(szIpVoice, iPortVoice, szCodec, frameRate);
					// Start Monitor
					device.StartMonitor(true);
					// Send terminal data
					device.WebClientSendServerErrorEvent(device.m_LastError);

					// inform the client that is connecting because it will not receive the notification
					if ((device.m_vmNumberOfMessage > 0) && (szApp == "CANDIAL"))
					{
						// Runs only for the "CANDIAL" client with a positive voice-mail count: the
						// message is the CSTAMonitorEvents name, then TAG_VOICE_MAIL, the count
						// and TAG_VOICE_MAIL_END. With 3 messages, "3" sits between the two tags,
						// and the message is sent by UDP to that application.
						string myString = WebServiceMsg.CSTAMonitorEvents.ToString();
						myString = myString + UdpNotif.TAG_VOICE_MAIL + device.m_vmNumberOfMessage.ToString() + UdpNotif.TAG_VOICE_MAIL_END;
						device.WebClientSendUdpMessage(device.m_Device, myString, szApp);
					}
				}
				catch (Exception e)
				{
					// Any failure, including a failed cast of the Devices entry, yields
					// InternalError; the lock is released as the method returns.
					writeException(e, "error starting device monitor in CMonitor [{0}] Websocket: {1}", szDevice);
					return (EError)TWS_Constants.ETWSTransactionStatus.TransactionStatus_InternalError;
				}
			} // lock
			return (EError)TWS_Constants.ETWSTransactionStatus.TransactionStatus_Ok;
		}

		public EError WebStopVoipMonitor(string szApp, string szDevice)
		{
			// Returns Ok without touching any device or lock.
			return (EError)TWS_Constants.ETWSTransactionStatus.TransactionStatus_Ok;
		}


		#endregion
		#region Utils
		/// <summary>
		/// The trace line and the event log entry are both prefixed with the domain name and
		/// strWhere.
		/// </summary>
		void treatEx(System.Exception e, string strWhere)
		{
			TWS_Logger.ClTrace.WriteLine("Monitor[{0}]:" + strWhere + "Exception {1}", m_domain.Name, e.Message);
			TWS_Logger.ClTraceEvt.WriteEvt("Monitor[{0}]:" + strWhere + "(DEV)Exception {1} with ", EventLogEntryType.Error, m_domain.Name, e.Message, e.Source, e.StackTrace);
		}

		#region made with ASN lib
		/// <summary>
		/// Methode PrintPdu : Imprimer un PDU dans un fichier texte
		/// </summary>
		public void PrintPdu(string device, object objPdu, string InOut, string providerIp)
		{
			// When bPduTrace is off, nothing is formatted or written.
			if (!bPduTrace)
				return;

			// Filter PDU trace
			if (m_pduDeviceToTrace != null && m_pduDeviceToTrace != "0") // to trace one, several or all devices (ENV)
			{
				// First, check if it is to trace all device
				if (!m_pduDeviceToTrace.Split(';').ToList().Contains(device)) // if not, check if device is is to trace
					return;
			}
			// Reached only when m_pduDeviceToTrace is null, "0", or a semicolon-separated list
			// that contains device exactly; for example "101;102" traces 101 but not 1010 and not
			// a null device.
			string identInEntrete = "[" + m_domain.Name + "] Device " + device + " : " + InOut + " Server " + providerIp;

			// Both PrintPdu overloads share m_pduTraceLock, so entries written from different
			// threads do not interleave in the file.
			lock (m_pduTraceLock)
			{
				try
				{
					string PduString = string.Empty;
					PduString = objPdu.ToString();
					TextWriter tw;
					// Create a file in the log repository
					string fileName = AppDomain.CurrentDomain.BaseDirectory + @"\"+@"Logs\Logs"+ m_domain.Name + "-" + System.DateTime.Now.Day.ToString() + ".pdu";
					// The file name uses only the day of month: domain D on the 7th gives
					// LogsD-7.pdu under Logs, and the same file is appended to on the 7th of later
					// months.
					if (!File.Exists(fileName))
					{
						tw = File.CreateText(fileName);
					}
					else
					{
						tw = File.AppendText(fileName);
					}
					tw.WriteLine("\n---------------------\n");
					// Each entry is a separator, a timestamp with milliseconds, the identity line,
					// another separator and the PDU's ToString text.
					tw.WriteLine(@"<{0}> - <{1}ms>", DateTime.Now, DateTime.Now.Millisecond);
					tw.WriteLine(identInEntrete);
					tw.WriteLine("\n---------------------\n");
					tw.WriteLine(PduString);
					tw.Close();
					// Counter of traces written
					m_Trace++;
					return;
				}
				catch (Exception ex)
				{
					// A failure is logged through CLogger and skips the m_Trace increment; the
					// caller never sees the exception.
					TWS_Logger.CLogger.Error(ex, true);
				}
			}
		}

		public void PrintPdu(object objPdu, string InOut, string providerIp)
		{
			if (!bPduTrace)
				return;

			// This overload takes no device: it always labels the entry with device "0" and
			// applies no device filter. Otherwise it writes the same format to the same day file
			// as the four-argument PrintPdu.
			string device = "0";
			string identInEntrete = "[" + m_domain.Name + "] Device " + device + " : " + InOut + " Server " + providerIp;

			lock (m_pduTraceLock)
			{
				try
				{
					string PduString = string.Empty;
					PduString = objPdu.ToString();
					TextWriter tw;
					// Create a file in the log repository
					string fileName = AppDomain.CurrentDomain.BaseDirectory + @"\" + @"Logs\Logs" + m_domain.Name + "-" + System.DateTime.Now.Day.ToString() + ".pdu";
					if (!File.Exists(fileName))
					{
						tw = File.CreateText(fileName);
					}
					else
					{
						tw = File.AppendText(fileName);
					}
					tw.WriteLine("\n---------------------\n");
					tw.WriteLine(@"<{0}> - <{1}ms>", DateTime.Now, DateTime.Now.Millisecond);
					tw.WriteLine(identInEntrete);
					tw.WriteLine("\n---------------------\n");
					tw.WriteLine(PduString);
					tw.Close();
					// Counter of traces written
					m_Trace++;
					return;
				}
				catch (Exception ex)
				{
					TWS_Logger.CLogger.Error(ex, true);
				}
			}
		}

		#endregion
		#region made with Unigone library
		private void WriteRawPdu(ref byte[] pduBytes, int iNbOfBytes)
		{
			// Each call writes one new file named by iRawPduCounter padded to four digits, so 7
			// gives Logs0007.pdu; FileMode.Create overwrites any file of that name.
			FileStream fs = new FileStream(AppDomain.CurrentDomain.BaseDirectory + @"\"+@"Logs\Logs" + iRawPduCounter.ToString("0000") + ".pdu", FileMode.Create);
			BinaryWriter w = new BinaryWriter(fs);
			// Only the first iNbOfBytes bytes of pduBytes are written, as raw binary.
			w.Write(pduBytes, 0, iNbOfBytes);
			w.Close();
			fs.Close();
			// The counter advances only after a successful write, so a failed write reuses the
			// same number on the next call; exceptions here propagate to the caller.
			iRawPduCounter++;
		}
		#endregion
		#endregion

	}
}
