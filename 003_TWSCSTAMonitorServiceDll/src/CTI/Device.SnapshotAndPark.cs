/*
 * Queries a device's calls over CSTA and parks calls, and also sends single-step transfer requests
 * as HTTP packets to a phone. Snapshot and park calls lock the device, pick a handler by
 * m_ProtocolSubType, and map exceptions to INTERNALERROR. Only the CSTA phase 3 snapshot does real
 * work. It sends a device snapshot, blocks for the reply, then sends one call snapshot per
 * reported call and raises established, delivered or held events so local connection state matches
 * the switch. Transfers fill in an XML template and either send it directly while holding the
 * provider lock or hand it off as a SENDHTTP_REQ event.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Threading;

using TWS_Constants;

using Telvirex.TWS.GenericClass;
using TWS_Logger;



using Unigone.Asn1RT.Type;


using System.Collections.Generic;

using TWS_Context;
using TWS_Database;


namespace  Telvirex.TWS.Server.CTI
{


      //Reference http://www.ecma-international.org/publications/standards/Ecma-269.htm   

 
      public partial class Device : CGenericDevice, IDevice
      {

        // CSTA simple call states (pair of connection states)
        private const int CALLSTATE_NULL_CONNECTED = 0x03;
        /// <summary>
        /// Each value has one hex digit per connection state, in the same order as the name, so
        /// 0x34 (CONNECTED_HOLD) and 0x43 (HOLD_CONNECTED) are separate cases in the snapshot
        /// switch.
        /// </summary>
        private const int CALLSTATE_ALERTING_CONNECTED = 0x23;
        private const int CALLSTATE_CONNECTED_ALERTING = 0x32;
        private const int CALLSTATE_CONNECTED_CONNECTED = 0x33;
        private const int CALLSTATE_CONNECTED_HOLD = 0x34;
        private const int CALLSTATE_HOLD_ALERTING = 0x42;
        private const int CALLSTATE_HOLD_CONNECTED = 0x43;
        private const int CALLSTATE_QUEUED_CONNECTED = 0x53;
        /// <summary>
        /// FAIL_NULL is grouped with the alerting states in CSTAp3SnapshotDevice, so it also
        /// produces a delivered event.
        /// </summary>
        private const int CALLSTATE_FAIL_NULL = 0x60;


        /// <summary>
        /// Masks the PBX link password wherever it appears in a string before the string is logged.
        /// For example, with password "abc", the text "pw=abc;x=abc" becomes
        /// "pw=********;x=********".
        /// </summary>
        private string HidePbxPassword(string szText)
        {
            // Reads the password from the provider's PBX link on every call, so a changed password
            // is masked from then on.
            string szPassword = (m_provider as CProvider).m_pbxLink.Password;

            // The empty-password check is needed because string.Replace throws ArgumentException
            // when the value to replace is empty; with no text or no password the input is
            // returned as it is.
            if (string.IsNullOrEmpty(szText) || string.IsNullOrEmpty(szPassword))
                return szText;

            // Replace swaps every occurrence, not just the first.
            return szText.Replace(szPassword, "********");
        }


        // extension for service

        public EError YlkSingleStepTransfer(CSTAp3XMLEd3.Ed3.ConnectionID connection, string szTo )
        {
            // Zero is the success result; it is returned when the device has an HTTP address and
            // nothing throws.
            EError eError = 0;

            try
            {
                TWS_Logger.ClTrace.WriteLine( "Device::SingleStepTransfer for <{0}>  to <{1}> ", m_Device, szTo);

                // The provider supplies both the HTTP address and a version number for this
                // device; the version chooses which packet layout is sent.
                string szUrlAddrSrc = (m_provider as CProvider).getMyHTTPAddress(m_Device);
                int iVersion = (m_provider as CProvider).getMyVersion(m_Device);

                // With no HTTP address nothing is sent, and the caller gets CALLLOGIC.
                if (!string.IsNullOrWhiteSpace(szUrlAddrSrc))
                {
                    CGenericMessageEvent voEvent = null;
                    


                    // Versions below 71 take a three-step sequence: a Transfer packet, then
                    // MakeCall to the target, then a second Transfer packet. Later versions send a
                    // single packet that names the target directly.
                    if (iVersion < 71)  // YLK Premium
                    {
                        


                        string szTransferString = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>"
+ @"<AMIPacket Version=""1.1"" xmlns=""http://www.aastra.com/ami"">"
+ @"        <Request Type=""Action"" Name=""Transfer"">"
+ @"            <Transfer CallId=""login"" Consulted=""password""/>"
+ @"             <Auth>"
+ @"                 <Response>MD5(username:rand:MD5(password):XXXXXXXXX)=:rand:md5(username:rand:md5(password):XXXXXXXXX)"
+ @"                 </Response>"
+ @"             </Auth>"
+ @"        </Request>"
+ @"</AMIPacket>";


                        // The username is substituted before the password. If the username
                        // contained the text "password", the next Replace would change it too.
                        szTransferString = szTransferString.Replace("login", (m_provider as CProvider).m_pbxLink.Username);
                        szTransferString = szTransferString.Replace("password", (m_provider as CProvider).m_pbxLink.Password);

                        // Keeps a copy of the packet before the m_httpDirectRoot rewrite; which
                        // copy is sent and which is logged differs between the branches below.
                        string szTransferStringLog = szTransferString;

                        if ((m_provider as CProvider).m_httpDirectRoot)
                        {
                            szTransferString = System.Text.RegularExpressions.Regex.Replace(szTransferString, "^http://[^/@]*@", "http://");
                        }


                         // Direct mode sends the packet itself while holding the provider lock;
                         // otherwise the packet is passed as an event to be sent elsewhere.
                         if ((m_provider as CProvider).m_httpDirectRoot)
                        {
                            lock (m_provider)
                            {
                                (m_provider as CProvider).SendHTTPPDU(m_Device, szTransferStringLog , (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password); // all connections

                                // Clears the pending action after a direct send, since no response
                                // is waited for here.
                                m_currentAction = EDeviceAction.NONE;

                                // Logs the packet with the password masked through
                                // HidePbxPassword.
                                DevicePrintPdu(HidePbxPassword(szTransferString), "SENDER: ");
                            }
                        }
                        else
                        {
                            // In indirect mode the packet travels as a CTIXML SENDHTTP_REQ event
                            // addressed to this device's user GUID.
                            voEvent = new CGenericMessageEvent("CTIXML",
                                                      MV_ACTIONS.SENDHTTP_REQ,
                                                      szTransferString );

                            sendGenericEvent(m_UserGuid, "", voEvent);
                        }


                        // Places the call to szTo between the two Transfer packets, so the first
                        // packet goes out before the consultation call starts.
                        MakeCall(szTo);

                        // Rebuilds the template from scratch, because szTransferString now holds
                        // the already substituted first packet.
                        szTransferString = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>"
+ @"<AMIPacket Version=""1.1"" xmlns=""http://www.aastra.com/ami"">"
+ @"        <Request Type=""Action"" Name=""Transfer"">"
+ @"            <Transfer CallId=""login"" Consulted=""password""/>"
+ @"             <Auth>"
+ @"                 <Response>MD5(username:rand:MD5(password):XXXXXXXXX)=:rand:md5(username:rand:md5(password):XXXXXXXXX)"
+ @"                 </Response>"
+ @"             </Auth>"
+ @"        </Request>"
+ @"</AMIPacket>";

                        if ((m_provider as CProvider).m_httpDirectRoot)
                        {
                            szTransferString = System.Text.RegularExpressions.Regex.Replace(szTransferString, "^http://[^/@]*@", "http://");
                        }

                        // Here the substitution happens after the regex step, the reverse of the
                        // first packet's order.
                        szTransferString = szTransferString.Replace("login", (m_provider as CProvider).m_pbxLink.Username);
                        szTransferString = szTransferString.Replace("password", (m_provider as CProvider).m_pbxLink.Password);

                        szTransferStringLog = szTransferString;


                        
                        // The second packet goes out by the same direct or indirect route as the
                        // first, chosen by the same m_httpDirectRoot flag.
                        if ((m_provider as CProvider).m_httpDirectRoot)
                        {
                            lock (m_provider)
                            {
                                (m_provider as CProvider).SendHTTPPDU(m_Device, szTransferString, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password); // all connections

                                m_currentAction = EDeviceAction.NONE;

                                DevicePrintPdu(HidePbxPassword(szTransferStringLog), "SENDER: ");
                            }
                        }
                        else
                        {
                            voEvent = new CGenericMessageEvent("CTIXML",
                                                      MV_ACTIONS.SENDHTTP_REQ,
                                                      szTransferString);

                            sendGenericEvent(m_UserGuid, "", voEvent);
                        }
                    }
                    else
                    {




                        // Unlike the older layout, this template has a Target attribute that
                        // receives the destination number.
                        string szTransferString = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>"
+ @"<AMIPacket Version=""1.1"" xmlns=""http://www.aastra.com/ami"">"
+ @"        <Request Type=""Action"" Name=""Transfer"">"
+ @"            <Transfer CallId=""login"" Target=""useridyy"">"
+ @"             </Transfer>"
+ @"             <Auth>"
+ @"                 <Response>r=MD5(r:MD5(password:XXXXXXXXX)):20130912112043_04711279a266aaf979b0c7389140196e</Response>"
+ @"             </Auth>"
+ @"        </Request>"
+ @"</AMIPacket>";

                        if ((m_provider as CProvider).m_httpDirectRoot)
                        {
                            szTransferString = System.Text.RegularExpressions.Regex.Replace(szTransferString, "^http://[^/@]*@", "http://");
                        }

                        // The order matters: szTo is substituted last, so "login" or "password"
                        // text inside the destination number is not replaced.
                        szTransferString = szTransferString.Replace("login", (m_provider as CProvider).m_pbxLink.Username);
                        szTransferString = szTransferString.Replace("password", (m_provider as CProvider).m_pbxLink.Password);
                        // Fills the Target attribute with szTo; the connection argument is not
                        // used in this branch.
                        szTransferString = szTransferString.Replace("useridyy", szTo);

                        string szTransferStringLog = szTransferString;

                        if ((m_provider as CProvider).m_httpDirectRoot)
                        {
                            lock (m_provider)
                            {
                                (m_provider as CProvider).SendHTTPPDU(m_Device, szTransferString, (m_provider as CProvider).m_pbxLink.Username, (m_provider as CProvider).m_pbxLink.Password); // all connections

                                m_currentAction = EDeviceAction.NONE;

                                DevicePrintPdu(HidePbxPassword(szTransferStringLog), "SENDER: ");
                            }
                        }
                        else
                        {
                            voEvent = new CGenericMessageEvent("CTIXML",
   MV_ACTIONS.SENDHTTP_REQ,
   szTransferString);

                            sendGenericEvent(m_UserGuid, "", voEvent);

                        }
                    }
                                               
                }
                else
                {
                    // No HTTP address is known for this device.
                    eError = EError.CALLLOGIC;
                }

                

            }
            catch (Exception e)
            {
                // Every exception is logged and reported as INTERNALERROR instead of being thrown
                // to the caller.
                TWS_Logger.CLogger.Error(e, true);
                eError = EError.INTERNALERROR;
            }

            return eError;
        }



        /// <summary>
        /// Uses the same address guard and error mapping as YlkSingleStepTransfer. When an HTTP
        /// address exists, it posts one SENDHTTP_REQ event with an empty body through
        /// sendGenericEvent and has no direct-send branch.
        /// </summary>
        public EError AastraPhoneSingleStepTransfer(CSTAp3XMLEd3.Ed3.ConnectionID connection, string szTo)
        {
            EError eError = 0;

            try
            {
                TWS_Logger.ClTrace.WriteLine("Device::SingleStepTransfer for <{0}>  to <{1}> ", m_Device, szTo);

                string szUrlAddrSrc = (m_provider as CProvider).getMyHTTPAddress(m_Device);
                int iVersion = (m_provider as CProvider).getMyVersion(m_Device);

                if (!string.IsNullOrWhiteSpace(szUrlAddrSrc))
                {
                    string szTransferString = string.Empty;

                    CGenericMessageEvent voEvent = new CGenericMessageEvent("CTIXML",
                                                      MV_ACTIONS.SENDHTTP_REQ,
                                                      szTransferString);

                    sendGenericEvent(m_UserGuid, "", voEvent);                    

                }
                else
                {
                    // Returns CALLLOGIC when the provider has no HTTP address for the device.
                    eError = EError.CALLLOGIC;
                }



            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e, true);
                eError = EError.INTERNALERROR;
            }

            return eError;
        }


        /// <summary>
        /// Works the same way as AastraPhoneSingleStepTransfer: it checks the HTTP address, then
        /// sends one SENDHTTP_REQ event with an empty body to this device's user GUID.
        /// </summary>
        public EError AndroidSingleStepTransfer(CSTAp3XMLEd3.Ed3.ConnectionID connection, string szTo)
        {
            EError eError = 0;

            try
            {
                TWS_Logger.ClTrace.WriteLine("Device::SingleStepTransfer for <{0}>  to <{1}> ", m_Device, szTo);

                string szUrlAddrSrc = (m_provider as CProvider).getMyHTTPAddress(m_Device);
                int iVersion = (m_provider as CProvider).getMyVersion(m_Device);

                if (!string.IsNullOrWhiteSpace(szUrlAddrSrc))
                {
                    string szTransferString = string.Empty;

                    CGenericMessageEvent voEvent = new CGenericMessageEvent("CTIXML",
   MV_ACTIONS.SENDHTTP_REQ,
   szTransferString);

                    sendGenericEvent(m_UserGuid, "", voEvent);

                }
                else
                {
                    // Returns CALLLOGIC when the provider has no HTTP address for the device.
                    eError = EError.CALLLOGIC;
                }



            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e, true);
                eError = EError.INTERNALERROR;
            }

            return eError;
        }


      /// <summary>
      /// Entry point for refreshing a device's call state. It runs the handler for the configured
      /// protocol subtype and returns its error code.
      /// </summary>
      public override EError SnapshotDevice()
      {
        EError eError = 0;

     
        // Locking the device serializes snapshots with ParkCall and SnapshotDeviceInfo, which lock
        // the same object.
        lock (this)
        {

          try
          {   

            // Subtypes with no case here leave eError at zero, so the caller sees success even
            // though nothing was queried.
            switch (m_ProtocolSubType)
            {
              case EProcoleSubType.CSTA_PHASE_1 :
                  {
                   
                    // Phase 1 always reports PROTOCOLNOTSUPPORTED.
                    eError = CSTAp1SnapshotDevice(); 
                    break;
                  }
                case EProcoleSubType.CSTA_PHASE_2 :
                  {

                    eError = CSTAp2SnapshotDevice(); 
                    break;
                  }
                case EProcoleSubType.CSTA_PHASE_3:
                  {

                    eError = CSTAp3SnapshotDevice();
                    break;
                  }

                // Both Ed3 variants share one handler. That handler, like the Ed4 one, only writes
                // a trace line and returns zero.
                case               
                     EProcoleSubType.CSTAp3XMLSCHEMA_ED3 :
                case EProcoleSubType.CSTAp3XMLSCHEMA_ED3_ANSI :
                  {
                    eError = CSTAp3SnapshotDeviceXmlEd3();  
                    break;
                  }
                case EProcoleSubType.CSTAp3XMLSCHEMA_ED4 :
                  {    
                    eError = CSTAp3SnapshotDeviceXmlEd4(); 
                    break;
                  }
                
            }

            
          }
          catch (Exception e)
          {
            TWS_Logger.CLogger.Error(e, true);
            eError = EError.INTERNALERROR;
          }
      

             

          // Exceptions from the handlers are turned into INTERNALERROR inside the lock, so the
          // lock is always released by the lock statement.
          return eError;
        }
      }


      /// <summary>
      /// Phase 1 device snapshot: it writes a trace line and reports the protocol as unsupported.
      /// </summary>
      public EError CSTAp1SnapshotDevice()
      {

           TWS_Logger.ClTrace.WriteLine("Device::CSTAp1SnapshotDevice <{0}> NOT IMPLEMENTED ",m_Device );


           return EError.PROTOCOLNOTSUPPORTED; 


      }

      /// <summary>
      /// Phase 2 device snapshot: it only writes a trace line and returns zero.
      /// </summary>
      public EError CSTAp2SnapshotDevice()
      {
        EError eError = 0;
      
        try
        {
                 TWS_Logger.ClTrace.WriteLine("Device::CSTAp2SnapshotDevice  ");
         
             

        }
        catch (Exception e)
        {
          TWS_Logger.CLogger.Error(e, true);
          eError = EError.INTERNALERROR;
        }




		

        return eError;



      }


      /// <summary>
      /// Sends a CSTA phase 3 SnapshotCall for one connection and blocks until the monitor has a
      /// response. It returns the SnapshotCallResult, or null when the reply is not a ReturnResult
      /// of that type. It has no catch of its own, so exceptions reach the caller.
      /// </summary>
      public object CSTAp3SnapshotCall(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID pConnectionID)
      {

        CSTAp3V3.CSTA_snapshot_call.SnapshotCallArgument voSnapShotArg = new CSTAp3V3.CSTA_snapshot_call.SnapshotCallArgument();

        TWS_Logger.ClTrace.WriteLine("Device::CSTAp3SnapshotCall <{0}> ",m_Device);
        // The call ID and this device's dialing number are copied into the argument only when the
        // connection ID has the "both" form; otherwise the argument is sent as constructed.
        if (pConnectionID.IsBoth())
        {


            (voSnapShotArg.SnapshotObject as CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID).Both.CallID = pConnectionID.Both.CallID;              
            (((voSnapShotArg.SnapshotObject as CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)
                .Both.DeviceID as CSTAp3V3.CSTA_call_connection_identifiers.LocalDeviceID).StaticID as CSTAp3V3.CSTA_device_identifiers.DeviceID)
                .DeviceIdentifier.DialingNumber = this.m_Device;         
        
      }

        // Holding the provider lock makes invoke-id allocation, PDU setup and sending one step
        // with respect to other code that locks the provider.
        lock (m_provider)
        {

            ((m_cstap3pdu.Invoke.Opcode as CSTAp3V3.Remote_Operations_Information_Objects.Code)).SetValue(CSTAp3V3.CSTA_snapshot_call.snapshotCall_object.operationCode);
            m_cstap3pdu.Invoke.Argument = voSnapShotArg;
            // A fresh invoke id per request lets the monitor match the reply to this request.
            m_currentInvId = m_provider.getNextInvId();            
            (m_cstap3pdu.Invoke.InvokeId as CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.InvokeId).Present = m_currentInvId;          

            // Add da requete
            //          
            m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this, true);


            // The request is registered with the monitor before it is sent, so the entry exists
            // before any reply can arrive. GETSTATUS marks the device as waiting on a status
            // query.
            m_currentAction = EDeviceAction.GETSTATUS;


            // The outgoing PDU is logged before sending. A -1 invoke id is logged a second time
            // with an error prefix, but the PDU is still sent.
            DevicePrintPdu(m_cstap3pdu, "SENDER: ");


            // The value SendPDU returns replaces m_currentInvId, and that value is the one waited
            // on and looked up afterwards.
            if (m_currentInvId == -1)
                DevicePrintPdu(m_cstap3pdu, "Error Msg With m_currentInvId -1: ");

            // Send PDU
            m_currentInvId = m_provider.SendPDU(m_cstap3pdu);

           

           
        }


      

         // Waits outside the provider lock, so other devices can send while this one is blocked.
         m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);


        // The reply is taken from the request entry that the monitor filled in for this invoke id.
        CRequestQueue voQueue = m_genericApplication.m_genericMonitor.findDeviceRequestObject(m_currentInvId) as CRequestQueue;

        CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS roresponse = voQueue.response as CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS;




        // Error replies and replies of any other result type fall through to null, so callers skip
        // that call.
        if (roresponse.IsReturnResult() &&
            (roresponse.ReturnResult.Result.Result as object is CSTAp3V3.CSTA_snapshot_call.SnapshotCallResult))
        {

            CSTAp3V3.CSTA_snapshot_call.SnapshotCallResult voSnapShotCallRsp = roresponse.ReturnResult.Result.Result as CSTAp3V3.CSTA_snapshot_call.SnapshotCallResult;

            if (voSnapShotCallRsp != null)              
                return voSnapShotCallRsp;     
        }

        

        // A null result makes CSTAp3SnapshotDevice skip this connection without raising an event.
        return null;

      }


                                   
     

      /// <summary>
      /// Has the object-parameter shape of WaitCallback or ParameterizedThreadStart. It clears the
      /// device's connections, waits, then rebuilds them with a phase 3 snapshot.
      /// </summary>
      public void deviceThreadAction(object o)
      {

                // The argument is expected to be a Device. ResetConnections runs on this instance
                // while the snapshot runs on the cast object, so the two are the same only when o
                // is this.
                Device device = (o as Device);

                // The lock on o is held through the reset, the 1.2 s sleep and the whole snapshot
                // round trip, so other code that locks the same device waits for all of it.
                lock (o)
                {


                         // Reset 
                         ResetConnections();


                         // Sleep for OxO
                         System.Threading.Thread.Sleep(1200); 


                         // The error code from the snapshot is discarded.
                         device.CSTAp3SnapshotDevice();


                }
           

      }



      /// <summary>
      /// CSTA phase 3 device snapshot. It asks the switch for every call at this device, then
      /// fetches each call in turn and raises an event that rebuilds the local connection. For
      /// example, a device with calls in states 0x33 and 0x34 triggers three blocking requests and
      /// produces one establishedEvent and one heldEvent. It takes no device lock itself;
      /// SnapshotDevice holds it when it is the caller.
      /// </summary>
      public EError CSTAp3SnapshotDevice()
      {

        EError eError = 0;
        
        try
        {

                 TWS_Logger.ClTrace.WriteLine("Device::CSTAp3SnapshotDevice  ", m_Device);



                 // The snapshot target is identified only by this device's dialing number.
                 CSTAp3V3.CSTA_snapshot_device.SnapshotDeviceArgument voSnapshotDevice = new CSTAp3V3.CSTA_snapshot_device.SnapshotDeviceArgument();            

                 (voSnapshotDevice.SnapshotObject as CSTAp3V3.CSTA_device_identifiers.DeviceID).DeviceIdentifier.DialingNumber = this.m_Device;

                 
               

                 // Follows the same allocate, register, mark GETSTATUS, log and send order as
                 // CSTAp3SnapshotCall, for the same reasons.
                 lock (m_provider)
                 {


                     ((m_cstap3pdu.Invoke.Opcode as CSTAp3V3.Remote_Operations_Information_Objects.Code)).SetValue(CSTAp3V3.CSTA_snapshot_device.snapshotDevice_object.operationCode);
                     m_cstap3pdu.Invoke.Argument = voSnapshotDevice;
                     m_currentInvId = m_provider.getNextInvId();
                     (m_cstap3pdu.Invoke.InvokeId as CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.InvokeId).Present = m_currentInvId;
                    

                     // Add da requete
                     //          
                     m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this, true);


                     m_currentAction = EDeviceAction.GETSTATUS;


                     DevicePrintPdu(m_cstap3pdu, "SENDER: ");


                     if (m_currentInvId == -1)
                         DevicePrintPdu(m_cstap3pdu, "Error Msg With m_currentInvId -1: ");

                     // Send PDU
                     m_currentInvId = m_provider.SendPDU(m_cstap3pdu);

                 }


                 // Blocks until the monitor signals a reply for the invoke id that SendPDU
                 // returned.
                 m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);


                 // If no entry or no ROS reply is found, the resulting exception ends the whole
                 // snapshot with INTERNALERROR.
                 CRequestQueue voQueue = m_genericApplication.m_genericMonitor.findDeviceRequestObject(m_currentInvId) as CRequestQueue;

                 CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS roresponse = voQueue.response as CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS;


                
                 // Only a ReturnResult carrying SnapshotDeviceResult is processed; any other reply
                 // leaves eError at zero and raises no events.
                 if (roresponse.IsReturnResult() &&
                     (roresponse.ReturnResult.Result.Result as object is CSTAp3V3.CSTA_snapshot_device.SnapshotDeviceResult))
                 {

                     CSTAp3V3.CSTA_snapshot_device.SnapshotDeviceResult voSnapDevice = roresponse.ReturnResult.Result.Result as CSTAp3V3.CSTA_snapshot_device.SnapshotDeviceResult;

                     if (voSnapDevice != null)
                     {
                         TWS_Logger.ClTrace.WriteLine("Device::CSTAp3SnapshotDevice  <{0}>  <{1}> ", m_Device, (voSnapDevice.CrossRefIDorSnapshotData.SnapshotData as CSTAp3V3.CSTA_status_reporting.SnapshotDeviceData).Count);


                         // Entries are handled in the order the switch lists them. Each match
                         // triggers a blocking SnapshotCall, so n calls cost n + 1 round trips.
                         for (int voSnapInd = 0; voSnapInd < (voSnapDevice.CrossRefIDorSnapshotData.SnapshotData as CSTAp3V3.CSTA_status_reporting.SnapshotDeviceData).Count; voSnapInd++)
                         {


                             CSTAp3V3.CSTA_status_reporting.SnapshotDeviceResponseInfo voSnapDeviceInfo = (voSnapDevice.CrossRefIDorSnapshotData.SnapshotData as CSTAp3V3.CSTA_status_reporting.SnapshotDeviceData).Get(voSnapInd) as CSTAp3V3.CSTA_status_reporting.SnapshotDeviceResponseInfo;

                             // Chooses the event by the pair of connection states for the call.
                             // States not listed reach the default case and are ignored.
                             switch ((voSnapDeviceInfo.LocalCallState as CSTAp3V3.CSTA_status_reporting.CallState).SimpleCallState)
                             {

                                    // Calls in which this side is connected, whether the other
                                    // side is connected or holding, are rebuilt as established.
                                    case CALLSTATE_CONNECTED_CONNECTED:
                                    case CALLSTATE_HOLD_CONNECTED:
                                        {

                                            // A null call snapshot skips this entry, leaving the
                                            // connection as it is while the loop continues.
                                            CSTAp3V3.CSTA_snapshot_call.SnapshotCallResult voCallRsp = (this.CSTAp3SnapshotCall(voSnapDeviceInfo.ConnectionIdentifier as CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID) as CSTAp3V3.CSTA_snapshot_call.SnapshotCallResult);

                                            if (voCallRsp != null)
                                            {
                                                String szconnId = getCSTAp3ConnectionIdToString(voSnapDeviceInfo.ConnectionIdentifier as CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID);


                                                TWS_Logger.ClTrace.WriteLine("   Device::snapshot <{0}>  <{1}> calRinging   ", m_Device, szconnId);


                                                // getConnection returns the local connection object
                                                // for this CSTA connection ID, which the event then
                                                // updates.
                                                CGenericConnection vConnection = this.getConnection(voSnapDeviceInfo.ConnectionIdentifier as CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID
                                                                                                                 );


                                                // The called party's number is used both as the
                                                // remote device and, in third position, as the
                                                // originally called device, since the snapshot gives
                                                // no redirection data.
                                                String szRemDevice = ((voCallRsp.CalledDevice as CSTAp3V3.CSTA_device_identifiers.CalledDeviceID).DeviceIdentifier as CSTAp3V3.CSTA_device_identifiers.DeviceID)
                                                                                      .DeviceIdentifier.DialingNumber;


                                                // The calling party's number becomes the last
                                                // redirecting device passed to the event.
                                                String szLastDevice = ((voCallRsp.CallingDevice as CSTAp3V3.CSTA_device_identifiers.CallingDeviceID).DeviceIdentifier as CSTAp3V3.CSTA_device_identifiers.DeviceID)
                                                                                     .DeviceIdentifier.DialingNumber;


                                                establishedEvent(vConnection,
                                                                                         szRemDevice,
                                                                                         szLastDevice,
                                                                                         szRemDevice, // It was not offered
                                                                                         "",
                                                                                         EStateReason.RingNumberStartedRinging
                                                                                         );


                                            }


                                            break;
                                        }


                                    // Calls that are alerting, queued, failed, or where only the
                                    // far side is connected are rebuilt as delivered, using the
                                    // same number mapping as the established case.
                                    case CALLSTATE_NULL_CONNECTED :
                                    case CALLSTATE_ALERTING_CONNECTED :
                                    case CALLSTATE_CONNECTED_ALERTING :
                                    case CALLSTATE_HOLD_ALERTING : 
                                    case CALLSTATE_QUEUED_CONNECTED : 
                                    case CALLSTATE_FAIL_NULL:
                                        {

                                            // Same per-call snapshot as above; a null result skips
                                            // the entry.
                                            CSTAp3V3.CSTA_snapshot_call.SnapshotCallResult voCallRsp = (this.CSTAp3SnapshotCall(voSnapDeviceInfo.ConnectionIdentifier as CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID) as CSTAp3V3.CSTA_snapshot_call.SnapshotCallResult);

                                            if (voCallRsp != null)
                                            {
                                                String szconnId = getCSTAp3ConnectionIdToString(voSnapDeviceInfo.ConnectionIdentifier as CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID);

                                                TWS_Logger.ClTrace.WriteLine("   Device::snapshot <{0}>  <{1}> callDelivering", m_Device, szconnId);


                                                CGenericConnection vConnection = this.getConnection(voSnapDeviceInfo.ConnectionIdentifier as CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID
                                                                                                                 );


                                                String szRemDevice = ((voCallRsp.CalledDevice as CSTAp3V3.CSTA_device_identifiers.CalledDeviceID).DeviceIdentifier as CSTAp3V3.CSTA_device_identifiers.DeviceID)
                                                                                      .DeviceIdentifier.DialingNumber;


                                                String szLastDevice = ((voCallRsp.CallingDevice as CSTAp3V3.CSTA_device_identifiers.CallingDeviceID).DeviceIdentifier as CSTAp3V3.CSTA_device_identifiers.DeviceID)
                                                                                     .DeviceIdentifier.DialingNumber;


                                                // deliveredEvent receives the same argument pattern
                                                // as establishedEvent: called, calling, called
                                                // again, an empty string and
                                                // RingNumberStartedRinging.
                                                deliveredEvent(vConnection,
                                                                                         szRemDevice,
                                                                                         szLastDevice,
                                                                                         szRemDevice, // It was not offered
                                                                                         "",
                                                                                         EStateReason.RingNumberStartedRinging
                                                                                         );


                                            }


                                            break;
                                        }
                                    // Local connected with the other party on hold: the call is
                                    // rebuilt as held.
                                    case CALLSTATE_CONNECTED_HOLD :
                                        {
                                           

                                            CSTAp3V3.CSTA_snapshot_call.SnapshotCallResult voCallRsp = (this.CSTAp3SnapshotCall(voSnapDeviceInfo.ConnectionIdentifier as CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID) as CSTAp3V3.CSTA_snapshot_call.SnapshotCallResult);

                                            if (voCallRsp != null)
                                            {
                                                String szconnId = getCSTAp3ConnectionIdToString(voSnapDeviceInfo.ConnectionIdentifier as CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID);

                                                TWS_Logger.ClTrace.WriteLine("   Device::snapshot <{0}>  <{1}> callDelivering", m_Device, szconnId);


                                                CGenericConnection vConnection = this.getConnection(voSnapDeviceInfo.ConnectionIdentifier as CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID
                                                                                                                 );

                                                String szRemDevice = ((voCallRsp.CalledDevice as CSTAp3V3.CSTA_device_identifiers.CalledDeviceID).DeviceIdentifier as CSTAp3V3.CSTA_device_identifiers.DeviceID)
                                                                                      .DeviceIdentifier.DialingNumber;


                                                String szLastDevice = ((voCallRsp.CallingDevice as CSTAp3V3.CSTA_device_identifiers.CallingDeviceID).DeviceIdentifier as CSTAp3V3.CSTA_device_identifiers.DeviceID)
                                                                                     .DeviceIdentifier.DialingNumber;


                                                // Let establish the event
                                                vConnection.setSpeaker(SimuConst.EMPTY_PARTY, m_domainGuid ,EConnectionDirection.OUT_BOUND, szRemDevice );


                                                // The connection state comes from the first entry of
                                                // the call snapshot data. If that list were empty,
                                                // Get(0) would throw and end the loop with
                                                // INTERNALERROR.
                                                heldEvent(vConnection,
                                                    m_Device,
                                                    EStateReason.ConferenceHeld,
                                                    getLocalConnectionState(((voCallRsp.CrossRefIDorSnapshotData.SnapshotData as CSTAp3V3.CSTA_status_reporting.SnapshotCallData).Get(0) as CSTAp3V3.CSTA_status_reporting.SnapshotCallResponseInfo).LocalConnectionState)
                                                    );

                                               



                                            }


                                            break;
                                        }

                                       
                                  // Other call states raise no event and leave the local
                                  // connection as it is.
                                  default : break;
                             }

                         }


                    }
                 }




        }
        catch (Exception e)
        {
          // An exception stops processing of the remaining entries; events already raised for
          // earlier entries stay in effect.
          TWS_Logger.CLogger.Error(e, true);
          eError = EError.INTERNALERROR;
        }


        return eError ;    


      }	

      /// <summary>
      /// Ed3 XML device snapshot: it writes a trace line and returns zero.
      /// </summary>
      public EError CSTAp3SnapshotDeviceXmlEd3()
      {
        EError eError = 0;

        try
        {

            TWS_Logger.ClTrace.WriteLine("Device::CSTAp3SnapshotDeviceXmlEd3  ");
         

        }
        catch (Exception e)
        {
          TWS_Logger.CLogger.Error(e, true);
          eError = EError.INTERNALERROR;
        }
       
        return eError ;  
      }
     
      /// <summary>
      /// Ed4 XML device snapshot: it writes a trace line and returns zero.
      /// </summary>
      public EError CSTAp3SnapshotDeviceXmlEd4()
      {
        EError eError = 0;

        try
        {

             TWS_Logger.ClTrace.WriteLine("Device::CSTAp3SnapshotDeviceXmlEd4  ");
      


        }
        catch (Exception e)
        {
          TWS_Logger.CLogger.Error(e, true);
          eError = EError.INTERNALERROR;
        }
     

        return eError ;  
      }

      
      /// <summary>
      /// Returns device information as a list of strings. It always returns a list, which is empty
      /// for subtypes that have no handler, including phase 2 and all the XML and vendor protocols
      /// listed.
      /// </summary>
      public List<string> SnapshotDeviceInfo()
      {
        List<string> voSnapDeviceInfo = new List<string>() ;
     
        // Takes the same device lock as SnapshotDevice and ParkCall.
        lock (this)
        {

          try
          {   

            // Only phase 1 and phase 3 replace the empty list; every other case leaves it
            // unchanged.
            switch (m_ProtocolSubType)
            {
              case EProcoleSubType.CSTA_PHASE_1 :
                  {
                    voSnapDeviceInfo = CSTAp1SnapshotDeviceInfo();
                    break;
                  }
                
                case EProcoleSubType.CSTA_PHASE_3:
                  {
                    voSnapDeviceInfo = CSTAp3SnapshotDeviceInfo();
                    break;
                  }

                case EProcoleSubType.INTERCALL_PROTOCOL_V4 :
                    {
                        break;
                    }
                case EProcoleSubType.ALCATEL_PROTOCOL_V4 :
                    {
                        break;
                    }

                case EProcoleSubType.XMLTAPI_PROTOCOL_V3 :
                    {
                        break;
                    }
                case EProcoleSubType.XMLTAPI_PROTOCOL_V4 :
                    {
                        break;
                    }
                case
                     EProcoleSubType.CSTAp3XMLSCHEMA_ED3 :
                case EProcoleSubType.CSTAp3XMLSCHEMA_ED3_ANSI :
                    {
                        break;
                    }
                case EProcoleSubType.CSTAp3XMLSCHEMA_ED4 :
                    {
                        break;
                    }

                }


            
          }
          catch (Exception e)
          {
            // The exception is logged and not reported, so the caller gets whatever list was
            // assigned before the failure, usually the empty one.
            TWS_Logger.CLogger.Error(e, true);                         
          }
       

          return voSnapDeviceInfo ;    
        }
      }

      /// <summary>
      /// Parks the most recent active connection associated with szCco. If none is found, the null
      /// connection makes the ref overload return INVALIDARGUMENT.
      /// </summary>
      public override EError ParkCall(string szCco, string szTo)
      {
        
        EError eError = 0;

        TWS_Logger.ClTrace.WriteLine("Device::ParkCall <{0}>  <{1}> ",m_Device,szCco );


        // The connection is looked up by szCco before any lock is taken.
        CGenericConnection connection = getLastActiveGenericConnection (szCco);

        eError = ParkCall(ref connection, szTo);

        
        return eError;
      
      }



      /// <summary>
      /// Parks the device's current active connection, or returns INVALIDARGUMENT without tracing
      /// when there is none.
      /// </summary>
      public override EError ParkCallActive(string szTo)
      {
        
        EError eError = 0;

        // Only one active connection is considered; other calls on the device are not touched.
        CGenericConnection connection = getGenericActiveConnection();

        if(connection != null )
        {
              TWS_Logger.ClTrace.WriteLine("Device::ParkCallActive <{0}>  <{1}> ",m_Device, connection.m_connectionId );


              return ParkCall(ref connection, szTo);

        }
        else
        {

            // No active connection means there is nothing to park.
            return EError.INVALIDARGUMENT;
        }

      }


      /// <summary>
      /// Shared park path. It checks the connection, resolves its protocol connection ID, then runs
      /// the subtype's handler under the device lock. The ref parameter is not reassigned here.
      /// </summary>
      public EError ParkCall(ref CGenericConnection connection, string szTo)
      {        
        EError eError = 0;

        // Returns INVALIDARGUMENT before locking when there is no connection.
        if(connection == null)
        {
            TWS_Logger.ClTrace.WriteLine("Device::ParkCall nohing to park <{0}> ",m_Device );


            return EError.INVALIDARGUMENT;
        }

        // The generic connection id must map to a protocol connection ID; otherwise the call
        // returns INVALIDARGUMENT.
        Object cstaconid = this.getCSTAConnectionID(connection.m_connectionId);

        if(cstaconid == null)
        {
            TWS_Logger.ClTrace.WriteLine("Device::ParkCallActive  NOT NOT CONNECTION <{0}>  <{1}> ",m_Device, connection.m_connectionId );


            return EError.INVALIDARGUMENT;
        }

        // The lock is taken only after validation, so rejected requests never wait on the device.
        lock (this)
        {

          try
          {



            // Only phase 1 and phase 2 are handled. Every other subtype returns zero without
            // sending anything.
            switch (m_ProtocolSubType)
            {
                case EProcoleSubType.CSTA_PHASE_1 :
                  {
                    // The stored ID is cast to the phase-specific type. A mismatched type throws
                    // InvalidCastException, which the catch turns into INTERNALERROR.
                    eError = CSTAp1ParkCall ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)cstaconid ,szTo  );

                    break;
                  }
                case EProcoleSubType.CSTA_PHASE_2 :
                  {
                    eError = CSTAp2ParkCall ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)cstaconid ,szTo  );

                    break;
                  }

               
              
              }

            
          }
          catch (Exception e)
          {
            // Logs the exception and reports INTERNALERROR.
            TWS_Logger.CLogger.Error(e, true);
            eError = EError.INTERNALERROR;
          }
       



          return eError ;    
        }
      }



      /// <summary>
      /// Phase 1 park handler: every path that completes normally returns UNABLETOPROCESS;
      /// INTERNALERROR comes back only if writing the trace line throws.
      /// </summary>
      public EError CSTAp1ParkCall(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID connection, string szTo)
        {
        EError eError = 0;

        try
        {

            TWS_Logger.ClTrace.WriteLine("Device::CSTAp1ParkCall  <{0}> ",m_Device );


            // The destination and connection arguments are not used before returning.
            return EError.UNABLETOPROCESS;

	     


        }
        catch (Exception e)
        {
          TWS_Logger.CLogger.Error(e, true);
          eError = EError.INTERNALERROR;
        }


        return eError;
      }
     


      }


}
