/*
 * Builds and sends outgoing-call requests for one monitored device, and reconnects an active call
 * with a held one, in several CSTA dialects and HTTP forms. The make-call variants each fill a
 * request for one protocol and pick a transport on the provider: an encoded PDU, an XML PDU, SIP
 * INFO, a translated PDU, a direct HTTP request, or a URL handed to the user as a generic event.
 * The reconnect entry points find the active and held generic connections, map them to stored CSTA
 * connection ids, and dispatch on m_ProtocolSubType to a builder for that dialect. The PDU
 * builders send, store the invoke id in m_currentInvId and set m_currentAction while holding the
 * lock on m_provider.
 */
using System;
using System.Collections.Generic;
using Unigone.Asn1RT.Type;

using TWS_Constants;
using TWS_Logger;

using Telvirex.TWS.GenericClass;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        #region CSTA/Event/Actions

        /// <summary>
        /// Builds a CSTAp3V3 MakeCall argument with m_Device as the calling number and szTo as the
        /// called number, puts it into the reused m_cstap3pdu invoke and sends it through the
        /// provider. The result is 0 unless an exception is thrown. A send that returns -1 is only
        /// written to the PDU trace, so a caller must read m_currentInvId to see that case.
        /// </summary>
        public TWS_Constants.EError CSTAp3MakeCall(string szTo)
        {
            TWS_Constants.EError eRet = 0;

            try
            {
                TWS_Logger.ClTrace.WriteLine("Device[{0}]: CSTAp3MakeCall(szTo={1})", m_Device, szTo);

                // Make the Call with request Parameters
                CSTAp3V3.CSTA_make_call.MakeCallArgument mycall = new CSTAp3V3.CSTA_make_call.MakeCallArgument();
                ((CSTAp3V3.CSTA_device_identifiers.DeviceID) mycall.CallingDevice).DeviceIdentifier.DialingNumber = m_Device;
                ((CSTAp3V3.CSTA_device_identifiers.DeviceID) mycall.CalledDirectoryNumber).
                    DeviceIdentifier.DialingNumber = szTo;

                // For every PBX type except the one tested here, AutoOriginate is set to 1. For
                // that type the new argument keeps whatever value it was created with.
                if (m_pbxType != EPbxType.PbxTypeRingCentral)
                {
                    mycall.AutoOriginate = 1;
                }

                // The opcode, the argument on the shared m_cstap3pdu and the send are all done
                // under this lock. Another thread locking the same provider therefore cannot swap
                // the argument between filling and encoding.
                lock (m_provider)
                {

                    ((CSTAp3V3.Remote_Operations_Information_Objects.Code)m_cstap3pdu.
                        Invoke.Opcode).SetValue(CSTAp3V3.CSTA_make_call.makeCall_object.operationCode);

                    m_cstap3pdu.Invoke.Argument = mycall;

                    // Encode CSTA PDU and send TCP message
                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);

                    // m_currentAction is set whatever the send returned, including -1.
                    m_currentAction = TWS_Constants.EDeviceAction.DA_INITIATIATE_CALL;

                    // V3 PDU
                    DevicePrintPdu(m_cstap3pdu, "");
                    // SendPDU returning -1 counts as a failed send. The same PDU is traced a
                    // second time with a failure label, and eRet is left at 0.
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap3pdu, "MakeCall - FAILURE");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends here and becomes TWS_ERR_GENERIC_ERROR. This includes an
                // invalid cast of the generated identifier fields and a failure inside the
                // provider.
                CLogger.Error(e);
                eRet = TWS_Constants.EError.TWS_ERR_GENERIC_ERROR;
            }
            return eRet;
        }

        /// <summary>
        /// XML Edition 3 variant. The calling number comes from telURIToTel() for this device, and
        /// szTo passes through telURIToDialString before use. AutoOriginate is fixed at 0, and
        /// m_pbxType decides which provider transport carries the request.
        /// </summary>
        public TWS_Constants.EError CSTAp3Ed3XmlMakeCall(string szTo)
        {
            TWS_Constants.EError eRet = 0;

            try
            {
                TWS_Logger.ClTrace.WriteLine("Device[{0}]: CSTAp3Ed3XmlMakeCall(szTo={1})", m_Device, szTo);

                // Make the Call with request Parameters
                CSTAp3XMLEd3.Ed3.MakeCall mycall = new CSTAp3XMLEd3.Ed3.MakeCall();

                ((CSTAp3XMLEd3.Ed3.DeviceID)mycall.CallingDevice).Number = telURIToTel();
                ((CSTAp3XMLEd3.Ed3.DeviceID)mycall.CalledDirectoryNumber).Number = telURIToDialString(szTo);

                //usual value 
                mycall.AutoOriginate = 0;

                lock (m_provider)
                {
                    // Each PBX type has exactly one transport. Any type not listed below falls to
                    // the SIP INFO default.
                    switch (m_pbxType)
                    {
                        // Protocol Types that need special CSTA call
                        case TWS_Constants.EPbxType.PbxTypeYealinkNG:
                            {
                                // The HTTP transport carries the link credentials. The as-cast
                                // yields null when m_provider is not a CProvider, and the null
                                // access that follows is caught below as TWS_ERR_GENERIC_ERROR.
                                m_currentInvId = m_provider.SendHTTPPDU(
                                    m_Device,
                                    mycall,
                                    (m_provider as CProvider).m_pbxLink.Username,
                                    (m_provider as CProvider).m_pbxLink.Password
                                    );
                                break;
                            }
                        // These five types receive the Ed3 request directly as an XML PDU.
                        case TWS_Constants.EPbxType.PbxTypeXMLEd3Empty:
                        case TWS_Constants.EPbxType.PbxTypeXMLEd3V2:
                        case TWS_Constants.EPbxType.PbxTypeXMLEd3V3:
                        case TWS_Constants.EPbxType.PbxTypeE4TWS:
                        case TWS_Constants.EPbxType.eCSTAXmlTSAPI:
                        {
                            m_currentInvId = m_provider.SendXmlEd3PDU(mycall);
                            break;
                        }
                        // These two types go through TranslateAndSendPDU, which receives the same
                        // Ed3 object.
                        case EPbxType.PbxTypeMitel:
                        case EPbxType.PBX_FREESWITCH:
                        {
                            m_currentInvId = m_provider.TranslateAndSendPDU(mycall);
                            break;
                        }
                        
                        // Every other PBX type sends the request wrapped for SIP INFO, addressed
                        // with m_Device.
                        default:
                        {
                                m_currentInvId = m_provider.SendSipInfoPDU(m_Device, mycall);
                                break;
                        }
                    }

                    // The request object is kept in m_lastCtiRequest. Among the builders here,
                    // only this one stores its request.
                    m_lastCtiRequest = mycall;
                    m_currentAction = TWS_Constants.EDeviceAction.DA_INITIATIATE_CALL;

                    // V3 PDU
                    DevicePrintPdu(mycall, "");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(mycall, "MakeCall - FAILURE");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eRet = TWS_Constants.EError.TWS_ERR_GENERIC_ERROR;
            }
            return eRet;
        }

        /// <summary>
        /// XML Edition 4 variant. It has the same number handling as the Ed3 one, but there is no
        /// PBX switch: every request goes through SendXmlEd4PDU.
        /// </summary>
        public TWS_Constants.EError CSTAp3Ed4XmlMakeCall(string szTo)
        {
            TWS_Constants.EError eRet = 0;

            try
            {
                TWS_Logger.ClTrace.WriteLine("Device[{0}]: CSTAp3Ed4XmlMakeCall(szTo={1})", m_Device, szTo);

                // Make the Call with request Parameters
                CSTAp3XMLEd4.Ed4.MakeCall mycall = new CSTAp3XMLEd4.Ed4.MakeCall();

                ((CSTAp3XMLEd4.Ed4.DeviceID)mycall.CallingDevice).Number = telURIToTel();
                ((CSTAp3XMLEd4.Ed4.DeviceID)mycall.CalledDirectoryNumber).Number = telURIToDialString(szTo);

                //usual value 
                mycall.AutoOriginate = 0;

                lock (m_provider)
                {
                    // The request is also held as an Asn1Type so it can be passed to
                    // DevicePrintPdu. The send itself uses the typed request.
                    Asn1Type pdu = mycall;
                    {
                        m_currentInvId = m_provider.SendXmlEd4PDU(mycall);
                    }

                    m_currentAction = TWS_Constants.EDeviceAction.DA_INITIATIATE_CALL;

                    // V3 PDU
                    DevicePrintPdu(pdu, "");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(pdu, "MakeCall - FAILURE");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eRet = TWS_Constants.EError.TWS_ERR_GENERIC_ERROR;
            }
            return eRet;
        }

        /// <summary>
        /// Dials by URL instead of a CSTA PDU. It fills one of two URL templates from the device's
        /// HTTP address, the link credentials, szTo and m_Device. It then either sends the URL
        /// itself or hands it to the user as a generic event.
        /// </summary>
        public TWS_Constants.EError YlkMakeCall(string szTo)
        {
            // call with a GET to the HTTP IP server using new "Developments of supplementary service page"
            // http://y.to:y@x.x.x.x/servlet?key=number=x.x.x.x&outgoing_uri=b.b.b.b@domain
            string httpServer;
            int version;
            // Both the address and the version are looked up per device through the provider,
            // which must be a CProvider for these calls to succeed.
            httpServer = (m_provider as CProvider).getMyHTTPAddress(m_Device);
            version = (m_provider as CProvider).getMyVersion(m_Device);

            // An empty or whitespace address sends nothing and returns
            // TWS_ERR_YLK_HTTP_SRV_NOT_FOUND.
            if (!string.IsNullOrWhiteSpace(httpServer))
            {
                string uri;

                // The version picks the template. A version of 70 gets the servlet template, and
                // 71 or above gets the fcgi template, which passes USERNAME and PASSWORD as query
                // values.
                if (version < 71)
                {
                    uri = "http://Y.TO:Y@ADDR/servlet?key=number=DST&outgoing_uri=USERNAME@DOMAIN";
                }
                else
                {
                    uri = "http://ADDR/fcgi/do?action=Dial&UserID=USERNAME&Password=PASSWORD&DialNumber=DST&Account=USERNAME";
                }

                // debug 
                CLogger.Info(@"YlkMakeCall : Using http URL due to version find : " + uri);

                if ((m_provider as CProvider).m_httpDirectRoot == true)
                {
                    // Remove 
                    uri = System.Text.RegularExpressions.Regex.Replace(uri, "^http://[^/@]*@", "http://");
                }

                // replace username
                uri = uri.Replace("USERNAME", (m_provider as CProvider).m_pbxLink.Username);

                // replace password
                uri = uri.Replace("PASSWORD", (m_provider as CProvider).m_pbxLink.Password);

                // replace http 
                uri = uri.Replace("ADDR", httpServer);
            
                // replace dst
                uri = uri.Replace(@"DST", szTo);

                // replace domain
                uri = uri.Replace(@"DOMAIN", m_Device);

                // By this point all five tokens have been substituted. String.Replace changes
                // every occurrence, so USERNAME, which appears twice in the fcgi template, is
                // filled in both places. Because the tokens are replaced one after another, a
                // substituted value that contains a later token, such as a username containing
                // ADDR, is rewritten again.
                string myUrl = uri;

                // In direct-root mode the provider issues the request itself with the link
                // credentials. Otherwise the finished URL goes to the user identified by
                // m_UserGuid as a YlkMakeCall generic event.
                if ((m_provider as CProvider).m_httpDirectRoot == true)
                {
                    lock (m_provider)
                    {
                        m_provider.SendHTTPPDU(
                            m_Device,
                            myUrl,
                            (m_provider as CProvider).m_pbxLink.Username,
                            (m_provider as CProvider).m_pbxLink.Password
                            );
                        // This path sets m_currentAction but leaves m_currentInvId unchanged.
                        m_currentAction = TWS_Constants.EDeviceAction.DA_INITIATIATE_CALL;

                        // V3 PDU
                        string password = (m_provider as CProvider).m_pbxLink.Password;
                        // String.Replace throws on an empty or null old value, so the password is
                        // masked only when it is non-empty. Otherwise the URL is printed as built.
                        DevicePrintPdu(string.IsNullOrEmpty(password) ? uri : uri.Replace(password, "********"), "");
                    }
                }
                else
                {
                    CGenericMessageEvent request = new CGenericMessageEvent(@"YlkMakeCall", @"Request URL Request", myUrl);
                    sendGenericEvent(m_UserGuid, String.Empty, request);
                }
                // Both paths return 0 once an address was found, whatever the send produced.
                return 0;
            }
            return TWS_Constants.EError.TWS_ERR_YLK_HTTP_SRV_NOT_FOUND;
        }

        /// <summary>
        /// Needs only a known HTTP address for m_Device. When one exists, it sends the user a
        /// YlkMakeCall generic event whose URL is the empty string and returns 0. Otherwise it
        /// returns TWS_ERR_YLK_HTTP_SRV_NOT_FOUND.
        /// </summary>
        public TWS_Constants.EError AastraPhoneMakeCall(string szTo)
        {
            string httpServer;
            int version;
            httpServer = (m_provider as CProvider).getMyHTTPAddress(m_Device);
            version = (m_provider as CProvider).getMyVersion(m_Device);

            if (!string.IsNullOrWhiteSpace(httpServer))
            {
                string myUrl = string.Empty;
                // No URL to call
                CGenericMessageEvent request = new CGenericMessageEvent(@"YlkMakeCall", @"Request URL Request", myUrl);
                sendGenericEvent(m_UserGuid, String.Empty, request);
                return 0;
            }
            return TWS_Constants.EError.TWS_ERR_YLK_HTTP_SRV_NOT_FOUND;
        }

        /// <summary>
        /// Builds a cstarequest.android URI with the same token substitution as YlkMakeCall. It has
        /// no direct HTTP path and no regex step, and the URI always goes to the user as a
        /// YlkMakeCall generic event.
        /// </summary>
        public TWS_Constants.EError AndroidMakeCall(string szTo)
        {
            string httpServer;
            int version;
            httpServer = (m_provider as CProvider).getMyHTTPAddress(m_Device);
            version = (m_provider as CProvider).getMyVersion(m_Device);

            if (!string.IsNullOrWhiteSpace(httpServer))
            {
                string uri;

                // The fixed query values in this template are sent as they stand. Only the
                // USERNAME, PASSWORD, ADDR, DST and DOMAIN tokens are replaced below.
                uri = @"cstarequest.android://ADDR/usercommand?username=USERNAME&password=PASSWORD&command=make-call&duration=300&callkeep=1&cstadial=DST&localdevice=DOMAIN";

                // replace username
                uri = uri.Replace("USERNAME", (m_provider as CProvider).m_pbxLink.Username);

                // replace password
                uri = uri.Replace("PASSWORD", (m_provider as CProvider).m_pbxLink.Password);

                // replace http 
                uri = uri.Replace("ADDR", httpServer);

                // replace dst
                uri = uri.Replace(@"DST", szTo);

                // replace domain
                uri = uri.Replace(@"DOMAIN", m_Device);

                CGenericMessageEvent request = new CGenericMessageEvent(@"YlkMakeCall", @"Request URL Request", uri);
                sendGenericEvent(m_UserGuid, String.Empty, request);

                return 0;
            }
            return TWS_Constants.EError.TWS_ERR_YLK_HTTP_SRV_NOT_FOUND;
        }

        /// <summary>
        /// Reconnects using the connection named by szCco. It takes the last active generic
        /// connection for that id and the held connection paired with it, and leaves all null
        /// checks to the ref overload.
        /// </summary>
        public override EError ReconnectCall(string szCco)
        {
            TWS_Logger.ClTrace.WriteLine("Device[{0}]: ReconnectCall(szCco={1})",
                m_Device, szCco);
            // Get Active Generic Connection Id
            // Get as well the held generic connection

            CGenericConnection activeConnection = getLastActiveGenericConnection(szCco);
            CGenericConnection heldConnection = getHeldGenericConnection(activeConnection);

            return ReconnectCall(ref activeConnection, ref heldConnection);
        }


        /// <summary>
        /// Same as the overload above, but it starts from the device's current active connection
        /// instead of a caller-given id. It returns TWS_ERR_CSTACH_CO_NOT_FOUND when there is none.
        /// </summary>
        public override EError ReconnectCallActive()
        {
            CGenericConnection activeConnection = getGenericActiveConnection();
            if (activeConnection != null)
            {
                TWS_Logger.ClTrace.WriteLine("Device[{0}]: ReconnectCall[Active Recall](szCco={1})",
                    m_Device, activeConnection.m_connectionId);
                CGenericConnection heldConnection = getHeldGenericConnection(activeConnection);

                return ReconnectCall(ref activeConnection, ref heldConnection);
            }
            return EError.TWS_ERR_CSTACH_CO_NOT_FOUND;
        }

        /// <summary>
        /// Resolves both generic connections to the CSTA connection ids stored for them, then calls
        /// the builder that matches m_ProtocolSubType. The active connection is required. The held
        /// one is optional and may end up null, in which case the builders send the active call
        /// only.
        /// </summary>
        public EError ReconnectCall(ref CGenericConnection activeConnection, ref CGenericConnection heldConnection)
        {
            EError eRet = 0;
            if (activeConnection == null)
            {
                TWS_Logger.ClTrace.WriteLine("Device[{0}]: ReconnectCall Field, activeConnection == null", m_Device);
                return EError.TWS_ERR_CSTACH_CO_NOT_FOUND;
            }
            // The generic id alone cannot go on the wire. Without a stored CSTA id there is
            // nothing to send, so the method returns TWS_ERR_CSTACH_CO_NOT_FOUND.
            Object FCSTAActiveId = getCSTAConnectionID(activeConnection.m_connectionId);
            if (FCSTAActiveId == null)
            {
                TWS_Logger.ClTrace.WriteLine("Device[{0}]: getCSTAConnectionID Impossible connection(szCco={1})",
                    m_Device, activeConnection.m_connectionId);
                return EError.TWS_ERR_CSTACH_CO_NOT_FOUND;
            }
            // Try to obtain the other part of the call
            Object FCSTAHeldId = null;
            // A held connection whose CSTA id cannot be found is only traced. The request then
            // goes out with a null held id instead of failing.
            if (heldConnection != null)
            {
                FCSTAHeldId = getCSTAConnectionID(heldConnection.m_connectionId);
                // do not worry too much in the recall
                if (FCSTAHeldId == null)
                {
                    TWS_Logger.ClTrace.WriteLine("Device[{0}]: getCSTAConnectionID Impossible held connection(szCco={1})",
                        m_Device, heldConnection.m_connectionId);
                }
            }
            else
            {
                // When no held generic connection exists, the last CSTA held connection recorded
                // on the device is used in its place.
                FCSTAHeldId = lastCstaHeldConnection;
            }
            // Locking the device serializes reconnects for this device. The builders then also
            // take the provider lock.
            lock (this)
            {
                try
                {
                    // A subtype not listed here sends nothing and returns 0.
                    switch (m_ProtocolSubType)
                    {
                        // Each case casts the stored ids to that dialect's ConnectionID type. A
                        // null held id casts to null. An id of another dialect's type throws
                        // InvalidCastException, which the catch turns into TWS_ERR_GENERIC_ERROR.
                        case EProcoleSubType.PST_CSTA_V1_ECMA:
                            {
                                eRet = CSTAp1ReconnectCall((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)FCSTAActiveId,
                                    (CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)FCSTAHeldId);
                                break;
                            }
                        case EProcoleSubType.PST_CSTA_V2_ECMA:
                            {
                                eRet = CSTAp2ReconnectCall((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)FCSTAActiveId,
                                    (CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)FCSTAHeldId);
                                break;
                            }
                        case EProcoleSubType.PST_CSTA_V3_ECMA:
                            {
                                eRet = CSTAp3ReconnectCall((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)FCSTAActiveId,
                                    (CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)FCSTAHeldId);
                                break;
                            }
                        case EProcoleSubType.PST_CSTA_V3_ECMA_XML_ED3:
                            {
                                eRet = CSTAp3ReconnectCall((CSTAp3XMLEd3.Ed3.ConnectionID)FCSTAActiveId,
                                    (CSTAp3XMLEd3.Ed3.ConnectionID)FCSTAHeldId);
                                break;
                            }
                        case EProcoleSubType.PST_CSTA_V3_ECMA_ALCATELEE:
                            {
                                CSTAp3ReconnectCallCME((CSTAp3XMLEd3.Ed3.ConnectionID)FCSTAActiveId,
                                    (CSTAp3XMLEd3.Ed3.ConnectionID)FCSTAHeldId);
                                break;
                            }
                        case EProcoleSubType.PST_CSTA_V3_ECMA_XML_ED4:
                            {
                                eRet = CSTAp3ReconnectCall((CSTAp3XMLEd4.Ed4.ConnectionID)FCSTAActiveId,
                                    (CSTAp3XMLEd4.Ed4.ConnectionID)FCSTAHeldId);
                                break;
                            }
                    }
                
                }
                catch (Exception e)
                {
                    CLogger.Error(e);
                    eRet = TWS_Constants.EError.TWS_ERR_GENERIC_ERROR;
                }
                return eRet;
            }
        }

        /// <summary>
        /// Phase I ReconnectCall. The ids go into the ConnectionDetails choice of ReconnectInfo:
        /// ActiveCall alone, or the BothCalls pair when a held id is given. The filled argument is
        /// sent through the reused m_cstap1pdu.
        /// </summary>
        public EError CSTAp1ReconnectCall(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID activeConnection, 
            CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID heldConnection)
        {
            TWS_Constants.EError eRet = 0;

            try
            {
                TWS_Logger.ClTrace.WriteLine("Device[{0}]: CSTAp1ReconnectCall", m_Device);

                // Make the ReConnect with request Parameters

                CSTAp1V3.CSTA_reconnect_call.ReconnectCallArgument req = new CSTAp1V3.CSTA_reconnect_call.ReconnectCallArgument();
                ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp1V3.CSTA_device_feature_types.ConnectionDetails) req.ReconnectInfo).ActiveCall).SetValue(
                    activeConnection);
                // With a held id, both members of BothCalls are filled, with the same active id
                // also placed in BothCalls.ActiveCall.
                if (heldConnection != null)
                {
                    ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp1V3.CSTA_device_feature_types.ConnectionDetails)req.ReconnectInfo).BothCalls.HeldCall).SetValue(
                        heldConnection);
                    ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp1V3.CSTA_device_feature_types.ConnectionDetails)req.ReconnectInfo).BothCalls.ActiveCall).SetValue(
                        activeConnection);
                }

                // The opcode and argument on the shared m_cstap1pdu are set and sent under the
                // provider lock, so they cannot interleave with another request on that PDU.
                lock (m_provider)
                {
                    ((CSTAp1V3.Remote_Operations_Information_Objects.Code)m_cstap1pdu.Invoke.Opcode).SetValue(
                        CSTAp1V3.CSTA_reconnect_call.reconnectCall_object.operationCode);

                    m_cstap1pdu.Invoke.Argument = req;

                    // Encode CSTA PDU and send TCP message
                    m_currentInvId = m_provider.SendPDU(m_cstap1pdu);

                    // As in the make-call builders, the action is recorded even after a -1 send.
                    // The failure shows only in the trace and in m_currentInvId.
                    m_currentAction = TWS_Constants.EDeviceAction.DA_RECONNECT_CALL;

                    // V1 PDU
                    DevicePrintPdu(m_cstap1pdu, "");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap1pdu, "CSTAp1ReconnectCall - FAILURE");
                    }

                    
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eRet = TWS_Constants.EError.TWS_ERR_GENERIC_ERROR;
            }
            return eRet;
        }

        /// <summary>
        /// Phase II counterpart of the builder above. It has the same ConnectionDetails and
        /// BothCalls layout, with CSTAp2V3 types and the shared m_cstap2pdu.
        /// </summary>
        public EError CSTAp2ReconnectCall(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID activeConnection,
            CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID heldConnection)
        {
            TWS_Constants.EError eRet = 0;

            try
            {
                TWS_Logger.ClTrace.WriteLine("Device[{0}]: CSTAp2ReconnectCall", m_Device);

                // Make the ReConnect with request Parameters

                CSTAp2V3.CSTA_reconnect_call.ReconnectCallArgument req = new CSTAp2V3.CSTA_reconnect_call.ReconnectCallArgument();
                ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp2V3.CSTA_device_feature_types.ConnectionDetails)req.ReconnectInfo).ActiveCall).SetValue(
                    activeConnection);
                if (heldConnection != null)
                {
                    ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp2V3.CSTA_device_feature_types.ConnectionDetails)req.ReconnectInfo).BothCalls.HeldCall).SetValue(
                        heldConnection);
                    ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp2V3.CSTA_device_feature_types.ConnectionDetails)req.ReconnectInfo).BothCalls.ActiveCall).SetValue(
                        activeConnection);
                }

                lock (m_provider)
                {

                    ((CSTAp2V3.Remote_Operations_Information_Objects.Code)m_cstap2pdu.
                        Invoke.Opcode).SetValue(CSTAp2V3.CSTA_reconnect_call.reconnectCall_object.operationCode);

                    m_cstap2pdu.Invoke.Argument = req;

                    // Encode CSTA PDU and send TCP message
                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);

                    m_currentAction = TWS_Constants.EDeviceAction.DA_RECONNECT_CALL;

                    // V2 PDU
                    DevicePrintPdu(m_cstap2pdu, "");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, "CSTAp2ReconnectCall - FAILURE");
                    }

                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eRet = TWS_Constants.EError.TWS_ERR_GENERIC_ERROR;
            }
            return eRet;
        }

        /// <summary>
        /// In the phase III argument, ActiveCall and HeldCall are direct fields with no
        /// ConnectionDetails wrapper. The request travels in the shared m_cstap3pdu.
        /// </summary>
        public EError CSTAp3ReconnectCall(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID activeConnection,
            CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID heldConnection)
        {
            TWS_Constants.EError eRet = 0;

            try
            {
                TWS_Logger.ClTrace.WriteLine("Device[{0}]: CSTAp3ReconnectCall", m_Device);

                // Make the ReConnect with request Parameters

                CSTAp3V3.CSTA_reconnect_call.ReconnectCallArgument req = new CSTAp3V3.CSTA_reconnect_call.ReconnectCallArgument();
                ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)req.ActiveCall).SetValue(activeConnection);
                // The held id is set only when present, and ActiveCall is set again alongside it.
                if (heldConnection != null)
                {
                    ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)req.HeldCall).SetValue(heldConnection);
                    ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)req.ActiveCall).SetValue(activeConnection);
                }

                lock (m_provider)
                {
                    ((CSTAp3V3.Remote_Operations_Information_Objects.Code)m_cstap3pdu.
                        Invoke.Opcode).SetValue(CSTAp3V3.CSTA_reconnect_call.reconnectCall_object.operationCode);

                    m_cstap3pdu.Invoke.Argument = req;

                    // Encode CSTA PDU and send TCP message
                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);

                    m_currentAction = TWS_Constants.EDeviceAction.DA_RECONNECT_CALL;

                    // V3 PDU
                    DevicePrintPdu(m_cstap3pdu, "");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap3pdu, "CSTAp3ReconnectCall - FAILURE");
                    }


                }

            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eRet = TWS_Constants.EError.TWS_ERR_GENERIC_ERROR;
            }
            return eRet;

        }

        // Specific CSTA XML ED3 / ALCATEL-LUCENT
        // function to send PDU

        public EError CSTAp3ReconnectCall(CSTAp3XMLEd3.Ed3.ConnectionID activeConnection,
            CSTAp3XMLEd3.Ed3.ConnectionID heldConnection)
        {
            // XML Ed3 reconnect. For one PBX type it first rewrites the device number inside both
            // connection ids, then sends either as an XML PDU or by SIP INFO.
            TWS_Constants.EError eRet = 0;

            try
            {
                TWS_Logger.ClTrace.WriteLine("Device[{0}]: CSTAp3ReconnectCall", m_Device);

                CSTAp3XMLEd3.Ed3.ReconnectCall req = new CSTAp3XMLEd3.Ed3.ReconnectCall();

                // For PbxTypeE4TWS, the LocalDeviceID number in each id is forced to m_Device. The
                // passed ConnectionID objects are modified in place, so other holders of those
                // same objects see the new number.
                if (m_pbxType == TWS_Constants.EPbxType.PbxTypeE4TWS)
                {
                    if (((CSTAp3XMLEd3.Ed3.LocalDeviceID)activeConnection.Choice.Sequence.DeviceID).Number != m_Device)
                    {
                        ((CSTAp3XMLEd3.Ed3.LocalDeviceID)activeConnection.Choice.Sequence.DeviceID).Number = m_Device;
                    }
                    if (heldConnection != null && ((CSTAp3XMLEd3.Ed3.LocalDeviceID)heldConnection.Choice.Sequence.DeviceID).Number != m_Device)
                    {
                        ((CSTAp3XMLEd3.Ed3.LocalDeviceID)heldConnection.Choice.Sequence.DeviceID).Number = m_Device;
                    }
                }

                // Make the ReConnect with request Parameters
                ((CSTAp3XMLEd3.Ed3.ConnectionID)req.ActiveCall).SetValue(activeConnection);
                if (heldConnection != null)
                {
                    ((CSTAp3XMLEd3.Ed3.ConnectionID)req.HeldCall).SetValue(heldConnection);
                    ((CSTAp3XMLEd3.Ed3.ConnectionID)req.ActiveCall).SetValue(activeConnection);
                }

                lock (m_provider)
                {
                    // Only the four types listed get a direct XML PDU. Every other type, including
                    // eCSTAXmlTSAPI and the two translated types from the make-call switch, falls
                    // to SIP INFO here.
                    switch (m_pbxType)
                    {
                        // Protocol Types that need special CSTA call
                        case TWS_Constants.EPbxType.PbxTypeXMLEd3Empty:
                        case TWS_Constants.EPbxType.PbxTypeXMLEd3V2:
                        case TWS_Constants.EPbxType.PbxTypeXMLEd3V3:
                        case TWS_Constants.EPbxType.PbxTypeE4TWS:
                        {
                            m_currentInvId = m_provider.SendXmlEd3PDU(req);
                            break;
                        }
                        default:
                        {
                                m_currentInvId = m_provider.SendSipInfoPDU(m_Device, req);
                                break;
                        }
                    }

                    // This builder records DA_RETRIEVE_CALL as the current action.
                    m_currentAction = TWS_Constants.EDeviceAction.DA_RETRIEVE_CALL;

                    // Ed3
                    DevicePrintPdu(req, "");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(req, "CSTAp3ReconnectCall - FAILURE");
                    }


                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eRet = TWS_Constants.EError.TWS_ERR_GENERIC_ERROR;
            }
            return eRet;
        }

        // Specific CSTA XML ED4 / AVAYA
        // function to send PDU

        public EError CSTAp3ReconnectCall(CSTAp3XMLEd4.Ed4.ConnectionID activeConnection,
            CSTAp3XMLEd4.Ed4.ConnectionID heldConnection)
        {
            // XML Ed4 reconnect. It has the same ActiveCall/HeldCall filling as Ed3 with no
            // device-number rewrite, and it always sends through SendXmlEd4PDU.
            TWS_Constants.EError eRet = 0;

            try
            {
                TWS_Logger.ClTrace.WriteLine("Device[{0}]: CSTAp3ReconnectCall", m_Device);

                // Make the ReConnect with request Parameters
                CSTAp3XMLEd4.Ed4.ReconnectCall req = new CSTAp3XMLEd4.Ed4.ReconnectCall();
                ((CSTAp3XMLEd4.Ed4.ConnectionID)req.ActiveCall).SetValue(activeConnection);
                if (heldConnection != null)
                {
                    ((CSTAp3XMLEd4.Ed4.ConnectionID)req.HeldCall).SetValue(heldConnection);
                    ((CSTAp3XMLEd4.Ed4.ConnectionID)req.ActiveCall).SetValue(activeConnection);
                }

                lock (m_provider)
                {
                    {
                        m_currentInvId = m_provider.SendXmlEd4PDU(req);
                    }

                    // As in the Ed3 builder, the recorded action is DA_RETRIEVE_CALL.
                    m_currentAction = TWS_Constants.EDeviceAction.DA_RETRIEVE_CALL;

                    // Ed4
                    DevicePrintPdu(req, "");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(req, "CSTAp3ReconnectCall - FAILURE");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eRet = TWS_Constants.EError.TWS_ERR_GENERIC_ERROR;
            }
            return eRet;
        }
        #endregion
    }
}
