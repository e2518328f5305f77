/*
 * Sends CSTA clear-connection requests for one monitored device, and gathers the connections for a
 * conference request. ClearConnection and ConferenceClearConnection check the generic connection,
 * map it to a protocol-specific connection identifier and clear its next action. They then switch
 * on m_ProtocolSubType to pick a sender. The binary CSTA senders fill the shared m_cstap1pdu,
 * m_cstap2pdu or m_cstap3pdu while holding a lock on m_provider, and store the invoke id and
 * m_currentAction. The XML senders choose a provider transport. The phone-type senders fill in a
 * URI template and send it over HTTP or raise it as a generic event. The ConferenceCall overloads
 * choose the active and held connections and pass them on to a two-argument ConferenceCall.
 */
using System;
using System.Collections.Generic;


using CSTAp1V3;
using CSTAp1V3.CSTA_call_connection_identifiers;
using CSTAp1V3.CSTA_clear_connection;
using CSTAp1V3.CSTA_device_identifiers;
using CSTAp1V3.CSTA_connection_states;
using CSTAp1V3.CSTA_answer_call;
using CSTAp1V3.CSTA_alternate_call;

using CSTAp2V3;
using CSTAp2V3.CSTA_call_connection_identifiers;
using CSTAp2V3.CSTA_clear_connection;
using CSTAp2V3.CSTA_device_identifiers;
using CSTAp2V3.CSTA_answer_call;
using CSTAp2V3.CSTA_alternate_call;
using CSTAp2V3.CSTA_connection_states;

using CSTAp3V3;
using CSTAp3V3.CSTA_call_connection_identifiers;
using CSTAp3V3.CSTA_clear_connection;
using CSTAp3V3.CSTA_device_identifiers;
using CSTAp3V3.CSTA_answer_call;
using CSTAp3V3.CSTA_alternate_call;
using CSTAp3V3.CSTA_connection_states;
using CSTAp3V3.CSTA_call_control;

using CSTAp3XMLEd3;
using Ed3 = CSTAp3XMLEd3.Ed3;
using CSTAp3XMLEd3.PDUS;

using CSTAp3XMLEd4;
using Ed4 = CSTAp3XMLEd4.Ed4;

using CSTAp3XMLEd5;
using Ed5 = CSTAp3XMLEd5.Ed5;
using CSTAp3XMLEd5.PDUS;


using TWS_Constants;
using Telvirex.TWS.GenericClass;
using TWS_Database;
using TWS_Logger;
using TWS_Interfaces;



