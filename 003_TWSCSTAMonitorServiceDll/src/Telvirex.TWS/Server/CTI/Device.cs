/*
 * Sends CSTA conference and consultation requests for one monitored device, choosing the message
 * encoding from m_ProtocolSubType. The public entry points first check the generic connection and
 * turn its m_connectionId into a protocol-level connection id with getCSTAConnectionID. Then,
 * under lock(this), they dispatch to a builder for that protocol. Each builder fills an argument
 * object and, under lock(m_provider), sends it, stores the returned invoke id in m_currentInvId,
 * sets m_currentAction and logs the outgoing PDU. Results come back as EError values: a provider
 * return of -1, or an exception caught inside a builder or the dispatch, becomes
 * ctidErrorOnSendMessage.
 */
using System;
using System.Text;
using System.Web;
using Telvirex.TWS.GenericClass;

namespace Telvirex.TWS.Server.CTI
{
	public partial class Device : CGenericDevice, IDevice
	{
		/// <summary>
		/// Joins the active call with an optional held call. activeConnection must be non-null and
		/// must resolve to a connection id, otherwise cstaInvalidCrossRefId is returned before
		/// anything is locked or sent. The ref parameters are only read here. For a protocol
		/// subtype not listed in the switch, nothing is sent and None is returned.
		/// </summary>
		public TWS_Constants.EError ConferenceCall (ref CGenericConnection activeConnection, ref CGenericConnection heldConnection)
		{
			var result = TWS_Constants.EError.None;
			if (activeConnection == null) {
				TWS_Logger.ClTrace.WriteLine ("{T='Tenant', I=0, O={0}, M=Telvirex.TWS.CSTAMonitorServiceDll, F=ConferenceCall, Err='Connection link NULL'}", m_Device);
				return TWS_Constants.EError.cstaInvalidCrossRefId;
			}
			// getCSTAConnectionID returns an untyped object whose concrete type must match the
			// current subtype, because the switch casts it. A mismatch throws
			// InvalidCastException, which the catch below turns into ctidErrorOnSendMessage.
			var crossRefId = getCSTAConnectionID (activeConnection.m_connectionId);
			if (crossRefId == null) {
				TWS_Logger.ClTrace.WriteLine ("{T='Tenant', I=0, O={0}, M=Telvirex.TWS.CSTAMonitorServiceDll, F=ConferenceCall, E='Cannot make conference', Call1='{1}' not found}", m_Device, activeConnection.m_connectionId);
				return TWS_Constants.EError.cstaInvalidCrossRefId;
			}
			object heldCrossRefId = null;
			if (heldConnection != null) {
				heldCrossRefId = getCSTAConnectionID (heldConnection.m_connectionId);
				// A held id that cannot be resolved only produces a warning. heldCrossRefId then
				// stays null, and the builder sends the conference with only the active call
				// filled in.
				if (heldCrossRefId == null) {
					TWS_Logger.ClTrace.WriteLine ("{T='Tenant', I=0, O={0}, M=Telvirex.TWS.CSTAMonitorServiceDll, F=ConferenceCall, E='Cannot make conference', Warning: heldCall='{1}' not found}", m_Device, heldConnection.m_connectionId);
				}
			}
			// This serializes the request with the other call-control requests on this device. The
			// builders also take lock(m_provider), so the lock order is device first, then
			// provider.
			lock (this) {
				try {
					switch (m_ProtocolSubType) {
					case TWS_Constants.EProcoleSubType.CSTAp1:
						// Casting null to a reference type is allowed, so a missing held id
						// reaches the builder as null and takes its single-call path.
						result = CSTAp1ConferenceCall ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)crossRefId, (CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)heldCrossRefId);
						break;
					case TWS_Constants.EProcoleSubType.CSTAp2:
						result = CSTAp2ConferenceCall ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)crossRefId, (CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)heldCrossRefId);
						break;
					case TWS_Constants.EProcoleSubType.CSTAp3:
						result = CSTAp3ConferenceCall ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)crossRefId, (CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)heldCrossRefId);
						break;
					case TWS_Constants.EProcoleSubType.CSTAp3XMLEd3:
					case TWS_Constants.EProcoleSubType.CSTAp3XMLEd3Sip:
						result = CSTAp3ConferenceCall ((CSTAp3XMLEd3.Ed3.ConnectionID)crossRefId, (CSTAp3XMLEd3.Ed3.ConnectionID)heldCrossRefId);
						break;
					case TWS_Constants.EProcoleSubType.CSTAp3XMLEd4:
						result = CSTAp3ConferenceCall ((CSTAp3XMLEd4.Ed4.ConnectionID)crossRefId, (CSTAp3XMLEd4.Ed4.ConnectionID)heldCrossRefId);
						break;
					}
				}
				catch (Exception exc) {
					TWS_Logger.CLogger.Error (exc, true);
					result = TWS_Constants.EError.ctidErrorOnSendMessage;
				}
				return result;
			}
		}

		/// <summary>
		/// Builds the first-edition ConferenceCallArgument, whose CallsInvolved is cast to
		/// ConnectionDetails. ActiveCall is always set. When a held connection is given, both
		/// members of BothCalls are filled as well, so either form of the details is populated.
		/// </summary>
		public TWS_Constants.EError CSTAp1ConferenceCall (CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID activeConnection, CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID heldConnection)
		{
			var devError = TWS_Constants.EError.None;
			try {
				TWS_Logger.ClTrace.WriteLine ("{T='Tenant', I=0, O={0}, M=Telvirex.TWS.CSTAMonitorServiceDll, F=CSTAp1ConferenceCall()}", m_Device);

				var argument = new CSTAp1V3.CSTA_conference_call.ConferenceCallArgument ();
				((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp1V3.CSTA_device_feature_types.ConnectionDetails)argument.CallsInvolved).ActiveCall).SetValue (activeConnection);
				if (heldConnection != null) {
					((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp1V3.CSTA_device_feature_types.ConnectionDetails)argument.CallsInvolved).BothCalls.HeldCall).SetValue (heldConnection);
					((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp1V3.CSTA_device_feature_types.ConnectionDetails)argument.CallsInvolved).BothCalls.ActiveCall).SetValue (activeConnection);
				}
				// The PDU object m_cstap1pdu is reused for every request: its opcode and argument
				// are overwritten right before SendPDU. Holding m_provider keeps another sender on
				// the same provider from interleaving between the writes and the send.
				lock (m_provider) {
					((CSTAp1V3.Remote_Operations_Information_Objects.Code)m_cstap1pdu.Invoke.Opcode).SetValue (CSTAp1V3.CSTA_conference_call.conferenceCall_object.operationCode);
					m_cstap1pdu.Invoke.Argument = argument;
					// The provider returns the invoke id used to match the response, or -1 on
					// failure. m_currentAction is recorded even when the send failed.
					m_currentInvId = m_provider.SendPDU (m_cstap1pdu);
					m_currentAction = TWS_Constants.EDeviceAction.ConferenceCall;
					DevicePrintPdu (m_cstap1pdu, "PDU[OUT]");
					if (m_currentInvId == -1) {
						DevicePrintPdu (m_cstap1pdu, "PDUError[OUT]");
						devError = TWS_Constants.EError.ctidErrorOnSendMessage;
					}
				}
			}
			catch (Exception exc) {
				TWS_Logger.CLogger.Error (exc, true);
				devError = TWS_Constants.EError.ctidErrorOnSendMessage;
			}
			return devError;
		}

		/// <summary>
		/// Same steps as the CSTAp1 builder, using the CSTAp2V3 types and the shared m_cstap2pdu.
		/// </summary>
		public TWS_Constants.EError CSTAp2ConferenceCall (CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID activeConnection, CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID heldConnection)
		{
			var devError = TWS_Constants.EError.None;
			try {
				TWS_Logger.ClTrace.WriteLine ("{T='Tenant', I=0, O={0}, M=Telvirex.TWS.CSTAMonitorServiceDll, F=CSTAp2ConferenceCall()}", m_Device);

				var argument = new CSTAp2V3.CSTA_conference_call.ConferenceCallArgument ();
				((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp2V3.CSTA_device_feature_types.ConnectionDetails)argument.CallsInvolved).ActiveCall).SetValue (activeConnection);
				if (heldConnection != null) {
					((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp2V3.CSTA_device_feature_types.ConnectionDetails)argument.CallsInvolved).BothCalls.HeldCall).SetValue (heldConnection);
					((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp2V3.CSTA_device_feature_types.ConnectionDetails)argument.CallsInvolved).BothCalls.ActiveCall).SetValue (activeConnection);
				}
				lock (m_provider) {
					((CSTAp2V3.Remote_Operations_Information_Objects.Code)m_cstap2pdu.Invoke.Opcode).SetValue (CSTAp2V3.CSTA_conference_call.conferenceCall_object.operationCode);
					m_cstap2pdu.Invoke.Argument = argument;
					m_currentInvId = m_provider.SendPDU (m_cstap2pdu);
					m_currentAction = TWS_Constants.EDeviceAction.ConferenceCall;
					DevicePrintPdu (m_cstap2pdu, "PDU[OUT]");
					if (m_currentInvId == -1) {
						DevicePrintPdu (m_cstap2pdu, "PDUError[OUT]");
						devError = TWS_Constants.EError.ctidErrorOnSendMessage;
					}
				}
			}
			catch (Exception exc) {
				TWS_Logger.CLogger.Error (exc, true);
				devError = TWS_Constants.EError.ctidErrorOnSendMessage;
			}
			return devError;
		}

		/// <summary>
		/// In this edition ActiveCall and HeldCall are direct fields of the argument rather than
		/// nested connection details. ActiveCall is set a second time in the held branch, with the
		/// same value.
		/// </summary>
		public TWS_Constants.EError CSTAp3ConferenceCall (CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID activeConnection, CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID heldConnection)
		{
			var devError = TWS_Constants.EError.None;
			try {
				TWS_Logger.ClTrace.WriteLine ("{T='Tenant', I=0, O={0}, M=Telvirex.TWS.CSTAMonitorServiceDll, F=CSTAp3ConferenceCall()}", m_Device);

				var argument = new CSTAp3V3.CSTA_conference_call.ConferenceCallArgument ();
				argument.ActiveCall.SetValue (activeConnection);
				if (heldConnection != null) {
					argument.HeldCall.SetValue (heldConnection);
					argument.ActiveCall.SetValue (activeConnection);
				}
				lock (m_provider) {
					((CSTAp3V3.Remote_Operations_Information_Objects.Code)m_cstap3pdu.Invoke.Opcode).SetValue (CSTAp3V3.CSTA_conference_call.conferenceCall_object.operationCode);
					m_cstap3pdu.Invoke.Argument = argument;
					m_currentInvId = m_provider.SendPDU (m_cstap3pdu);
					m_currentAction = TWS_Constants.EDeviceAction.ConferenceCall;
					DevicePrintPdu (m_cstap3pdu, "PDU[OUT]");
					if (m_currentInvId == -1) {
						DevicePrintPdu (m_cstap3pdu, "PDUError[OUT]");
						devError = TWS_Constants.EError.ctidErrorOnSendMessage;
					}
				}
			}
			catch (Exception exc) {
				TWS_Logger.CLogger.Error (exc, true);
				devError = TWS_Constants.EError.ctidErrorOnSendMessage;
			}
			return devError;
		}

		/// <summary>
		/// XML Ed3 variant, used for both the plain and the SIP subtype. When a held call is
		/// present, the DeviceID number of both calls is replaced with the value from
		/// telURIToTel(). The argument object itself is sent, not a shared PDU.
		/// </summary>
		public TWS_Constants.EError CSTAp3ConferenceCall (CSTAp3XMLEd3.Ed3.ConnectionID activeConnection, CSTAp3XMLEd3.Ed3.ConnectionID heldConnection)
		{
			var devError = TWS_Constants.EError.None;
			try {
				TWS_Logger.ClTrace.WriteLine ("{T='Tenant', I=0, O={0}, M=Telvirex.TWS.CSTAMonitorServiceDll, F=CSTAp3ConferenceCall()}", m_Device);

				var argument = new CSTAp3XMLEd3.Ed3.ConferenceCall ();
				argument.ActiveCall.SetValue (activeConnection);
				if (heldConnection != null) {
					argument.HeldCall.SetValue (heldConnection);
					argument.ActiveCall.SetValue (activeConnection);
					((CSTAp3XMLEd3.Ed3.LocalDeviceID)argument.ActiveCall.Choice.Sequence.DeviceID).Number = telURIToTel ();
					((CSTAp3XMLEd3.Ed3.LocalDeviceID)argument.HeldCall.Choice.Sequence.DeviceID).Number = telURIToTel ();
				}
				lock (m_provider) {
					// The transport depends on the PBX type. The four listed types get a direct
					// XML Ed3 send. Every other PBX type gets the message wrapped in a SIP INFO
					// addressed by m_Device. Both calls return -1 on failure, like SendPDU.
					switch (m_pbxType) {
					case TWS_Constants.EPbxType.YealinkPbx:
					case TWS_Constants.EPbxType.VTechCloudPbx:
					case TWS_Constants.EPbxType.YealinkCloudPbx:
					case TWS_Constants.EPbxType.VTechPbx:
						m_currentInvId = m_provider.SendXmlEd3PDU (argument);
						break;
					default:
						m_currentInvId = m_provider.SendSipInfoPDU (m_Device, argument);
						break;
					}

					m_currentAction = TWS_Constants.EDeviceAction.ConferenceCall;
					DevicePrintPdu (argument, "PDU[OUT]");
					if (m_currentInvId == -1) {
						DevicePrintPdu (argument, "PDUError[OUT]");
						devError = TWS_Constants.EError.ctidErrorOnSendMessage;
					}
				}
			}
			catch (Exception exc) {
				TWS_Logger.CLogger.Error (exc, true);
				devError = TWS_Constants.EError.ctidErrorOnSendMessage;
			}
			return devError;
		}

		/// <summary>
		/// XML Ed4 variant. It is like the Ed3 builder but has no device-number rewrite and always
		/// sends with SendXmlEd4PDU.
		/// </summary>
		public TWS_Constants.EError CSTAp3ConferenceCall (CSTAp3XMLEd4.Ed4.ConnectionID activeConnection, CSTAp3XMLEd4.Ed4.ConnectionID heldConnection)
		{
			var devError = TWS_Constants.EError.None;

			try {
				TWS_Logger.ClTrace.WriteLine ("{T='Tenant', I=0, O={0}, M=Telvirex.TWS.CSTAMonitorServiceDll, F=CSTAp3ConferenceCall()}", m_Device);

				var argument = new CSTAp3XMLEd4.Ed4.ConferenceCall ();
				argument.ActiveCall.SetValue (activeConnection);
				if (heldConnection != null) {
					argument.HeldCall.SetValue (heldConnection);
					argument.ActiveCall.SetValue (activeConnection);
				}
				lock (m_provider) {
					m_currentInvId = m_provider.SendXmlEd4PDU (argument);
					m_currentAction = TWS_Constants.EDeviceAction.ConferenceCall;
					DevicePrintPdu (argument, "PDU[OUT]");
					if (m_currentInvId == -1) {
						DevicePrintPdu (argument, "PDUError[OUT]");
						devError = TWS_Constants.EError.ctidErrorOnSendMessage;
					}
				}
			}
			catch (Exception exc) {
				TWS_Logger.CLogger.Error (exc, true);
				devError = TWS_Constants.EError.ctidErrorOnSendMessage;
			}
			return devError;
		}

		/// <summary>
		/// Starts a consultation from the last active connection for szCco to szTo. It returns
		/// ctidErrorInvalidArguments when the target is this device itself (for example, m_Device
		/// "201" and szTo "201"), when szCco has no active connection, or when szTo equals the
		/// first party's raw number on that connection. isTransfer is passed through to the
		/// dispatcher.
		/// </summary>
		public override TWS_Constants.EError ConsultationCall (string szCco, string szTo, bool isTransfer = false)
		{
			TWS_Logger.ClTrace.WriteLine ("{T='Tenant', I=0, O={0}, M=Telvirex.TWS.CSTAMonitorServiceDll, F=ConsultationCall(), From='{1}'}", m_Device, szTo);
			if (m_Device == szTo) {
				return TWS_Constants.EError.ctidErrorInvalidArguments;
			}
			var activeConnection = getLastActiveGenericConnection (szCco);
			if (activeConnection == null) {
				return TWS_Constants.EError.ctidErrorInvalidArguments;
			}
			if (activeConnection.m_Users [0] != null && activeConnection.m_Users [0].m_rawUserNumber == szTo) {
				return TWS_Constants.EError.ctidErrorInvalidArguments;
			}
			return ConsultationCall (ref activeConnection, szTo, isTransfer);
		}

		/// <summary>
		/// Like the string overload, but it uses whichever connection the device currently reports
		/// as active. It returns cstaInvalidCrossRefId when there is none. It also rejects a null
		/// m_Users list before reading element 0, and it always passes isTransfer as false.
		/// </summary>
		public override TWS_Constants.EError ConsultationCallActive (string szTo)
		{
			var activeConnection = getGenericActiveConnection ();
			if (activeConnection != null) {
				TWS_Logger.ClTrace.WriteLine ("{T='Tenant', I=0, O={0}, M=Telvirex.TWS.CSTAMonitorServiceDll, F=ConsultationCallActive(), Gc='{1}', From='{2}'}", m_Device, activeConnection.m_connectionId, szTo);
				if (m_Device == szTo) {
					return TWS_Constants.EError.ctidErrorInvalidArguments;
				}
				if (activeConnection.m_Users == null) {
					return TWS_Constants.EError.ctidErrorInvalidArguments;
				}
				if (activeConnection.m_Users [0] != null && activeConnection.m_Users [0].m_rawUserNumber == szTo) {
					return TWS_Constants.EError.ctidErrorInvalidArguments;
				}
				return ConsultationCall (ref activeConnection, szTo, false);
			}
			return TWS_Constants.EError.cstaInvalidCrossRefId;
		}

		/// <summary>
		/// Core consultation dispatcher. It requires a connection that resolves to a protocol
		/// connection id, then picks either a real consultation request or, for some PBX types, a
		/// hold followed by a new call. Subtypes with no case return None without sending.
		/// </summary>
		public TWS_Constants.EError ConsultationCall (ref CGenericConnection connection, string szTo, bool isTransfer = false)
		{
			var result = TWS_Constants.EError.None;
			if (connection == null) {
				TWS_Logger.ClTrace.WriteLine ("{T='Tenant', I=0, O={0}, M=Telvirex.TWS.CSTAMonitorServiceDll, F=CSTAp3ConsultationCall, Err='Connection link NULL'}", m_Device);
				return TWS_Constants.EError.cstaInvalidCrossRefId;
			}
			var crossRefId = getCSTAConnectionID (connection.m_connectionId);
			if (crossRefId == null) {
				TWS_Logger.ClTrace.WriteLine ("{T='Tenant', I=0, O={0}, M=Telvirex.TWS.CSTAMonitorServiceDll, F=CSTAp3ConsultationCall, E='Cannot consult', Call='{1}' not found}", m_Device, connection.m_connectionId);
				return TWS_Constants.EError.cstaInvalidCrossRefId;
			}
			lock (this) {
				try {
					switch (m_ProtocolSubType) {
					case TWS_Constants.EProcoleSubType.CSTAp1:
						// For this PBX type the consultation is done as hold plus make call.
						// MakeCall is attempted only when HoldCallActive returned None, so a
						// failed hold is returned unchanged and no second call is placed.
						if (m_pbxType == TWS_Constants.EPbxType.SamsungPbx) {
							result = HoldCallActive ();
							if (result == TWS_Constants.EError.None) {
								result = CSTAp1MakeCall (szTo);
							}
						} else {
							result = CSTAp1ConsultationCall (connection, szTo);
						}
						break;
					case TWS_Constants.EProcoleSubType.CSTAp2:
						// Reads a per-user boolean parameter keyed by the connection's m_userGuid,
						// defaulting to false. It is read for every CSTAp2 request but only
						// affects the branch below.
						var isOneStepTransfer = TWS_Context.CContext.Controllers.Parameters.GetValue<bool> ("Dradario.TWS.Service.OneStepTransferEnabled", false, connection.m_userGuid, (string)null);
						// All three conditions must hold for hold plus make call. For example,
						// with the flag true and isTransfer true, the condition fails and a real
						// ConsultationCall request is sent.
						if (m_pbxType == TWS_Constants.EPbxType.AeriaPbx && !isTransfer && isOneStepTransfer) {
							result = HoldCallActive ();
							if (result == TWS_Constants.EError.None) {
								result = CSTAp2MakeCall (szTo, true);
							}
						} else {
							result = CSTAp2ConsultationCall (connection, szTo);
						}
						break;
					case TWS_Constants.EProcoleSubType.CSTAp3:
						// For this PBX type, a plain MakeCall replaces the consultation, with no
						// hold issued first.
						if (m_pbxType == TWS_Constants.EPbxType.Swisscom) {
							result = CSTAp3MakeCall (szTo);
						} else {
							result = CSTAp3ConsultationCall ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)crossRefId, szTo);
						}
						break;
					case TWS_Constants.EProcoleSubType.CSTAp3XMLEd3:
					case TWS_Constants.EProcoleSubType.CSTAp3XMLEd3Sip:
						// For this PBX type, an Ed3 MakeCall to szTo replaces the consultation
						// request.
						if (m_pbxType == TWS_Constants.EPbxType.AastraBlfPbx) {
							result = CSTAp3Ed3XmlMakeCall (szTo);
						} else {
							result = CSTAp3ConsultationCall ((CSTAp3XMLEd3.Ed3.ConnectionID)crossRefId, szTo);
						}
						break;
					case TWS_Constants.EProcoleSubType.CSTAp3XMLEd4:
						result = CSTAp3ConsultationCall ((CSTAp3XMLEd4.Ed4.ConnectionID)crossRefId, szTo);
						break;
					// These three subtypes reuse the Ed3 connection-id type for their cast, so
					// getCSTAConnectionID must return Ed3 ids for them.
					case TWS_Constants.EProcoleSubType.CSTAp3Ylk:
						result = YlkConsultationCall ((CSTAp3XMLEd3.Ed3.ConnectionID)crossRefId, szTo);
						break;
					case TWS_Constants.EProcoleSubType.CSTAp3AastraPhone:
						result = AastraPhoneConsultationCall ((CSTAp3XMLEd3.Ed3.ConnectionID)crossRefId, szTo);
						break;
					case TWS_Constants.EProcoleSubType.CSTAp3Android:
						result = AndroidConsultationCall ((CSTAp3XMLEd3.Ed3.ConnectionID)crossRefId, szTo);
						break;
					}
				}
				catch (Exception exc) {
					TWS_Logger.CLogger.Error (exc, true);
					result = TWS_Constants.EError.ctidErrorOnSendMessage;
				}
				return result;
			}
		}

		/// <summary>
		/// Resolves the connection id again from gc rather than taking it from the caller. It fills
		/// ExistingCall, and places szTo as the dialing number inside the CalledDirectoryNumber
		/// wrapper chain.
		/// </summary>
		public TWS_Constants.EError CSTAp1ConsultationCall (CGenericConnection gc, string szTo)
		{
			var result = TWS_Constants.EError.None;
			try {
				TWS_Logger.ClTrace.WriteLine ("{T='Tenant', I=0, O={0}, M=Telvirex.TWS.CSTAMonitorServiceDll, F=CSTAp1ConsultationCall(), From='{1}'}", m_Device, szTo);

				var crossRefId = (CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)getCSTAConnectionID (gc.m_connectionId);
				var consultCallArg = new CSTAp1V3.CSTA_consultation_call.ConsultationCallArgument ();
				((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)consultCallArg.ExistingCall).SetValue (crossRefId);
				((CSTAp1V3.CSTA_device_identifiers.DeviceID)((CSTAp1V3.CSTA_device_identifiers.ExtendedDeviceID)((CSTAp1V3.CSTA_device_identifiers.CalledDeviceID)consultCallArg.CalledDirectoryNumber).DeviceIdentifier).DeviceIdentifier).DialingNumber = szTo;
				lock (m_provider) {
					((CSTAp1V3.Remote_Operations_Information_Objects.Code)m_cstap1pdu.Invoke.Opcode).SetValue (CSTAp1V3.CSTA_consultation_call.consultationCall_object.operationCode);
					m_cstap1pdu.Invoke.Argument = consultCallArg;
					m_currentInvId = m_provider.SendPDU (m_cstap1pdu);
					m_currentAction = TWS_Constants.EDeviceAction.ConsultationCall;
					DevicePrintPdu (m_cstap1pdu, "PDU[OUT]");
					if (m_currentInvId == -1) {
						DevicePrintPdu (m_cstap1pdu, "PDUError[OUT]");
						result = TWS_Constants.EError.ctidErrorOnSendMessage;
					}
				}
			}
			catch (Exception exc) {
				TWS_Logger.CLogger.Error (exc, true);
				result = TWS_Constants.EError.ctidErrorOnSendMessage;
			}
			return result;
		}

		/// <summary>
		/// Unlike the CSTAp1 builder, the target goes in ConsultedDevice and correlator data is
		/// attached. After the send, it waits for the matching response.
		/// </summary>
		public TWS_Constants.EError CSTAp2ConsultationCall (CGenericConnection gc, string szTo)
		{
			var result = TWS_Constants.EError.None;
			try {
				TWS_Logger.ClTrace.WriteLine ("{T='Tenant', I=0, O={0}, M=Telvirex.TWS.CSTAMonitorServiceDll, F=CSTAp2ConsultationCall(), From='{1}'}", m_Device, szTo);

				var crossRefId = (CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)getCSTAConnectionID (gc.m_connectionId);
				var consultCallArg = new CSTAp2V3.CSTA_consultation_call.ConsultationCallArgument ();
				((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)consultCallArg.ExistingCall).SetValue (crossRefId);
				((CSTAp2V3.CSTA_device_identifiers.DeviceID)((CSTAp2V3.CSTA_device_identifiers.ExtendedDeviceID)((CSTAp2V3.CSTA_device_identifiers.CalledDeviceID)consultCallArg.ConsultedDevice).DeviceIdentifier).DeviceIdentifier).DialingNumber = szTo;
				// The correlator string is UTF-8 encoded. The same byte array is kept in
				// lastCorrelatorData for use after this method returns.
				consultCallArg.CorrelatorData = Encoding.UTF8.GetBytes(getCorrelatorData (ref gc));
				lastCorrelatorData = consultCallArg.CorrelatorData;
				lock (m_provider) {
					((CSTAp2V3.Remote_Operations_Information_Objects.Code)m_cstap2pdu.Invoke.Opcode).SetValue (CSTAp2V3.CSTA_consultation_call.consultationCall_object.operationCode);
					m_cstap2pdu.Invoke.Argument = consultCallArg;
					m_currentInvId = m_provider.SendPDU (m_cstap2pdu);
					m_currentAction = TWS_Constants.EDeviceAction.ConsultationCall;
					DevicePrintPdu (m_cstap2pdu, "PDU[OUT]");
					if (m_currentInvId == -1) {
						DevicePrintPdu (m_cstap2pdu, "PDUError[OUT]");
						result = TWS_Constants.EError.ctidErrorOnSendMessage;
					}
				}
                // The wait and lookup run after the m_provider lock is released, keyed by
                // m_currentInvId. They run even when the send returned -1.
                m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
                object reqobject = m_genericApplication.m_genericMonitor.findDeviceRequestObject(m_currentInvId);
                // The response check only writes Info log lines. result is not changed by a
                // missing request object, a missing response or a response that is not a return
                // result, so None can be returned in those cases.
                if (reqobject != null)
                {
                    var ros = (reqobject as CRequestQueue).response as CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS;
                    if (ros == null || !ros.IsReturnResult())
                    {
                        TWS_Logger.CLogger.Info("ROS is null or Result is not a ConsultationCallResult");
                    }

                }
                else
                {
                    TWS_Logger.CLogger.Info("Request object is null, invokeId {0}", m_currentInvId);
                }
            }
			catch (Exception exc) {
				TWS_Logger.CLogger.Error (exc, true);
				result = TWS_Constants.EError.ctidErrorOnSendMessage;
			}
			return result;
		}

		/// <summary>
		/// The connection id is passed in already resolved and typed, and szTo is written directly
		/// into the ConsultedDevice dialing number.
		/// </summary>
		public TWS_Constants.EError CSTAp3ConsultationCall (CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID connection, string szTo)
		{
			var result = TWS_Constants.EError.None;
			try {
				TWS_Logger.ClTrace.WriteLine ("{T='Tenant', I=0, O={0}, M=Telvirex.TWS.CSTAMonitorServiceDll, F=CSTAp3ConsultationCall(), From='{1}'}", m_Device, szTo);

				var consultCallArg = new CSTAp3V3.CSTA_consultation_call.ConsultationCallArgument ();
				((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)consultCallArg.ExistingCall).SetValue (connection);
				((CSTAp3V3.CSTA_device_identifiers.DeviceID)consultCallArg.ConsultedDevice).DeviceIdentifier.DialingNumber = szTo;
				// ConsultOptions is set to 2 only for this PBX type. Otherwise the field is left
				// as the argument constructor created it.
				if (m_pbxType == TWS_Constants.EPbxType.NecPbx) {
					consultCallArg.ConsultOptions = 2;
				}
				lock (m_provider) {
					((CSTAp3V3.Remote_Operations_Information_Objects.Code)m_cstap3pdu.Invoke.Opcode).SetValue (CSTAp3V3.CSTA_consultation_call.consultationCall_object.operationCode);
					m_cstap3pdu.Invoke.Argument = consultCallArg;
					// Sent through the shared m_cstap3pdu under the provider lock, like the other
					// BER builders. A return of -1 is reported as ctidErrorOnSendMessage.
					m_currentInvId = m_provider.SendPDU (m_cstap3pdu);
					m_currentAction = TWS_Constants.EDeviceAction.ConsultationCall;
					DevicePrintPdu (m_cstap3pdu, "PDU[OUT]");
					if (m_currentInvId == -1) {
						DevicePrintPdu (m_cstap3pdu, "PDUError[OUT]");
						result = TWS_Constants.EError.ctidErrorOnSendMessage;
					}
				}
			}
			catch (Exception exc) {
				TWS_Logger.CLogger.Error (exc, true);
				result = TWS_Constants.EError.ctidErrorOnSendMessage;
			}
			return result;
		}
	}
}
