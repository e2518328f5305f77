/*
 * Transfers a call for this device by pairing an active connection with a held one and dispatching
 * to the transfer routine for the device's protocol subtype. The two public entry points find the
 * connections, either from the given ids with fallbacks or from the device's current active and
 * held calls. Both then call TransferCall(ref, ref), which maps each connection to its protocol
 * ConnectionID and takes the device lock. The CSTA phase 1 and 2 routines fill a
 * TransferCallArgument, write the opcode and argument into the device's PDU field and send it
 * under the provider lock. The lock order is therefore device first, then provider.
 */
#region System
using System;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.ServiceModel;
using System.ServiceModel.Web;
#endregion System

#region TWS/Framework
using Telvirex.TWS.GenericClass;
using TWS_Context;
using TWS_Database;
using TWS_Logger;
using TWS_Constants;
#endregion TWS/Framework

namespace Telvirex.TWS.Server.CTI
{
	public partial class Device
	{
		/// <summary>
		/// The active connection is the last active one for szCco, or else the entry stored under
		/// szCco. The held connection is the entry under szHeldCall, or else the one
		/// getHeldGenericConnection pairs with the active connection. Either can still be null; the
		/// ref overload deals with that.
		/// </summary>
		public override TWS_Constants.EError TransferCall(string szCco, string szHeldCall)
		{
			TWS_Logger.ClTrace.WriteLine("2090", m_Device, szCco);

			CGenericConnection activeConnection = getLastActiveGenericConnection(szCco);
			if (activeConnection == null)
			{
				activeConnection = (CGenericConnection)p_genericConnections[szCco];
			}
			CGenericConnection heldConnection = (CGenericConnection)p_genericConnections[szHeldCall];
			if (heldConnection == null)
			{
				heldConnection = getHeldGenericConnection(activeConnection);
			}

			return TransferCall(ref activeConnection, ref heldConnection);
		}

		/// <summary>
		/// Needs no ids: takes the current active connection, then its paired held connection or
		/// else the last held one. With no active connection it returns
		/// Error_Conference_MissingConnection without attempting a transfer.
		/// </summary>
		public override TWS_Constants.EError TransferCallActive()
		{
			CGenericConnection activeConnection = getGenericActiveConnection();
			CGenericConnection heldConnection = getHeldGenericConnection(activeConnection);
			if (heldConnection == null)
			{
				heldConnection = getLastHeldConnection();
			}

			if (activeConnection != null)
			{
				TWS_Logger.ClTrace.WriteLine("2092", m_Device, activeConnection.m_connectionId);
				return TransferCall(ref activeConnection, ref heldConnection);
			}

			return TWS_Constants.EError.Error_Conference_MissingConnection;
		}