namespace Telvirex.TWS.Server.CTI
{
   /// <summary>
   /// Describes the device name, identifier, type and protocol.
   /// </summary>
   public partial class Device : CGenericDevice, IDevice
   {
      /// <summary>
      /// Clears the active or held connection.
      /// </summary>
      public EError ClearConnection(ref CGenericConnection connection)
      {
         // Starts as success, so a subtype that no case matches returns E_NO_ERROR and sends
         // nothing.
         EError error = EError.E_NO_ERROR;

         // A null connection is rejected before any lookup, and nothing is removed.
         if (connection == null)
         {
            ClTrace.WriteLine("Device::%s connection does not exist", m_Device);

            return EError.E_INVALID_PARAMETERS;
         }
         // getCSTAConnectionID returns the protocol-specific identifier object for the generic id.
         // Its runtime type must match the cast in the case chosen below. Otherwise the cast
         // throws, and the catch turns that into E_INTERNAL_ERROR.
         object id = this.getCSTAConnectionID(connection.m_connectionId);
         // No identifier means the generic connection is stale. It is removed with
         // RemoveConnection so that later lookups miss it, and the caller gets
         // E_INVALID_PARAMETERS.
         if (id == null)
         {
            ClTrace.WriteLine("Device::%s connection ID %s does not exist", m_Device, connection.m_connectionId);

            RemoveConnection(connection.m_connectionId);

            return EError.E_INVALID_PARAMETERS;
         }

         // The pending follow-up action is reset to the E_NONE string before anything is sent. It
         // stays reset even if the send then fails.
         connection.m_NextActionCall = ECallAction.E_NONE.ToString();

         // Serializes clear requests made on this Device instance. The per-protocol senders also
         // lock m_provider while they touch the shared PDU and send it.
         lock (this)
         {
            // Any exception during dispatch, including a failed cast, is logged and mapped to
            // E_INTERNAL_ERROR.
            try
            {
               // call clear connection procedure
               switch (m_ProtocolSubType)
               {
                  // Each case casts id to the ConnectionID type of its protocol. The static type
                  // of that cast decides which CSTAp3ClearConnection overload is bound.
                  case EProcoleSubType.E_CSTAp1:
                     error = CSTAp1ClearConnection((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)id);
                     break;
                  case EProcoleSubType.E_CSTAp2:
                     error = CSTAp2ClearConnection((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)id);
                     break;
                  case EProcoleSubType.E_CSTAp3:
                     error = CSTAp3ClearConnection((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)id);
                     break;
                  // Both XML and SIP-INFO Edition 3 subtypes use the Ed3 overload, which then
                  // picks a transport from m_pbxType.
                  case EProcoleSubType.E_XmlEd3:
                  case EProcoleSubType.E_SipXmlInfoEd3:
                     error = CSTAp3ClearConnection((Ed3.ConnectionID)id);
                     break;
                  case EProcoleSubType.E_SipXmlInfoEd4:
                     error = CSTAp3ClearConnection((Ed4.ConnectionID)id);
                     break;
                  // These phone subtypes go to senders that build HTTP request URIs instead of
                  // CSTA PDUs.
                  case EProcoleSubType.E_YliniumPhoneEd3:
                     error = YlkClearConnection((Ed3.ConnectionID)id);
                     break;
                  case EProcoleSubType.E_AastraPhoneEd3:
                     error = AastraPhoneClearConnection((Ed3.ConnectionID)id);
                     break;
                  case EProcoleSubType.E_AndroidPhoneEd3:
                     error = AndroidClearConnection((Ed3.ConnectionID)id);
                     break;
               }
            }
            catch (Exception e)
            {
               CLogger.Error(e, true);
               error = EError.E_INTERNAL_ERROR;
            }
            // Returning inside the lock releases it. The value is whatever the chosen sender
            // reported.
            return error;
         }
      }

