/*
 * Carries out call-control requests for one monitored telephone device: diverting a call, putting
 * a call on hold, intrusion requests and intercepting a call that is ringing on another device.
 * The public entry points turn a call identifier into a generic connection, then into a
 * protocol-level CSTA connection id. A switch on m_ProtocolSubType then routes that id to a
 * sender, which builds the matching PDU, HTTP action or client event. The senders share
 * m_currentInvId and m_currentAction with the rest of the class, and every send through the
 * provider happens inside lock(m_provider); the phase 1 and phase 2 senders also reuse the shared
 * m_cstap1pdu or m_cstap2pdu object there. Methods that build or send requests catch exceptions,
 * log them and return EError.ERROR instead of throwing.
 */
using System;
using System.Collections.Generic;

using Telvirex.TWS.Server;
using Telvirex.TWS.GenericClass;
using TWS_Constants;

using TWS_Logger;

using CSTAp1V3;
using CSTAp1V3.CSTA_call_connection_identifiers;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice
    {
        /// <summary>
        /// Transféer un appel vers un numéro.
        /// </summary>
        /// <param name="connection"> ConnectionID de l'appel</param>
        /// <param name="szTo">Correspondant destination</param>
        /// <returns>Review of the function.</returns>
        public TWS_Constants.EError CSTAp3DivertCall(CSTAp3XMLEd4.Ed4.ConnectionID connection, string szTo)
        {
            // Starts as SUCCESS and changes only when an exception is caught, so a PDU that could
            // not be sent still returns SUCCESS; only the trace shows the failure.
            TWS_Constants.EError eError = TWS_Constants.EError.SUCCESS;

            try
            {
                ClTrace.WriteLine("sending divertCall. Called=[{0}], destination=[{1}]", m_Device, szTo);

                // Builds an Ed4 DeflectCall. The caller's connection is changed in place: its
                // local device number is overwritten with m_Device before it is copied into
                // CallToBeDiverted, so the deflect names this device as the holder of the call.
                // The casts assume the DeviceID inside the connection is a LocalDeviceID; any
                // other type throws and ends in ERROR. The destination is converted by
                // telURIToDialString before it is set.
                CSTAp3XMLEd4.Ed4.DeflectCall deflect = new CSTAp3XMLEd4.Ed4.DeflectCall();
                ((CSTAp3XMLEd4.Ed4.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = m_Device;
                ((CSTAp3XMLEd4.Ed4.ConnectionID)deflect.CallToBeDiverted).SetValue(connection);
                ((CSTAp3XMLEd4.Ed4.DeviceID)deflect.NewDestination).Number = telURIToDialString(szTo);
                // The provider lock keeps the send and the updates of m_currentInvId and
                // m_currentAction together, so another thread using the same provider cannot slip
                // its own request in between them.
                lock (m_provider)
                {
                    // Sent as SIP INFO addressed to m_Device; the returned invoke id is kept in
                    // m_currentInvId, and -1 means the PDU did not go out.
                    m_currentInvId = m_provider.SendSipInfoPDU(m_Device, deflect);
                    m_currentAction = TWS_Constants.EDeviceAction.DIVERT_IN_PROGRESS;
                    // The PDU is traced as sent before the -1 check, so a failed send appears
                    // twice in the trace: once as sent and once as cannot be sent.
                    DevicePrintPdu(deflect, "sent");
                    if (m_currentInvId == -1)
                        DevicePrintPdu(deflect, "cannot be sent");
                }
            }
            catch (Exception e)
            {
                // Any failure while building or sending, including a cast that does not match, is
                // logged here and reported as ERROR.
                CLogger.Error(e);
                eError = TWS_Constants.EError.ERROR;
            }

            return (eError);
        }

        /// <summary>
        /// Mettre un appel en garde.
        /// </summary>
        /// <param name="szCco">Identifiant de l'appel</param>
        /// <returns>Review of the function.</returns>
        public override TWS_Constants.EError HoldCall(string szCco)
        {
            ClTrace.WriteLine("Called=[{0}], sending holdCall", m_Device, szCco);

            // Looks up the most recent active connection for the given call id. A null result is
            // passed on unchanged, and HoldCall(ref) turns it into ERROR_NOCALLTOHOLD.
            CGenericConnection connection = getLastActiveGenericConnection(szCco);
            return (HoldCall(ref connection));
        }

        /// <summary>
        /// Mettre en garde l'appel actif.
        /// </summary>
        /// <returns>Review of the function.</returns>
        public override TWS_Constants.EError HoldCallActive()
        {
            // Called before p_activeCCoId is read. If no established call id is available
            // afterwards, the method stops with ERROR_NOACTIVECALL and nothing is sent.
            getGenericEstablishedCco();
            if (p_activeCCoId == null)
            {
                ClTrace.WriteLine("Called=[{0}], no active call cco for holdCall", m_Device);

                return (TWS_Constants.EError.ERROR_NOACTIVECALL);
            }
            // An active id that does not map to a connection gives the same ERROR_NOACTIVECALL.
            CGenericConnection connection = getLastActiveGenericConnection(p_activeCCoId);
            if (connection != null)
            {
                ClTrace.WriteLine("Called=[{0}], sending holdCall. connectionId=[{1}]", m_Device, connection.m_connectionId);

                return (HoldCall(ref connection));
            }
            else
                return (TWS_Constants.EError.ERROR_NOACTIVECALL);
        }

        /// <summary>
        /// Mettre en garde en envoyant le message PDU.
        /// </summary>
        /// <param name="connection">Connexion qui peut être mise en garde.</param>
        /// <returns>Review of the function.</returns>
        public TWS_Constants.EError HoldCall(ref CGenericConnection connection)
        {
            TWS_Constants.EError eError = TWS_Constants.EError.SUCCESS;

            // Two checks must pass before anything is sent: a connection must exist, and
            // getCSTAConnectionID must map its m_connectionId to a protocol-level id. Either
            // failure returns ERROR_NOCALLTOHOLD without taking any lock.
            if (connection == null)
            {
                ClTrace.WriteLine("holdCall: connection is null. Called=[{0}]", m_Device);
                return (TWS_Constants.EError.ERROR_NOCALLTOHOLD);
            }
            Object objConn = getCSTAConnectionID(connection.m_connectionId);
            if (objConn == null)
            {
                ClTrace.WriteLine("Called=[{0}], holdCall: objConn is null. connectionId=[{1}]", m_Device, connection.m_connectionId);

                return (TWS_Constants.EError.ERROR_NOCALLTOHOLD);
            }
            // lock(this) serializes call control on this device, and the provider-based senders
            // take lock(m_provider) inside it, so the lock order is device first, then provider.
            lock (this)
            {
                try
                {
                    // The object from getCSTAConnectionID is cast to the ConnectionID type of the
                    // active protocol. CSTAP3_XML_ED3 and CSTAP3_AASTRA share the Ed3 sender,
                    // while the Yealink, Aastra phone and Android subtypes go to their own
                    // senders. A subtype with no case leaves eError at SUCCESS and sends nothing.
                    // A cast that does not match the stored object throws and is reported as
                    // ERROR.
                    switch (m_ProtocolSubType)
                    {
                        case TWS_Constants.EProcoleSubType.CSTAP1:
                            eError = CSTAp1HoldCall((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)objConn);
                            break;
                        case TWS_Constants.EProcoleSubType.CSTAP2:
                            eError = CSTAp2HoldCall((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)objConn);
                            break;
                        case TWS_Constants.EProcoleSubType.CSTAP3:
                            eError = CSTAp3HoldCall((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)objConn);
                            break;
                        case TWS_Constants.EProcoleSubType.CSTAP3_XML_ED3:
                        case TWS_Constants.EProcoleSubType.CSTAP3_AASTRA:
                            eError = CSTAp3HoldCall((CSTAp3XMLEd3.Ed3.ConnectionID)objConn);
                            break;
                        case TWS_Constants.EProcoleSubType.CSTAP3_XML_ED4:
                            eError = CSTAp3HoldCall((CSTAp3XMLEd4.Ed4.ConnectionID)objConn);
                            break;
                        case TWS_Constants.EProcoleSubType.CSTAP3_XML_YLK:
                            eError = YlkHoldCall((CSTAp3XMLEd3.Ed3.ConnectionID)objConn);
                            break;
                        case TWS_Constants.EProcoleSubType.CSTAP3_XML_AASTRAPHONE:
                            eError = AastraPhoneHoldCall((CSTAp3XMLEd3.Ed3.ConnectionID)objConn);
                            break;
                        case TWS_Constants.EProcoleSubType.CSTAP3_XML_ANDROID:
                            eError = AndroidHoldCall((CSTAp3XMLEd3.Ed3.ConnectionID)objConn);
                            break;
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e);
                    eError = TWS_Constants.EError.ERROR;
                }
                return (eError);
            }
        }

        /// <summary>
        /// Mettre l'appel en garde.
        /// </summary>
        /// <param name="connection">Appel qui sera mis en garde.</param>
        /// <returns>Review of the function.</returns>
        public TWS_Constants.EError CSTAp1HoldCall(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID connection)
        {
            // Besides phase 2, this is the only hold sender here that registers the request with
            // the monitor and then blocks for the answer.
            TWS_Constants.EError eError = TWS_Constants.EError.SUCCESS;

            try
            {
                ClTrace.WriteLine("sending CSTAp1 holdCall. Called=[{0}]", m_Device);

                // The argument receives a copy of the connection through SetValue; the PDU
                // envelope is the shared m_cstap1pdu.
                CSTAp1V3.CSTA_hold_call.HoldCallArgument arg = new CSTAp1V3.CSTA_hold_call.HoldCallArgument();
                ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)arg.CallToBeHeld).SetValue(connection);
                // Everything from setting the opcode to waiting for the response runs under the
                // provider lock, because m_cstap1pdu is one object reused by every phase 1
                // request. Another request changing its opcode or argument mid-send would change
                // this one. Other threads that lock the same provider wait until the response wait
                // returns.
                lock (m_provider)
                {
                    ((CSTAp1V3.Remote_Operations_Information_Objects.Code)m_cstap1pdu.Invoke.Opcode).SetValue(CSTAp1V3.CSTA_hold_call.holdCall_object.operationCode);
                    m_cstap1pdu.Invoke.Argument = arg;
                    // A new invoke id is taken, and the device is registered with the monitor
                    // under it before sending, so a response that arrives quickly can already be
                    // routed back to this device.
                    long iInvokeId = m_provider.getNextInvId();
                    m_genericApplication.m_genericMonitor.addDeviceRequest(iInvokeId, this);
                    // SendPDU returns the invoke id it used, or -1 when the PDU was not sent; the
                    // wait below uses this returned value, not iInvokeId.
                    m_currentInvId = m_provider.SendPDU(m_cstap1pdu);
                    m_currentAction = TWS_Constants.EDeviceAction.HOLD_IN_PROGRESS;
                    DevicePrintPdu(m_cstap1pdu, "sent");
                    if (m_currentInvId == -1)
                        DevicePrintPdu(m_cstap1pdu, "cannot be sent");
                    // Blocks until waitResponseEvent returns for m_currentInvId, while the
                    // provider lock is still held.
                    m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eError = TWS_Constants.EError.ERROR;
            }

            // SUCCESS means the request was issued and the wait returned; the content of the
            // response is not examined here.
            return (eError);
        }

        /// <summary>
        /// Mettre l'appel en garde.
        /// </summary>
        /// <param name="connection">Appel qui sera mis en garde.</param>
        /// <returns>Review of the function.</returns>
        public TWS_Constants.EError CSTAp2HoldCall(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID connection)
        {
            TWS_Constants.EError eError = TWS_Constants.EError.SUCCESS;

            try
            {
                ClTrace.WriteLine("sending CSTAp2 holdCall. Called=[{0}]", m_Device);

                CSTAp2V3.CSTA_hold_call.HoldCallArgument arg = new CSTAp2V3.CSTA_hold_call.HoldCallArgument();
                // When the connection names its device by a static dialing number, that number is
                // replaced with m_Device before copying, so the hold names this device. A device
                // id in any other form is copied unchanged.
                if (connection.Device.IsStaticID() && ((CSTAp2V3.CSTA_device_identifiers.DeviceID)connection.Device.StaticID).IsDialingNumber())
                {
                    ((CSTAp2V3.CSTA_device_identifiers.DeviceID)connection.Device.StaticID).DialingNumber = m_Device;
                }
                ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)arg.CallToBeHeld).SetValue(connection);
                // Same send pattern as phase 1: opcode and argument are set on the shared
                // m_cstap2pdu, the request is registered under a new invoke id, and the method
                // then waits for the response while the provider lock is held.
                lock (m_provider)
                {
                    ((CSTAp2V3.Remote_Operations_Information_Objects.Code)m_cstap2pdu.Invoke.Opcode).SetValue(CSTAp2V3.CSTA_hold_call.holdCall_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = arg;
                    long iInvokeId = m_provider.getNextInvId();
                    m_genericApplication.m_genericMonitor.addDeviceRequest(iInvokeId, this);
                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
                    m_currentAction = TWS_Constants.EDeviceAction.HOLD_IN_PROGRESS;
                    DevicePrintPdu(m_cstap2pdu, "sent");
                    if (m_currentInvId == -1)
                        DevicePrintPdu(m_cstap2pdu, "cannot be sent");
                    m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eError = TWS_Constants.EError.ERROR;
            }

            return (eError);
        }

        /// <summary>
        /// Mettre l'appel en garde.
        /// </summary>
        /// <param name="connection">Appel qui sera mis en garde.</param>
        /// <returns>Review of the function.</returns>
        public TWS_Constants.EError CSTAp3HoldCall(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID connection)
        {
            TWS_Constants.EError eError = TWS_Constants.EError.SUCCESS;

            try
            {
                ClTrace.WriteLine("sending CSTAp3 holdCall called = [{0}]", m_Device);

                // Phase 3 over ASN.1 sends and returns at once. No request is registered with the
                // monitor and no response is awaited, so the result only reflects whether an
                // exception occurred.
                CSTAp3V3.CSTA_hold_call.HoldCallArgument arg = new CSTAp3V3.CSTA_hold_call.HoldCallArgument();
                ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)arg.CallToBeHeld).SetValue(connection);
                lock (m_provider)
                {
                    ((CSTAp3V3.Remote_Operations_Information_Objects.Code)m_cstap3pdu.Invoke.Opcode).SetValue(CSTAp3V3.CSTA_hold_call.holdCall_object.operationCode);
                    m_cstap3pdu.Invoke.Argument = arg;
                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
                    m_currentAction = TWS_Constants.EDeviceAction.HOLD_IN_PROGRESS;
                    DevicePrintPdu(m_cstap3pdu, "sent");
                    if (m_currentInvId == -1)
                        DevicePrintPdu(m_cstap3pdu, "cannot be sent");
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eError = TWS_Constants.EError.ERROR;
            }

            return (eError);
        }

        /// <summary>
        /// Mettre l'appel en garde.
        /// </summary>
        /// <param name="connection">Appel qui sera mis en garde.</param>
        /// <returns>Review of the function.</returns>
        public TWS_Constants.EError CSTAp3HoldCall(CSTAp3XMLEd3.Ed3.ConnectionID connection)
        {
            TWS_Constants.EError eError = TWS_Constants.EError.SUCCESS;

            try
            {
                ClTrace.WriteLine("sending CSTAp3 holdCall called = [{0}]", m_Device);

                // The Ed3 hold writes the number from telURIToTel into the connection's
                // LocalDeviceID before copying it, which also changes the caller's connection
                // object.
                CSTAp3XMLEd3.Ed3.HoldCall hold = new CSTAp3XMLEd3.Ed3.HoldCall();
                ((CSTAp3XMLEd3.Ed3.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = telURIToTel();
                ((CSTAp3XMLEd3.Ed3.ConnectionID)hold.CallToBeHeld).SetValue(connection);
                lock (m_provider)
                {
                    // The transport depends on the PBX type. The five listed types use the XML Ed3
                    // channel. AVAYA_DIRECT_HTTP posts over HTTP to m_Device with the PBX link's
                    // username and password. Every other PBX type falls back to SIP INFO addressed
                    // to m_Device.
                    switch (m_pbxType)
                    {
                        case TWS_Constants.EPbxType.MERIDIAN:
                        case TWS_Constants.EPbxType.AAVAYACC:
                        case TWS_Constants.EPbxType.OPENSCAPE:
                        case TWS_Constants.EPbxType.MIVOICE:
                        case TWS_Constants.EPbxType.eCSTAXmlTSAPI:
                            m_currentInvId = m_provider.SendXmlEd3PDU(hold);
                            break;
                        case TWS_Constants.EPbxType.AVAYA_DIRECT_HTTP:
                            m_currentInvId = m_provider.SendHTTPPDU(m_Device, hold, ((CProvider)m_provider).m_pbxLink.Username, ((CProvider)m_provider).m_pbxLink.Password);
                            break;
                        default:
                            m_currentInvId = m_provider.SendSipInfoPDU(m_Device, hold);
                            break;
                    }
                    // m_currentAction is updated whichever transport was used and whether or not
                    // the send returned -1.
                    m_currentAction = TWS_Constants.EDeviceAction.HOLD_IN_PROGRESS;
                    DevicePrintPdu(hold, "sent");
                    if (m_currentInvId == -1)
                        DevicePrintPdu(hold, "cannot be sent");
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eError = TWS_Constants.EError.ERROR;
            }

            return (eError);
        }

        /// <summary>
        /// Mettre l'appel en garde.
        /// </summary>
        /// <param name="connection">Appel qui sera mis en garde.</param>
        /// <returns>Review of the function.</returns>
        public TWS_Constants.EError CSTAp3HoldCall(CSTAp3XMLEd4.Ed4.ConnectionID connection)
        {
            TWS_Constants.EError eError = TWS_Constants.EError.SUCCESS;

            try
            {
                ClTrace.WriteLine("sending CSTAp3 holdCall called = [{0}]", m_Device);

                // Ed4 has a single transport, the XML Ed4 channel, whatever m_pbxType is; the
                // connection is prepared the same way as in the Ed3 overload.
                CSTAp3XMLEd4.Ed4.HoldCall hold = new CSTAp3XMLEd4.Ed4.HoldCall();
                ((CSTAp3XMLEd4.Ed4.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = telURIToTel();
                ((CSTAp3XMLEd4.Ed4.ConnectionID)hold.CallToBeHeld).SetValue(connection);
                lock (m_provider)
                {
                    m_currentInvId = m_provider.SendXmlEd4PDU(hold);
                    m_currentAction = TWS_Constants.EDeviceAction.HOLD_IN_PROGRESS;
                    DevicePrintPdu(hold, "sent");
                    if (m_currentInvId == -1)
                        DevicePrintPdu(hold, "cannot be sent");
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eError = TWS_Constants.EError.ERROR;
            }

            return (eError);
        }

        /// <summary>
        /// Mettre l'appel en garde.
        /// </summary>
        /// <param name="connection">Appel qui sera mis en garde.</param>
        /// <returns>Review of the function.</returns>
        public TWS_Constants.EError YlkHoldCall(CSTAp3XMLEd3.Ed3.ConnectionID connection)
        {
            TWS_Constants.EError eError = TWS_Constants.EError.SUCCESS;

            try
            {
                ClTrace.WriteLine("sending CSTAp3 holdCall called = [{0}]", m_Device);

                // These phones are driven over HTTP. The device's HTTP address and version number
                // come from the provider, and a null, empty or blank address gives
                // ERROR_MISSINGCOMM with nothing sent.
                string szUrl = ((CProvider)m_provider).getMyHTTPAddress(m_Device);
                int iVersion = ((CProvider)m_provider).getMyVersion(m_Device);
                if (!String.IsNullOrWhiteSpace(szUrl))
                {
                    string szPDU;
                    // Versions below 71 use the older action template, and 71 and above use the
                    // current one. For example, a version of 70 picks ylkTelAction_old and 71
                    // picks ylkTelAction.
                    if (iVersion < 71)
                        szPDU = Properties.Resources.ylkTelAction_old;
                    else
                        szPDU = Properties.Resources.ylkTelAction;

                    if (((CProvider)m_provider).m_httpDirectRoot)
                    {
                        szPDU = System.Text.RegularExpressions.Regex.Replace(szPDU, "^http://[^/@]*@", "http://");    // pour le HTTP Direct
                    }
                    // Fills the template's placeholders with the PBX link's username and password,
                    // then with the device URL from the provider.
                    szPDU = szPDU.Replace("%USERNAME%", ((CProvider)m_provider).m_pbxLink.Username);
                    szPDU = szPDU.Replace("%PASSWORD%", ((CProvider)m_provider).m_pbxLink.Password);
                    szPDU = szPDU.Replace("%URI%", szUrl);

                    string szEmptyPDU = szPDU;
                    // HTTP direct mode sends the filled template straight to the device under the
                    // provider lock and returns SUCCESS at once, so the event path below is
                    // skipped.
                    if (((CProvider)m_provider).m_httpDirectRoot)
                    {
                        lock (m_provider)
                        {
                            m_provider.SendHTTPPDU(m_Device, szEmptyPDU, ((CProvider)m_provider).m_pbxLink.Username, ((CProvider)m_provider).m_pbxLink.Password);
                            m_currentAction = TWS_Constants.EDeviceAction.RETRIEVE_IN_PROGRESS;
                            string szPassword = ((CProvider)m_provider).m_pbxLink.Password;
                            // The trace masks every occurrence of the password with asterisks.
                            // When the password is null or empty there is nothing to mask, and the
                            // text is printed as is.
                            DevicePrintPdu(String.IsNullOrEmpty(szPassword) ? szPDU : szPDU.Replace(szPassword, "********"), "sent");
                        }
                        return (TWS_Constants.EError.SUCCESS);
                    }

                    // Without direct mode, the filled template is handed to the user identified by
                    // m_UserGuid as a deviceEvent_ylk / telComNotification event. The request
                    // therefore leaves through the user's client instead of the provider, and
                    // m_currentAction and m_currentInvId are not updated on this path.
                    CGenericMessageEvent gmsg2 = new CGenericMessageEvent(
                        "deviceEvent_ylk",
                        "telComNotification",
                        szEmptyPDU);
                    sendGenericEvent(m_UserGuid, "", gmsg2);
                    // ok a charge du plugIn de traiter et envoyer l'action a son tour au telephone en action pending
                }
                else
                {
                    eError = TWS_Constants.EError.ERROR_MISSINGCOMM;
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eError = TWS_Constants.EError.ERROR;
            }

            return (eError);
        }

        /// <summary>
        /// Mettre l'appel en garde.
        /// </summary>
        /// <param name="connection">Appel qui sera mis en garde.</param>
        /// <returns>Review of the function.</returns>
        public TWS_Constants.EError AastraPhoneHoldCall(CSTAp3XMLEd3.Ed3.ConnectionID connection)
        {
            TWS_Constants.EError eError = TWS_Constants.EError.SUCCESS;

            try
            {
                ClTrace.WriteLine("sending holdCall AastraPhone. Called=[{0}]", m_Device);

                // Follows the same address check as the Yealink sender but uses no template. When
                // the address is present, an event with an empty payload is sent to the user; a
                // blank address gives ERROR_MISSINGCOMM.
                string szUrl = ((CProvider)m_provider).getMyHTTPAddress(m_Device);
                int iVersion = ((CProvider)m_provider).getMyVersion(m_Device);
                if (!String.IsNullOrWhiteSpace(szUrl))
                {
                    string szPDU = String.Empty;

                    string szEmptyPDU = szPDU;
                    string szEvent = "telComNotification";
                    CGenericMessageEvent gmsg2 = new CGenericMessageEvent(
                        "deviceEvent_ylk",
                        szEvent,
                        szEmptyPDU);
                    sendGenericEvent(m_UserGuid, "", gmsg2);
                    // ok a charge du plugIn de traiter et envoyer l'action a son tour au telephone en action pending
                }
                else
                {
                    eError = TWS_Constants.EError.ERROR_MISSINGCOMM;
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eError = TWS_Constants.EError.ERROR;
            }

            return (eError);
        }

        /// <summary>
        /// Mettre l'appel en garde.
        /// </summary>
        /// <param name="connection">Appel qui sera mis en garde.</param>
        /// <returns>Review of the function.</returns>
        public TWS_Constants.EError AndroidHoldCall(CSTAp3XMLEd3.Ed3.ConnectionID connection)
        {
            TWS_Constants.EError eError = TWS_Constants.EError.SUCCESS;

            try
            {
                ClTrace.WriteLine("sending holdCall ANDROID. Called=[{0}]", m_Device);

                // Same flow as the Aastra phone sender: the address is checked, then a
                // telComNotification event with an empty payload goes to m_UserGuid. No send
                // method of m_provider is called here.
                string szUrl = ((CProvider)m_provider).getMyHTTPAddress(m_Device);
                int iVersion = ((CProvider)m_provider).getMyVersion(m_Device);
                if (!String.IsNullOrWhiteSpace(szUrl))
                {
                    string szPDU = String.Empty;

                    string szEmptyPDU = szPDU;
                    string szEvent = "telComNotification";
                    CGenericMessageEvent gmsg2 = new CGenericMessageEvent(
                        "deviceEvent_ylk",
                        szEvent,
                        szEmptyPDU);
                    sendGenericEvent(m_UserGuid, "", gmsg2);
                    // ok a charge du plugIn de traiter et envoyer l'action a son tour au telephone en action pending
                }
                else
                {
                    eError = TWS_Constants.EError.ERROR_MISSINGCOMM;
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eError = TWS_Constants.EError.ERROR;
            }

            return (eError);
        }

        /// <summary>
        /// Intrusion d'un appel.
        /// </summary>
        /// <param name="telCom">Telephone de l'utilisateur qui veut intruse un appel</param>
        /// <returns>Review of the function.</returns>
        public TWS_Constants.EError IntrudeConnection(ref Object telCom)
        {
            // Intrusion is not carried out in this class. The request is only traced and
            // ERROR_NOOP is returned, as in the two overloads below.
            ClTrace.WriteLine("Called=[{0}], sending intrudeConnection", m_Device);

            return (TWS_Constants.EError.ERROR_NOOP);
        }

        /// <summary>
        /// Intrusion de l'appel actif.
        /// </summary>
        /// <returns>Review of the function.</returns>
        public override TWS_Constants.EError IntrudeConnectionActive()
        {
            ClTrace.WriteLine("Called=[{0}], sending intrudeConnectionActive", m_Device);

            return (TWS_Constants.EError.ERROR_NOOP);
        }

        /// <summary>
        /// Intrusion de l'appel de.
        /// </summary>
        /// <param name="szCall">Appel qui sera intrusé.</param>
        /// <returns>Review of the function.</returns>
        public override TWS_Constants.EError IntrudeConnection(string szCall)
        {
            ClTrace.WriteLine("Called=[{0}], sending intrudeConnection to=[{1}]", m_Device, szCall);

            return (TWS_Constants.EError.ERROR_NOOP);
        }

        /// <summary>
        /// Interceptation d'un appel.
        /// </summary>
        /// <param name="szTo">Correspondant que nous voulons intercepter.</param>
        /// <returns>Review of the function.</returns>
        public override TWS_Constants.EError InterceptCall(string szTo)
        {
            TWS_Constants.EError eError = TWS_Constants.EError.SUCCESS;

            // Interception takes the call currently delivered to the device numbered szTo and
            // brings it to this device, either with a pickup request or with a divert issued on
            // the other device.
            ClTrace.WriteLine("Called=[{0}], sync pickup on to=[{1}]", m_Device, szTo);

            // if is for me
            if (m_Device == szTo)
            {
                // A device cannot intercept its own call; that case returns ERROR_UNDEFINED_ANSWER
                // before any lookup or lock.
                return (TWS_Constants.EError.ERROR_UNDEFINED_ANSWER);
            }

            lock (this)
            {
                // The monitor finds the target by number, and the cast to Device throws if it
                // returns another device type; the catch below reports that as ERROR.
                try
                {
                    // Recherche du device a intercepter
                    Device interceptedDevice = (Device)m_genericApplication.m_genericMonitor.getDeviceByNumber(szTo);
                    // A missing device, or one with no connection from
                    // getQueueDeliveredConnection, falls through to the trace below and
                    // ERROR_NOCALLTOHOLD.
                    if (interceptedDevice != null)
                    {
                        CGenericConnection oConnection = interceptedDevice.getQueueDeliveredConnection();
                        if (oConnection != null)
                        {
                            ClTrace.WriteLine("InterceptCall, Called=[{0}]. Will call interceptConnection for connection=[{1}] on  Called=[{2}]", m_Device, oConnection.m_connectionId, interceptedDevice.m_Device);
                            // YEALINK_PHONEXT, INTERVOICE and BROADSOFT use a pickup request built
                            // by PickupCall. PickupCall takes lock(this) again, which is allowed
                            // because C# monitors are reentrant for the thread that already holds
                            // them.
                            if (m_pbxType == TWS_Constants.EPbxType.YEALINK_PHONEXT)
                            {
                                return (PickupCall(ref interceptedDevice, ref oConnection));
                            }
                            else
                            {
                                if (m_pbxType == TWS_Constants.EPbxType.INTERVOICE || m_pbxType == TWS_Constants.EPbxType.BROADSOFT)
                                {
                                    return (PickupCall(ref interceptedDevice, ref oConnection));
                                }
                                else
                                {
                                    // Other PBX types divert the call to this device. Unless this
                                    // device is a LOCATION, m_autoAnswerFrom is set first, and its
                                    // form depends on the PBX type and protocol.
                                    if (m_CDevice.Type != TWS_Constants.EDeviceType.LOCATION)
                                    {
                                        // ASTERISK and AVAYA store the intercepted device's
                                        // number; for example, intercepting 2002 stores "2002".
                                        // The other PBX types store the connection id, and under
                                        // CSTAP2 that is replaced with the hex string of the call
                                        // part of the intercepted device's CSTA connection id.
                                        if (m_pbxType == TWS_Constants.EPbxType.ASTERISK || m_pbxType == TWS_Constants.EPbxType.AVAYA)
                                        {
                                            m_autoAnswerFrom = szTo;
                                        }
                                        else
                                        {
                                            m_autoAnswerFrom = oConnection.m_connectionId;
                                            if (m_ProtocolSubType == TWS_Constants.EProcoleSubType.CSTAP2)
                                            {
                                                Object objConn = interceptedDevice.getCSTAConnectionID(oConnection.m_connectionId);
                                                m_autoAnswerFrom = ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)objConn).call().HexStringValue;
                                            }
                                        }
                                    }
                                    // The divert is issued on the intercepted device with this
                                    // device's number as destination, and its result is returned
                                    // directly.
                                    return (interceptedDevice.DivertCall(oConnection.m_connectionId, m_Device));
                                }
                            }
                        }
                    }
                    ClTrace.WriteLine("InterceptCall, cannot find Device to intercept =[{0}]", szTo);

                    eError = TWS_Constants.EError.ERROR_NOCALLTOHOLD;
                }
                catch (Exception e)
                {
                    CLogger.Error(e);
                    eError = TWS_Constants.EError.ERROR;
                }
            }

            return (eError);
        }

        /// <summary>
        /// Ropérer un appel.
        /// </summary>
        /// <param name="interceptedDevice">Telephone en communication.</param>
        /// <param name="connection">Connexion de l'appel à ropérer.</param>
        /// <returns>Review of the function.</returns>
        public TWS_Constants.EError PickupCall(ref Device interceptedDevice, ref CGenericConnection connection)
        {
            TWS_Constants.EError eError = TWS_Constants.EError.SUCCESS;

            // The CSTA connection id is looked up on the intercepted device because the call
            // belongs to it, while the protocol switch below uses this device's m_ProtocolSubType.
            // A missing connection or id returns ERROR_NOCALLTOHOLD.
            if (connection == null)
            {
                ClTrace.WriteLine("interceptConnection: connection is null. Called=[{0}]", m_Device);
                return (TWS_Constants.EError.ERROR_NOCALLTOHOLD);
            }
            Object objConn = interceptedDevice.getCSTAConnectionID(connection.m_connectionId);
            if (objConn == null)
            {
                ClTrace.WriteLine("interceptConnection: objConn is null. Called=[{0}] connectionId=[{1}]", m_Device, connection.m_connectionId);
                return (TWS_Constants.EError.ERROR_NOCALLTOHOLD);
            }
            lock (this)
            {
                try
                {
                    // Only the five listed subtypes send a pickup; any other subtype leaves eError
                    // at SUCCESS with nothing sent, and a cast that does not match ends in ERROR.
                    switch (m_ProtocolSubType)
                    {
                        case TWS_Constants.EProcoleSubType.CSTAP1:
                            eError = CSTAp1PickupCall((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)objConn);
                            break;
                        case TWS_Constants.EProcoleSubType.CSTAP2:
                            eError = CSTAp2PickupCall((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)objConn);
                            break;
                        case TWS_Constants.EProcoleSubType.CSTAP3:
                            eError = CSTAp3PickupCall((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)objConn);
                            break;
                        case TWS_Constants.EProcoleSubType.CSTAP3_XML_ED3:
                        case TWS_Constants.EProcoleSubType.CSTAP3_AASTRA:
                            eError = CSTAp3PickupCall((CSTAp3XMLEd3.Ed3.ConnectionID)objConn);
                            break;
                        case TWS_Constants.EProcoleSubType.CSTAP3_XML_ED4:
                            eError = CSTAp3PickupCall((CSTAp3XMLEd4.Ed4.ConnectionID)objConn);
                            break;
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e);
                    eError = TWS_Constants.EError.ERROR;
                }

                return (eError);
            }
        }

        /// <summary>
        /// Ropérer un appel en CSTA phase 1.
        /// </summary>
        /// <param name="connection">Connexion de l'appel à ropérer.</param>
        /// <returns>Review of the function.</returns>
        public TWS_Constants.EError CSTAp1PickupCall(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID connection)
        {
            TWS_Constants.EError eError = TWS_Constants.EError.SUCCESS;

            try
            {
                ClTrace.WriteLine("sending CSTAp1 PickupCall. Called=[{0}]", m_Device);

                // Phase 1 pickup is sent as a divertCall whose DivertInfo uses the pickup choice,
                // carrying the call to pick up and this device, by dialing number, as the
                // requesting device.
                CSTAp1V3.CSTA_divert_call.DivertCallArgument arg = new CSTAp1V3.CSTA_divert_call.DivertCallArgument();
                ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)((CSTAp1V3.CSTA_device_feature_types.DivertInfo)arg.DivertInfo).Pickup.CallToBePickedUp).SetValue(connection);
                ((CSTAp1V3.CSTA_device_identifiers.DeviceID)((CSTAp1V3.CSTA_device_feature_types.DivertInfo)arg.DivertInfo).Pickup.RequestingDevice).DialingNumber = m_Device;
                // Sent on the shared m_cstap1pdu under the provider lock with the opcode switched
                // to divertCall. Unlike the phase 1 hold, no request is registered and no response
                // is awaited, and m_currentAction becomes DIVERT_IN_PROGRESS even when the send
                // returns -1.
                lock (m_provider)
                {
                    ((CSTAp1V3.Remote_Operations_Information_Objects.Code)m_cstap1pdu.Invoke.Opcode).SetValue(CSTAp1V3.CSTA_divert_call.divertCall_object.operationCode);
                    m_cstap1pdu.Invoke.Argument = arg;
                    m_currentInvId = m_provider.SendPDU(m_cstap1pdu);
                    m_currentAction = TWS_Constants.EDeviceAction.DIVERT_IN_PROGRESS;
                    DevicePrintPdu(m_cstap1pdu, "sent");
                    if (m_currentInvId == -1)
                        DevicePrintPdu(m_cstap1pdu, "cannot be sent");
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                eError = TWS_Constants.EError.ERROR;
            }

            // SUCCESS here only means no exception was raised while building and sending the
            // request.
            return (eError);
        }
    }

}