		/// <summary>
		/// A missing active connection or active CSTA id aborts with
		/// Error_Conference_MissingConnection. A missing held CSTA id is only traced, and the
		/// transfer goes ahead with a null held id; the phase 1 and 2 routines then fill only
		/// ActiveCall.
		/// </summary>
		public TWS_Constants.EError TransferCall(ref CGenericConnection activeConnection, ref CGenericConnection heldConnection)
		{
			TWS_Constants.EError err = 0;
			if (activeConnection == null)
			{
				TWS_Logger.ClTrace.WriteLine("2096", m_Device);
				return TWS_Constants.EError.Error_Conference_MissingConnection;
			}

			object activeConnectionId = getCSTAConnectionID(activeConnection.m_connectionId);
			if (activeConnectionId == null)
			{
				TWS_Logger.ClTrace.WriteLine("2102", m_Device, activeConnection.m_connectionId);
				return TWS_Constants.EError.Error_Conference_MissingConnection;
			}
			object heldConnectionId = null;
			if (heldConnection != null)
			{
				heldConnectionId = getCSTAConnectionID(heldConnection.m_connectionId);
				if (heldConnectionId == null)
				{
					TWS_Logger.ClTrace.WriteLine("2106", m_Device, heldConnection.m_connectionId);
				}
			}

			// The switch casts the untyped ids to the subtype's ConnectionID type. Casting null
			// succeeds, while an id of another type throws InvalidCastException, which is caught
			// below as Error_Generique. Ed2 and Ed3 share the Ed3 types, and the phone subtypes
			// also use Ed3 ids. A subtype not listed leaves err at 0 and sends nothing.
			lock (this)
			{
				try
				{
					switch (m_ProtocolSubType)
					{
						case TWS_Constants.EProcoleSubType.eProtocol_CstaII:
							err = CSTAp1TransferCall((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)activeConnectionId, (CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)heldConnectionId);
							break;

						case TWS_Constants.EProcoleSubType.eProtocol_CstaIII:
							err = CSTAp2TransferCall((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)activeConnectionId, (CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)heldConnectionId);
							break;

						case TWS_Constants.EProcoleSubType.eProtocol_CstaIII_XML_Ed1:
							err = CSTAp3TransferCall((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)activeConnectionId, (CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)heldConnectionId);
							break;

						case TWS_Constants.EProcoleSubType.eProtocol_CstaIII_XML_Ed2:
						case TWS_Constants.EProcoleSubType.eProtocol_CstaIII_XML_Ed3:
							err = CSTAp3TransferCall((CSTAp3XMLEd3.Ed3.ConnectionID)activeConnectionId, (CSTAp3XMLEd3.Ed3.ConnectionID)heldConnectionId);
							break;

						case TWS_Constants.EProcoleSubType.eProtocol_CstaIII_XML_Ed4:
							err = CSTAp3TransferCall((CSTAp3XMLEd4.Ed4.ConnectionID)activeConnectionId, (CSTAp3XMLEd4.Ed4.ConnectionID)heldConnectionId);
							break;

						case TWS_Constants.EProcoleSubType.eProtocol_CstaIII_Ylk:
							err = YlkTransferCall((CSTAp3XMLEd3.Ed3.ConnectionID)activeConnectionId, (CSTAp3XMLEd3.Ed3.ConnectionID)heldConnectionId);
							break;

						case TWS_Constants.EProcoleSubType.eProtocol_CstaIII_Aastra:
							err = AastraPhoneTransferCall((CSTAp3XMLEd3.Ed3.ConnectionID)activeConnectionId, (CSTAp3XMLEd3.Ed3.ConnectionID)heldConnectionId);
							break;

						case TWS_Constants.EProcoleSubType.eProtocol_CstaIII_Android:
							err = AndroidTransferCall((CSTAp3XMLEd3.Ed3.ConnectionID)activeConnectionId, (CSTAp3XMLEd3.Ed3.ConnectionID)heldConnectionId);
							break;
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

		/// <summary>
		/// Builds a phase 1 TransferCallArgument. ActiveCall always gets the active id; when a held
		/// id exists, BothCalls is also filled with the held and active ids.
		/// </summary>
		public TWS_Constants.EError CSTAp1TransferCall(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID activeConnection, CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID heldConnection)
		{
			TWS_Constants.EError err = 0;
			try
			{
				TWS_Logger.ClTrace.WriteLine("2192", m_Device);

				CSTAp1V3.CSTA_transfer_call.TransferCallArgument ackInitialized = new CSTAp1V3.CSTA_transfer_call.TransferCallArgument();
				((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp1V3.CSTA_device_feature_types.ConnectionDetails)ackInitialized.TransferInfo).ActiveCall).SetValue(activeConnection);
				if (heldConnection != null)
				{
					((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp1V3.CSTA_device_feature_types.ConnectionDetails)ackInitialized.TransferInfo).BothCalls.HeldCall).SetValue(heldConnection);
					((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp1V3.CSTA_device_feature_types.ConnectionDetails)ackInitialized.TransferInfo).BothCalls.ActiveCall).SetValue(activeConnection);
				}
				// m_cstap1pdu is a device field, not a local, so setting its opcode and argument
				// and sending it happen within one provider lock section.
				lock (m_provider)
				{
					((CSTAp1V3.Remote_Operations_Information_Objects.Code)m_cstap1pdu.Invoke.Opcode).SetValue(CSTAp1V3.CSTA_transfer_call.transferCall_object.operationCode);
					m_cstap1pdu.Invoke.Argument = ackInitialized;

					m_currentInvId = m_provider.SendPDU(m_cstap1pdu);
					m_currentAction = TWS_Constants.EDeviceAction.Action_TransferCall;

					DevicePrintPdu(m_cstap1pdu, ">\r");
					// A -1 from SendPDU triggers a second print of the PDU with a CRLF terminator.
					if (m_currentInvId == -1)
					{
						DevicePrintPdu(m_cstap1pdu, "\r\n");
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
		/// Phase 2 counterpart of CSTAp1TransferCall: the same steps, using the CSTAp2V3 types and
		/// the m_cstap2pdu field.
		/// </summary>
		public TWS_Constants.EError CSTAp2TransferCall(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID activeConnection, CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID heldConnection)
		{
			TWS_Constants.EError err = 0;
			try
			{
				TWS_Logger.ClTrace.WriteLine("2390", m_Device);

				CSTAp2V3.CSTA_transfer_call.TransferCallArgument ackInitialized = new CSTAp2V3.CSTA_transfer_call.TransferCallArgument();
				((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp2V3.CSTA_device_feature_types.ConnectionDetails)ackInitialized.TransferInfo).ActiveCall).SetValue(activeConnection);
				if (heldConnection != null)
				{
					((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp2V3.CSTA_device_feature_types.ConnectionDetails)ackInitialized.TransferInfo).BothCalls.HeldCall).SetValue(heldConnection);
					((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp2V3.CSTA_device_feature_types.ConnectionDetails)ackInitialized.TransferInfo).BothCalls.ActiveCall).SetValue(activeConnection);
				}
				// As in phase 1, the shared m_cstap2pdu field is filled and sent inside a single
				// provider lock section.
				lock (m_provider)
				{
					((CSTAp2V3.Remote_Operations_Information_Objects.Code)m_cstap2pdu.Invoke.Opcode).SetValue(CSTAp2V3.CSTA_transfer_call.transferCall_object.operationCode);
					m_cstap2pdu.Invoke.Argument = ackInitialized;

					m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
					m_currentAction = TWS_Constants.EDeviceAction.Action_TransferCall;

					DevicePrintPdu(m_cstap2pdu, ">\r");
					if (m_currentInvId == -1)
					{
						DevicePrintPdu(m_cstap2pdu, "\r\n");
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
	}
}