      /// <summary>
      /// Clears the active or held connection.
      /// </summary>
      public EError ConferenceClearConnection(ref CGenericConnection connection, string szOtherDevice)
      {
         // Same default as ClearConnection: an unmatched subtype returns success without sending
         // anything.
         EError error = EError.E_NO_ERROR;

         // If the connection does not exist
         if (connection == null)
         {
            ClTrace.WriteLine("Device::%s connection does not exist", m_Device);

            return EError.E_INVALID_PARAMETERS;
         }

         // Same lookup as ClearConnection. A stale connection is removed and reported as invalid.
         object id = this.getCSTAConnectionID(connection.m_connectionId);
         if (id == null)
         {
            ClTrace.WriteLine("Device::%s connection ID %s does not exist", m_Device, connection.m_connectionId);

            RemoveConnection(connection.m_connectionId);

            return EError.E_INVALID_PARAMETERS;
         }

         // szOtherDevice must already be a key in m_CSTAConferenceConnectionIDs. If it is not,
         // nothing is removed and E_INVALID_PARAMETERS is returned.
         if (m_CSTAConferenceConnectionIDs.ContainsKey(szOtherDevice) == false)
         {
            ClTrace.WriteLine("Device::%s connection ID %s does not exist", m_Device, szOtherDevice);

            return EError.E_INVALID_PARAMETERS;
         }

         // The stored entry may be null. In that case id goes to the sender unchanged.
         object confId = m_CSTAConferenceConnectionIDs[szOtherDevice];
         // When an entry exists, its NewConnection call id and dynamic device id are copied into
         // id, both handled as CSTA phase 2 types. The request then targets the conference leg of
         // that other device, not the original connection values.
         if (confId != null)
         {
            (id as CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID).Call = ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)(confId as CSTAp2V3.CSTA_connection_states.ConnectionList._element_._newConnectionAndDeviceID).NewConnection).Call;
            (id as CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID).device().DynamicID = ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)(confId as CSTAp2V3.CSTA_connection_states.ConnectionList._element_._newConnectionAndDeviceID).NewConnection).Device.DynamicID;
         }
         // Reset before sending, as in ClearConnection.
         connection.m_NextActionCall = ECallAction.E_NONE.ToString();

         lock (this)
         {
            try
            {
               // call clear connection procedure
               switch (m_ProtocolSubType)
               {
                  // Same dispatch as ClearConnection, using the id that may have been rewritten
                  // above.
                  case EProcoleSubType.E_CSTAp1:
                     error = CSTAp1ClearConnection((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)id);
                     break;
                  case EProcoleSubType.E_CSTAp2:
                     error = CSTAp2ClearConnection((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)id);
                     break;
                  case EProcoleSubType.E_CSTAp3:
                     error = CSTAp3ClearConnection((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)id);
                     break;
                  case EProcoleSubType.E_XmlEd3:
                  case EProcoleSubType.E_SipXmlInfoEd3:
                     error = CSTAp3ClearConnection((Ed3.ConnectionID)id);
                     break;
                  case EProcoleSubType.E_SipXmlInfoEd4:
                     error = CSTAp3ClearConnection((Ed4.ConnectionID)id);
                     break;
                  case EProcoleSubType.E_YliniumPhoneEd3:
                     error = YlkClearConnection((Ed3.ConnectionID)id);
                     break;
                  case EProcoleSubType.E_AastraPhoneEd3:
                     error = AastraPhoneClearConnection((Ed3.ConnectionID)id);
                     break;
                  case EProcoleSubType.E_AndroidPhoneEd3:
                     error = AndroidClearConnection((Ed3.ConnectionID)id);
                     break;
               }
            }
            catch (Exception e)
            {
               CLogger.Error(e, true);
               error = EError.E_INTERNAL_ERROR;
            }
            return error;
         }
      }

      /// <summary>
      /// CSTA P1, CSTA Phase I clear connection.
      /// </summary>
      public EError CSTAp1ClearConnection(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID connection)
      {
         // Returns E_NO_ERROR once the PDU has been handed to the provider. The response arrives
         // later through the invoke id kept in m_currentInvId.
         EError error = EError.E_NO_ERROR;
         try
         {
            ClTrace.WriteLine("Device::%s CSTAp1ClearConnection", m_Device);

            // Constructs CSTA clear connection argument and sets connection to be cleared
            CSTAp1V3.CSTA_clear_connection.ClearConnectionArgument clearConnectionArg = new CSTAp1V3.CSTA_clear_connection.ClearConnectionArgument();
            ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)clearConnectionArg.ConnectionToBeCleared).SetValue(connection);

            // Lock Provider
            lock (m_provider)
            {
               // Construts PDU and sets opcode and argument
               ((CSTAp1V3.Remote_Operations_Information_Objects.Code)m_cstap1pdu.Invoke.Opcode).SetValue(CSTAp1V3.CSTA_clear_connection.clearConnection_object.operationCode);
               // m_cstap1pdu is one object reused for every request. Setting its opcode and
               // argument and sending it must all happen inside the same m_provider lock, or
               // another request could overwrite them.
               m_cstap1pdu.Invoke.Argument = clearConnectionArg;

               // Sends PDU and sets device variables
               m_currentInvId = m_provider.SendPDU(m_cstap1pdu);
               // Records which request is outstanding. It is set after SendPDU returns, so the
               // invoke id and the action belong together.
               m_currentAction = EDeviceAction.E_CLEAR_CONNECTION_REQUEST;

               // Logs the PDU exactly as sent.
               DevicePrintPdu(m_cstap1pdu, "clear_connection_request");

               // A -1L invoke id from SendPDU only adds a second log entry under the response
               // label. The method still returns E_NO_ERROR.
               if (m_currentInvId == -1L)
               {
                  DevicePrintPdu(m_cstap1pdu, "clear_connection_response");
               }
            }
         }
         catch (Exception e)
         {
            CLogger.Error(e, true);
            error = EError.E_INTERNAL_ERROR;
         }
         return error;
      }

      /// <summary>
      /// CSTA P2, ECMA-180 & ECMA-217 clear connection.
      /// </summary>
      public EError CSTAp2ClearConnection(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID connection)
      {
         // Same flow as phase 1, but the device number inside the argument may be rewritten first.
         EError error = EError.E_NO_ERROR;
         try
         {
            ClTrace.WriteLine("Device::%s CSTAp2ClearConnection", m_Device);

            // Constructs CSTA clear connection argument and sets connection to be cleared
            CSTAp2V3.CSTA_clear_connection.ClearConnectionArgument clearConnectionArg = new CSTAp2V3.CSTA_clear_connection.ClearConnectionArgument();
            ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)clearConnectionArg.ConnectionToBeCleared).SetValue(connection);

            // The rewrite applies only when the argument's connection has a device with a static
            // id that is a dialing number. That number is then replaced by m_Device. Example: a
            // connection carrying dialing number "2001" on device "2000" is sent with "2000".
            if (((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)clearConnectionArg.ConnectionToBeCleared).HasDevice())
            {
               if (((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)clearConnectionArg.ConnectionToBeCleared).Device.IsStaticID()) 
               {
                  if (((CSTAp2V3.CSTA_device_identifiers.DeviceID)((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)clearConnectionArg.ConnectionToBeCleared).Device.StaticID).IsDialingNumber()) 
                  {
                     ((CSTAp2V3.CSTA_device_identifiers.DeviceID)((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)clearConnectionArg.ConnectionToBeCleared).Device.StaticID).DialingNumber = m_Device;
                  }
               }
            }
            // Lock Provider
            lock (m_provider)
            {
               // Construts PDU and sets opcode and argument
               ((CSTAp2V3.Remote_Operations_Information_Objects.Code)m_cstap2pdu.Invoke.Opcode).SetValue(CSTAp2V3.CSTA_clear_connection.clearConnection_object.operationCode);
               // Shared phase 2 PDU; the same locking rule as phase 1 applies.
               m_cstap2pdu.Invoke.Argument = clearConnectionArg;

               // Sends PDU and sets device variables
               m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
               // Set after the send, paired with the new invoke id.
               m_currentAction = EDeviceAction.E_CLEAR_CONNECTION_REQUEST;

               DevicePrintPdu(m_cstap2pdu, "clear_connection_request");

               // -1L only adds a response-labelled log entry, and the result is still success.
               if (m_currentInvId == -1L)
               {
                  DevicePrintPdu(m_cstap2pdu, "clear_connection_response");
               }
            }
         }
         catch (Exception e)
         {
            CLogger.Error(e, true);
            error = EError.E_INTERNAL_ERROR;
         }
         return error;
      }

      /// <summary>
      /// CSTA P3(in CTRA type file), ECMA-269 clear connection.
      /// </summary>
      public EError CSTAp3ClearConnection(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID connection)
      {
         // For the E_FreeCom PBX type, the caller's connection object is changed before SetValue
         // copies it into the argument.
         EError error = EError.E_NO_ERROR;
         try
         {
            ClTrace.WriteLine("Device::%s CSTAp3ClearConnection", m_Device);

            // Constructs CSTA clear connection argument and sets connection to be cleared
            CSTAp3V3.CSTA_clear_connection.ClearConnectionArgument clearConnectionArg = new CSTAp3V3.CSTA_clear_connection.ClearConnectionArgument();

            // Freecom exception
            if (m_pbxType == EPbxType.E_FreeCom)
            {
               // An empty Both.CallID is filled from the top-level CallID.
               if (connection.Both.CallID == null)
               {
                  connection.Both.CallID = connection.CallID; 
               }

               // The dialing number is set to m_Device whether it was null or held another number.
               // After this block it always equals m_Device.
               if (((CSTAp3V3.CSTA_device_identifiers.DeviceID)((CSTAp3V3.CSTA_call_connection_identifiers.LocalDeviceID)connection.Both.DeviceID).StaticID).DeviceIdentifier.DialingNumber == null)
               {
                  ((CSTAp3V3.CSTA_device_identifiers.DeviceID)((CSTAp3V3.CSTA_call_connection_identifiers.LocalDeviceID)connection.Both.DeviceID).StaticID).DeviceIdentifier.DialingNumber = m_Device;
               }
               else if (((CSTAp3V3.CSTA_device_identifiers.DeviceID)((CSTAp3V3.CSTA_call_connection_identifiers.LocalDeviceID)connection.Both.DeviceID).StaticID).DeviceIdentifier.DialingNumber != m_Device)
               {
                  ((CSTAp3V3.CSTA_device_identifiers.DeviceID)((CSTAp3V3.CSTA_call_connection_identifiers.LocalDeviceID)connection.Both.DeviceID).StaticID).DeviceIdentifier.DialingNumber = m_Device;
               }
            }

            ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)clearConnectionArg.ConnectionToBeCleared).SetValue(connection);

            // Lock Provider
            lock (m_provider)
            {
               // Construts PDU and sets opcode and argument
               ((CSTAp3V3.Remote_Operations_Information_Objects.Code)m_cstap3pdu.Invoke.Opcode).SetValue(CSTAp3V3.CSTA_clear_connection.clearConnection_object.operationCode);
               // Shared phase 3 PDU, built and sent under the provider lock.
               m_cstap3pdu.Invoke.Argument = clearConnectionArg;

               // Sends PDU and sets device variables
               m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
               // Paired with the invoke id returned just above.
               m_currentAction = EDeviceAction.E_CLEAR_CONNECTION_REQUEST;

               DevicePrintPdu(m_cstap3pdu, "clear_connection_request");

               // -1L only adds a response-labelled log entry.
               if (m_currentInvId == -1L)
               {
                  DevicePrintPdu(m_cstap3pdu, "clear_connection_response");
               }
            }
         }
         catch (Exception e)
         {
            CLogger.Error(e, true);
            error = EError.E_INTERNAL_ERROR;
         }
         return error;
      }

      /// <summary>
      /// CSTA P3, ECMA-323, Standard, ECMA-323 - CSTA p3 XML Diagram 3 clear connection 
      /// </summary>
      public EError CSTAp3ClearConnection(Ed3.ConnectionID connection)
      {
         // Before the copy, the caller's connection gets its local device number replaced by the
         // result of telURIToTel().
         EError error = EError.E_NO_ERROR;
         try
         {
            ClTrace.WriteLine("Device::%s CSTAp3ClearConnection", m_Device);

            // Constructs CSTA clear connection argument and sets connection to be cleared
            Ed3.ClearConnection clearConnectionArg = new Ed3.ClearConnection();

            ((Ed3.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = this.telURIToTel();

            ((Ed3.ConnectionID)clearConnectionArg.ConnectionToBeCleared).SetValue(connection);

            // Lock Provider
            lock (m_provider)
            {
               // The transport depends on m_pbxType. The listed types send an XML Edition 3 PDU.
               // E_SiprixSrvClient sends over HTTP with the PBX link credentials. Every other type
               // sends SIP INFO addressed to m_Device.
               switch (m_pbxType)
               {
                  case EPbxType.E_SiprixSrv:
                  case EPbxType.E_Generic:
                  case EPbxType.E_GenericPbx:
                  case EPbxType.E_Infinitys:
                  case EPbxType.eCSTAXmlTSAPI:
                     m_currentInvId = m_provider.SendXmlEd3PDU(clearConnectionArg);
                     break;
                  case EPbxType.E_SiprixSrvClient:
                     // m_provider is cast with as CProvider. If it is not a CProvider, reading
                     // m_pbxLink throws and the catch returns E_INTERNAL_ERROR.
                     m_currentInvId = m_provider.SendHTTPPDU(m_Device, clearConnectionArg, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password);
                     break;
                  default:
                     m_currentInvId = m_provider.SendSipInfoPDU(m_Device, clearConnectionArg);
                     break;
               }

               // Set after whichever transport ran, paired with its invoke id.
               m_currentAction = EDeviceAction.E_CLEAR_CONNECTION_REQUEST;

               DevicePrintPdu(clearConnectionArg, "clear_connection_request");

               // -1L only adds a response-labelled log entry.
               if (m_currentInvId == -1L)
               {
                  DevicePrintPdu(clearConnectionArg, "clear_connection_response");
               }
            }
         }
         catch (Exception e)
         {
            CLogger.Error(e, true);
            error = EError.E_INTERNAL_ERROR;
         }
         return error;
      }
      /// <summary>
      /// CSTA P3, ECMA-323, Standard, ECMA-323 - CSTA p3 XML Diagram 4 clear connection 
      /// </summary>
      public EError CSTAp3ClearConnection(Ed4.ConnectionID connection)
      {
         // Edition 4 has no PBX-type switch: it always goes out through SendXmlEd4PDU after the
         // same telURIToTel rewrite of the caller's connection.
         EError error = EError.E_NO_ERROR;
         try
         {
            ClTrace.WriteLine("Device::%s CSTAp3ClearConnection", m_Device);

            // Constructs CSTA clear connection argument and sets connection to be cleared
            Ed4.ClearConnection clearConnectionArg = new Ed4.ClearConnection();

            ((Ed4.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = this.telURIToTel();

            ((Ed4.ConnectionID)clearConnectionArg.ConnectionToBeCleared).SetValue(connection);

            // Lock Provider
            lock (m_provider)
            {
               // The invoke id is kept for matching the response, as in the other senders.
               m_currentInvId = m_provider.SendXmlEd4PDU(clearConnectionArg);
               m_currentAction = EDeviceAction.E_CLEAR_CONNECTION_REQUEST;

               DevicePrintPdu(clearConnectionArg, "clear_connection_request");

               if (m_currentInvId == -1L)
               {
                  DevicePrintPdu(clearConnectionArg, "clear_connection_response");
               }
            }
         }
         catch (Exception e)
         {
            CLogger.Error(e, true);
            error = EError.E_INTERNAL_ERROR;
         }
         return error;
      }
      /// <summary>
      /// CSTA P3, ECMA-323, Standard, ECMA-323 - CSTA ylinium Phone XML Diagram 3 clear connection 
      /// </summary>
      public EError YlkClearConnection(Ed3.ConnectionID connection)
      {
         // Builds an HTTP clear request for the device's phone, sends it, and then reports a
         // locally built ConnectionClearedEvent to the provider.
         EError error = EError.E_NO_ERROR;
         try
         {
            ClTrace.WriteLine("Device::%s CSTAp3ClearConnection", m_Device);

            // Test address
            string sipAddress = (m_provider as CProvider).getMyHTTPAddress(m_Device);
            // The phone version reported by the provider picks the URI template below.
            int iSipVersion = (m_provider as CProvider).getMyVersion(m_Device);

            // If the phone has no HTTP address (null, empty or whitespace), nothing is sent, no
            // event is raised, and E_APPLICATION_ERROR is returned.
            if (!string.IsNullOrWhiteSpace(sipAddress))
            {
               string sCstaUserAgentUri = "";

               // Example: version 70 uses CSTA_YLK_CLEAR_URI, while 71 or higher uses
               // CSTA_YLK_CLEAR_URI_V71.
               if (iSipVersion < 71)
               {
                  sCstaUserAgentUri = CSTA_YLK_CLEAR_URI;
               }
               else
               {
                  sCstaUserAgentUri = CSTA_YLK_CLEAR_URI_V71;
               }

               if ((m_provider as CProvider).m_httpDirectRoot)
               {
                  // The pattern matches only from the start, and only when no '/' comes before the
                  // first '@'. A template without user info is left unchanged.
                  sCstaUserAgentUri = System.Text.RegularExpressions.Regex.Replace(sCstaUserAgentUri, "^http://[^/@]*@", "http://");
               }

               // Placeholders are filled in order: username, password, then phone address. Tags
               // already removed by the regex are no longer there to be filled.
               sCstaUserAgentUri = sCstaUserAgentUri.Replace(URI_USERNAME_TAG, (m_provider as CProvider).m_pbxLink.Username);
               sCstaUserAgentUri = sCstaUserAgentUri.Replace(URI_PASSWORD_TAG, (m_provider as CProvider).m_pbxLink.Password);
               sCstaUserAgentUri = sCstaUserAgentUri.Replace(URI_ADDRESS_TAG, sipAddress);

               string finalCstaUserAgentUri = sCstaUserAgentUri;

               // Direct root sends the request through the provider under its lock, and the invoke
               // id is not kept. Otherwise the URI goes as a generic HTTP request event to
               // m_UserGuid.
               if ((m_provider as CProvider).m_httpDirectRoot)
               {
                  // Lock Provider
                  lock (m_provider)
                  {
                     m_provider.SendHTTPPDU(m_Device, finalCstaUserAgentUri, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password);
                     m_currentAction = EDeviceAction.E_MAKE_CALL_CONNECTION_REQUEST;

                     // sCstaUserAgentUri still equals the final URI here, so the log shows what
                     // was requested.
                     DevicePrintPdu(sCstaUserAgentUri, "clear_connection_request");
                  }
               }
               else
               {
                  // Insert http req
                  CGenericMessageEvent genericMessageEvent = new CGenericMessageEvent(HTTP_REQUEST_EVENT_TYPE, HTTP_REQUEST_EVENT_NAME, finalCstaUserAgentUri);
                  sendGenericEvent(m_UserGuid, "", genericMessageEvent);
               }

               // Runs after either route. The clear is reported straight away through the
               // provider's event path, whatever the phone later does.
               CSTAp3XMLEd3.Ed3.ClearConnection clearConnectionArg = new Ed3.ClearConnection();

               ((Ed3.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = this.telURIToTel();

               ((Ed3.ConnectionID)clearConnectionArg.ConnectionToBeCleared).SetValue(connection);

               // Traces the call id copied into the argument.
               ClTrace.WriteLine("Device::%s ClearConnection CALLID(%s) - Clear Connection", m_Device, ((Ed3.ConnectionID)clearConnectionArg.ConnectionToBeCleared).Choice.Sequence.CallID);

               // Publish clear connection event
               string sLocalDeviceNumber = ((Ed3.LocalDeviceID)((Ed3.ConnectionID)clearConnectionArg.ConnectionToBeCleared).Choice.Sequence.DeviceID).Number;

               // The monitor cross-reference id, the dropped connection number and the releasing
               // device are all set to the local device number. The call id comes from the
               // argument, and the type-of-number, local connection info and cause fields get
               // fixed values.
               CSTAp3XMLEd3.PDUS.EventPDU pduEvent = new CSTAp3XMLEd3.PDUS.EventPDU();
               ((Ed3.ConnectionClearedEvent)pduEvent.ConnectionClearedEvent).MonitorCrossRefID = sLocalDeviceNumber;
               ((Ed3.ConnectionID)((Ed3.ConnectionClearedEvent)pduEvent.ConnectionClearedEvent).DroppedConnection).Choice.Sequence.CallID = ((Ed3.ConnectionID)clearConnectionArg.ConnectionToBeCleared).Choice.Sequence.CallID;
               ((Ed3.LocalDeviceID)((Ed3.ConnectionID)((Ed3.ConnectionClearedEvent)pduEvent.ConnectionClearedEvent).DroppedConnection).Choice.DeviceID).TypeOfNumber = 1;
               ((Ed3.LocalDeviceID)((Ed3.ConnectionID)((Ed3.ConnectionClearedEvent)pduEvent.ConnectionClearedEvent).DroppedConnection).Choice.DeviceID).Number = sLocalDeviceNumber;
               ((Ed3.DeviceID)((Ed3.SubjectDeviceID)((Ed3.ConnectionClearedEvent)pduEvent.ConnectionClearedEvent).ReleasingDevice).Choice.DeviceIdentifier).TypeOfNumber = 1;
               ((Ed3.DeviceID)((Ed3.SubjectDeviceID)((Ed3.ConnectionClearedEvent)pduEvent.ConnectionClearedEvent).ReleasingDevice).Choice.DeviceIdentifier).Number = sLocalDeviceNumber;

               ((Ed3.ConnectionClearedEvent)pduEvent.ConnectionClearedEvent).LocalConnectionInfo = 5;
               ((Ed3.ConnectionClearedEvent)pduEvent.ConnectionClearedEvent).Cause = 78;
                  
               // The event is passed to provider.OnEvent with invoke id 0L, so it is handled as an
               // unsolicited event from this provider's PBX link.
               CProvider provider = (m_provider as CProvider);
               ProviderEventArgs args = new ProviderEventArgs(provider.m_Id, provider.m_pbxType, provider.m_pbxLink.Ip, sLocalDeviceNumber, 0L, pduEvent);
               provider.OnEvent(args);

               // end publish
            }
            else
            {
               // No HTTP address for the device.
               error = EError.E_APPLICATION_ERROR;
            }
         }
         catch (Exception e)
         {
            CLogger.Error(e, true);
            error = EError.E_INTERNAL_ERROR;
         }
         return error;
      }
      /// <summary>
      /// CSTA P3, ECMA-323, Standard, ECMA-323 - CSTA aastra Phone XML Diagram 3 clear connection 
      /// </summary>
      public EError AastraPhoneClearConnection(Ed3.ConnectionID connection)
      {
         // Only checks that the phone has an HTTP address, then raises the HTTP request event. The
         // connection argument and the version are not used.
         EError error = EError.E_NO_ERROR;
         try
         {
            ClTrace.WriteLine("Device::%s AastraPhoneClearConnection", m_Device);

            // Test address
            string sipAddress = (m_provider as CProvider).getMyHTTPAddress(m_Device);
            int iSipVersion = (m_provider as CProvider).getMyVersion(m_Device);

            if (!string.IsNullOrWhiteSpace(sipAddress))
            {
               // The event's request string stays string.Empty, since no template is filled in
               // here.
               string sCstaUserAgentUri = string.Empty; 

               CGenericMessageEvent genericMessageEvent = new CGenericMessageEvent(HTTP_REQUEST_EVENT_TYPE, HTTP_REQUEST_EVENT_NAME, sCstaUserAgentUri);
               sendGenericEvent(m_UserGuid, "", genericMessageEvent);
            }
            else
            {
               // No HTTP address means no event and E_APPLICATION_ERROR.
               error = EError.E_APPLICATION_ERROR;
            }
         }
         catch (Exception e)
         {
            CLogger.Error(e, true);
            error = EError.E_INTERNAL_ERROR;
         }
         return error;
      }
      /// <summary>
      /// CSTA P3, ECMA-323, Standard, ECMA-323 - CSTA android Phone XML Diagram 3 clear connection 
      /// </summary>
      public EError AndroidClearConnection(Ed3.ConnectionID connection)
      {
         // Fills the Android clear template and raises it as an HTTP request event. The connection
         // argument is not used.
         EError error = EError.E_NO_ERROR;
         try
         {
            ClTrace.WriteLine("Device::%s AndroidClearConnection", m_Device);

            // Test address
            string sipAddress = (m_provider as CProvider).getMyHTTPAddress(m_Device);
            int iSipVersion = (m_provider as CProvider).getMyVersion(m_Device);

            if (!string.IsNullOrWhiteSpace(sipAddress))
            {
               string sCstaUserAgentUri = string.Empty;

               // Four placeholders are filled: username, password, phone address and finally the
               // device number m_Device.
               sCstaUserAgentUri = CSTA_ANDROID_CLEAR_URI.Replace(URI_USERNAME_TAG, (m_provider as CProvider).m_pbxLink.Username);
               sCstaUserAgentUri = sCstaUserAgentUri.Replace(URI_PASSWORD_TAG, (m_provider as CProvider).m_pbxLink.Password);
               sCstaUserAgentUri = sCstaUserAgentUri.Replace(URI_ADDRESS_TAG, sipAddress);
               sCstaUserAgentUri = sCstaUserAgentUri.Replace(URI_DEVICE_TAG, m_Device);

               CGenericMessageEvent genericMessageEvent = new CGenericMessageEvent(HTTP_REQUEST_EVENT_TYPE, HTTP_REQUEST_EVENT_NAME, sCstaUserAgentUri);
               // Unlike the direct-root branch of YlkClearConnection, this path always goes
               // through sendGenericEvent and builds no local cleared event.
               sendGenericEvent(m_UserGuid, "", genericMessageEvent);
            }
            else
            {
               // No HTTP address means no event and E_APPLICATION_ERROR.
               error = EError.E_APPLICATION_ERROR;
            }
         }
         catch (Exception e)
         {
            CLogger.Error(e, true);
            error = EError.E_INTERNAL_ERROR;
         }
         return error;
      }
      /// <summary>
      /// Conference an active/held call.
      /// </summary>
      public override EError ConferenceCall(string szCco, string szHeldCall)
      {
         ClTrace.WriteLine("Device::%s, ConferenceCall", m_Device, szCco);

         // Prefers the last active connection found for szCco. If there is none, it falls back to
         // the entry stored under that key in p_genericConnections.
         CGenericConnection cc = getLastActiveGenericConnection(szCco);

         if (cc == null)
            cc = (CGenericConnection)p_genericConnections[szCco];

         // The held partner is looked up from cc first, and only then from the szHeldCall key.
         // Either connection may still be null when both are passed on by reference.
         CGenericConnection heldConnection = getHeldGenericConnection(cc);

         if (heldConnection == null)
            heldConnection = (CGenericConnection)p_genericConnections[szHeldCall];

         return ConferenceCall(ref cc, ref heldConnection);
      }

      /// <summary>
      /// Conference an active/held call.
      /// </summary>
      public override EError ConferenceCallActive()
      {
         // Uses the device's current active connection with no caller-supplied keys.
         CGenericConnection cc = getGenericActiveConnection();

         CGenericConnection heldConnection = getHeldGenericConnection(cc);

         // Falls back to the most recent held connection when none is linked to cc.
         if (heldConnection == null)
            heldConnection = getLastHeldConnection();

         // Only a missing active connection is rejected here. A null held connection is still
         // passed on.
         if (cc != null)
         {
            ClTrace.WriteLine("Device::%s, ConferenceCallActive %s", m_Device, cc.m_connectionId);

            return ConferenceCall(ref cc, ref heldConnection);
         }

         // No active connection means E_INVALID_PARAMETERS, and no conference is attempted.
         return EError.E_INVALID_PARAMETERS;
      }
   }
}
