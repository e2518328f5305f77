/*
 * Sends call-transfer requests for a monitored device: a consultation transfer that joins an
 * active and a held connection, and a single-step transfer that moves one connection to a new
 * destination. The public SingleStepTransfer entry points find a generic connection, reject a
 * destination equal to this device or to the connection's first user, and look up the matching
 * CSTA connection ID. They then hand the work to a helper class for some PBX types, or pick a
 * protocol-specific builder from m_ProtocolSubType. Each builder fills a CSTA argument object and
 * sends it under a lock on m_provider through a transport chosen by PBX type, storing the returned
 * invoke id in m_currentInvId and the pending action in m_currentAction. Exceptions are logged
 * through CLogger and returned as EError.Fail rather than rethrown.
 */
using System;
using System.Text;
using TWS_Constants;
using TWS_Logger;
using TWS_Interfaces;
using Telvirex.TWS.GenericClass;

namespace Telvirex.TWS.Server
{
    namespace CTI
    {
        public partial class Device : CGenericDevice, IDevice, IGenericDevice
        {
            /// <summary>
            /// Builds a binary Phase III transfer argument from the active connection and an
            /// optional held one, then sends it through the shared m_cstap3pdu. The opcode,
            /// argument, send and the recorded invoke id and action are all set inside one lock on
            /// m_provider, so they stay together for every caller that locks the same provider. A
            /// failed send is only logged; the method returns EError.Fail only when an exception is
            /// thrown.
            /// </summary>
            public EError CSTAp3TransferCall(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID activeConnection, CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID heldConnection)
            {
                EError err = EError.Success;

                try
                {
                    ClTrace.WriteLine("CMonitor::CSTAp3TransferCall:: DN:'{0}'!", this.m_Device);

                    CSTAp3V3.CSTA_transfer_call.TransferCallArgument iPDUEventConnectionCleared = new CSTAp3V3.CSTA_transfer_call.TransferCallArgument();
                    iPDUEventConnectionCleared.ActiveCall.SetValue(activeConnection);
                    // When no held connection is given, the argument carries only the active call
                    // and HeldCall is left unset.
                    if (heldConnection != null)
                    {
                        iPDUEventConnectionCleared.HeldCall.SetValue(heldConnection);
                        iPDUEventConnectionCleared.ActiveCall.SetValue(activeConnection);
                    }

                    lock (this.m_provider)
                    {
                        m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_transfer_call.transferCall_object.operationCode);
                        m_cstap3pdu.Invoke.Argument = iPDUEventConnectionCleared;

                        // SendPDU returns the invoke id used to match the PBX response; -1 marks a
                        // failed send and is logged below as SendPduERROR, but err stays Success.
                        this.m_currentInvId = this.m_provider.SendPDU(this.m_cstap3pdu);
                        // The pending action is recorded right after the send, so response
                        // handling can tell this invoke id belongs to a transfer.
                        this.m_currentAction = EDeviceAction.EDeviceAction_Transfer;
                        DevicePrintPdu(this.m_cstap3pdu, "Send");
                        if (this.m_currentInvId == -1)
                        {
                            DevicePrintPdu(this.m_cstap3pdu, "SendPduERROR");
                        }

                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    err = EError.Fail;
                }

                return err;
            }

            /// <summary>
            /// XML Edition 3 version of the transfer. Before building the request it overwrites the
            /// device number inside the caller's ConnectionID objects with telURIToTel(), so the
            /// passed objects are changed as a side effect. Each DeviceID is cast to LocalDeviceID.
            /// Any other DeviceID type throws InvalidCastException, which the catch turns into
            /// EError.Fail before anything is sent.
            /// </summary>
            public EError CSTAp3TransferCall(CSTAp3XMLEd3.Ed3.ConnectionID activeConnection, CSTAp3XMLEd3.Ed3.ConnectionID heldConnection)
            {
                EError err = EError.Success;

                try
                {
                    ClTrace.WriteLine("CMonitor::CSTAp3TransferCall:: DN:'{0}'!", this.m_Device);

                    // The held connection's number is only rewritten when it is present. This
                    // matches the later null check that decides whether HeldCall is set at all.
                    CSTAp3XMLEd3.Ed3.TransferCall iPDUEventConnectionCleared = new CSTAp3XMLEd3.Ed3.TransferCall();
                    ((CSTAp3XMLEd3.Ed3.LocalDeviceID)activeConnection.Choice.Sequence.DeviceID).Number = telURIToTel();
                    if (heldConnection != null)
                        ((CSTAp3XMLEd3.Ed3.LocalDeviceID)heldConnection.Choice.Sequence.DeviceID).Number = telURIToTel();
                    iPDUEventConnectionCleared.ActiveCall.SetValue(activeConnection);
                    if (heldConnection != null)
                    {
                        iPDUEventConnectionCleared.HeldCall.SetValue(heldConnection);
                        iPDUEventConnectionCleared.ActiveCall.SetValue(activeConnection);
                    }

                    lock (this.m_provider)
                    {
                        // The transport depends on the PBX type. One type uses HTTP with the
                        // PBX-link credentials, five types use SIP INFO, and four use the raw XML
                        // Ed3 channel. Any PBX type not listed also falls back to SIP INFO, so a
                        // new PBX type gets SIP INFO unless a case is added here.
                        switch (this.m_pbxType)
                        {
                            case TWS_Constants.EPbxType.EPbxType_XMLEd3_AP_V20:
                                this.m_currentInvId = this.m_provider.SendHTTPPDU(this.m_Device, iPDUEventConnectionCleared, (this.m_provider as CProvider).m_pbxLink.Username, (this.m_provider as CProvider).m_pbxLink.Password);
                                break;
                            case TWS_Constants.EPbxType.EPbxType_HiPath_4000_V6:
                            case TWS_Constants.EPbxType.EPbxType_HiPath_4000_V7:
                            case TWS_Constants.EPbxType.EPbxType_Aastra:
                            case TWS_Constants.EPbxType.EPbxType_OpenScape:
                            case TWS_Constants.EPbxType.EPbxType_OpenScape_Voice_V9:
                                this.m_currentInvId = this.m_provider.SendSipInfoPDU(this.m_Device, iPDUEventConnectionCleared);
                                break;
                            case TWS_Constants.EPbxType.EPbxType_InfinITy:
                            case TWS_Constants.EPbxType.EPbxType_InfinITy_E10:
                            case TWS_Constants.EPbxType.EPbxType_InfinITy_E11:
                            case TWS_Constants.EPbxType.EPbxType_PSA_V_21:
                                this.m_currentInvId = this.m_provider.SendXmlEd3PDU(iPDUEventConnectionCleared);
                                break;
                            default:
                                this.m_currentInvId = this.m_provider.SendSipInfoPDU(this.m_Device, iPDUEventConnectionCleared);
                                break;
                        }
                        // Whichever transport was used, the invoke id it returned is checked
                        // against -1 in the same way. The action is recorded even when the send
                        // failed.
                        this.m_currentAction = EDeviceAction.EDeviceAction_Transfer;
                        DevicePrintPdu(iPDUEventConnectionCleared, "Send");
                        if (this.m_currentInvId == -1)
                        {
                            DevicePrintPdu(iPDUEventConnectionCleared, "SendPduERROR");
                        }

                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    err = EError.Fail;
                }

                return err;
            }

            /// <summary>
            /// XML Edition 4 version of the transfer. The device numbers in the passed connections
            /// are rewritten with telURIToTel() in the same way as in the Ed3 overload. Unlike the
            /// Ed3 overload, it does not switch on PBX type: every request goes out through
            /// SendXmlEd4PDU.
            /// </summary>
            public EError CSTAp3TransferCall(CSTAp3XMLEd4.Ed4.ConnectionID activeConnection, CSTAp3XMLEd4.Ed4.ConnectionID heldConnection)
            {
                EError err = EError.Success;

                try
                {
                    ClTrace.WriteLine("CMonitor::CSTAp3TransferCall:: DN:'{0}'!", this.m_Device);

                    CSTAp3XMLEd4.Ed4.TransferCall iPDUEventConnectionCleared = new CSTAp3XMLEd4.Ed4.TransferCall();
                    ((CSTAp3XMLEd4.Ed4.LocalDeviceID)activeConnection.Choice.Sequence.DeviceID).Number = telURIToTel();
                    if (heldConnection != null)
                        ((CSTAp3XMLEd4.Ed4.LocalDeviceID)heldConnection.Choice.Sequence.DeviceID).Number = telURIToTel();
                    iPDUEventConnectionCleared.ActiveCall.SetValue(activeConnection);
                    if (heldConnection != null)
                    {
                        iPDUEventConnectionCleared.HeldCall.SetValue(heldConnection);
                        iPDUEventConnectionCleared.ActiveCall.SetValue(activeConnection);
                    }

                    lock (this.m_provider)
                    {
                        this.m_currentInvId = this.m_provider.SendXmlEd4PDU(iPDUEventConnectionCleared);
                        this.m_currentAction = EDeviceAction.EDeviceAction_Transfer;
                        DevicePrintPdu(iPDUEventConnectionCleared, "Send");
                        if (this.m_currentInvId == -1)
                        {
                            DevicePrintPdu(iPDUEventConnectionCleared, "SendPduERROR");
                        }
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    err = EError.Fail;
                }

                return err;
            }

            /// <summary>
            /// Builds a SOAP envelope as plain text for devices reached over HTTP, instead of using
            /// a typed CSTA object. The device's HTTP address and version come from the provider,
            /// which must be a CProvider; the address decides whether the request can be made at
            /// all. If the address is null, empty or whitespace, nothing is sent and the method
            /// returns Fail_User_UserPbxLinkstateInvalid. After placeholder substitution, the
            /// envelope is either posted directly or forwarded to the user as a generic message
            /// event, depending on m_httpDirectRoot.
            /// </summary>
            public EError YlkTransferCall(CSTAp3XMLEd3.Ed3.ConnectionID activeConnection, CSTAp3XMLEd3.Ed3.ConnectionID heldConnection)
            {
                EError err = EError.Success;

                try
                {
                    ClTrace.WriteLine("CMonitor::CSTAp3TransferCall:: DN:'{0}'!", this.m_Device);

                    string myHTTPAddress = (this.m_provider as CProvider).getMyHTTPAddress(this.m_Device);
                    int nVersion = (this.m_provider as CProvider).getMyVersion(this.m_Device);

                    if (!string.IsNullOrWhiteSpace(myHTTPAddress))
                    {
                        string xmltransfercall;
                        // Devices that report a version below 71 take the first template; every
                        // other version takes the second.
                        if (nVersion < 71)
                        {
                            xmltransfercall =
                                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                                "<s:Header>" +
                                "<auth xmlns=\"Alcatel residential Service\">" +
                                "<username>_USERNAME_</username>" +
                                "<password>_PASSWORD_</password>" +
                                "</auth>" +
                                "__MESSAGE_ID__" +
                                "</s:Header>" +
                                "<s:Body xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                                "<TransferCall xmlns=\"http://www.ecma-international.org/standards/ecma-323/csta/ed3\">" +
                                "<activeCall>" +
                                "<deviceID>_DN_</deviceID>" +
                                "<callID>0000000000000000</callID>" +
                                "<deviceIDType>notKnown</deviceIDType>" +
                                "</activeCall>" +
                                "<heldCall>" +
                                "<deviceID>_DN_</deviceID>" +
                                "<callID>0000000000000000</callID>" +
                                "<deviceIDType>notKnown</deviceIDType>" +
                                "</heldCall>" +
                                "</TransferCall>" +
                                "</s:Body>" +
                                "</s:Envelope>";
                        }
                        else
                        {
                            xmltransfercall =
                                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                                "<s:Header>" +
                                "<auth xmlns=\"Alcatel residential Service\">" +
                                "<username>_USERNAME_</username>" +
                                "<password>_PASSWORD_</password>" +
                                "</auth>" +
                                "__MESSAGE_ID__" +
                                "</s:Header>" +
                                "<s:Body xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                                "<TransferCall xmlns=\"http://www.ecma-international.org/standards/ecma-323/csta/ed3\">" +
                                "<activeCall>" +
                                "<deviceID>_DN_</deviceID>" +
                                "<callID>0000000000000000</callID>" +
                                "<deviceIDType>notKnown</deviceIDType>" +
                                "</activeCall>" +
                                "<heldCall>" +
                                "<deviceID>_DN_</deviceID>" +
                                "<callID>0000000000000000</callID>" +
                                "<deviceIDType>notKnown</deviceIDType>" +
                                "</heldCall>" +
                                "</TransferCall>" +
                                "</s:Body>" +
                                "</s:Envelope>";
                        }

                        if ((this.m_provider as CProvider).m_httpDirectRoot)
                        {
                            xmltransfercall = System.Text.RegularExpressions.Regex.Replace(xmltransfercall, "^http://[^/@]*@", "http://");
                        }

                        // Three placeholder tokens, each decrypted at run time by CStringCipher,
                        // are replaced in turn with the PBX-link username, the PBX-link password
                        // and this device's HTTP address. string.Replace changes every occurrence
                        // of a token. A null replacement value removes the token instead of
                        // throwing.
                        xmltransfercall = xmltransfercall.Replace(CStringCipher.Decrypt("FE2E4BB17CB77F80D049F354B5DE5630"), (this.m_provider as CProvider).m_pbxLink.Username);
                        xmltransfercall = xmltransfercall.Replace(CStringCipher.Decrypt("ABC7B82E45B763DE03FE383C40D5F6E2"), (this.m_provider as CProvider).m_pbxLink.Password);
                        xmltransfercall = xmltransfercall.Replace(CStringCipher.Decrypt("1BC0B41978259800A29FAE6AE096B295"), myHTTPAddress);

                        string s = xmltransfercall;
                        // In direct mode the envelope is posted to the device over HTTP by the
                        // provider, under the same provider lock as the other senders. The invoke
                        // id returned by SendHTTPPDU is not stored in m_currentInvId.
                        if ((this.m_provider as CProvider).m_httpDirectRoot)
                        {
                            lock (this.m_provider)
                            {
                                this.m_provider.SendHTTPPDU(this.m_Device, s, (this.m_provider as CProvider).m_pbxLink.Username, (this.m_provider as CProvider).m_pbxLink.Password);
                                this.m_currentAction = EDeviceAction.EDeviceAction_MakeCall;
                                string password = (this.m_provider as CProvider).m_pbxLink.Password;
                                // The trace copy masks every occurrence of the password with
                                // asterisks. When the password is null or empty the text is logged
                                // as it is, because replacing an empty string would throw.
                                DevicePrintPdu(string.IsNullOrEmpty(password) ? xmltransfercall : xmltransfercall.Replace(password, "********"), "Send");
                            }
                        }
                        else
                        {
                            // Outside direct mode nothing goes to the PBX: the filled envelope is
                            // wrapped in a generic message event, with a decrypted type and name,
                            // and sent to the user identified by m_UserGuid. The empty second
                            // argument to sendGenericEvent is passed as shown.
                            CGenericMessageEvent textMessageEvent = new CGenericMessageEvent(CStringCipher.Decrypt("76B472D4172B9D6C16CB43A37F136FE277C12123A8ABA7091F7F104380A13B64"), CStringCipher.Decrypt("92E2F9B18667EE75B5618C312C5D17C2"), s);
                            this.sendGenericEvent(this.m_UserGuid, "", textMessageEvent);
                        }
                    }
                    else
                    {
                        // A missing HTTP address is reported as an invalid PBX link state for the
                        // user, not as a general failure.
                        err = EError.Fail_User_UserPbxLinkstateInvalid;
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    err = EError.Fail;
                }

                return err;
            }

            /// <summary>
            /// Only checks that the device has a non-blank HTTP address from the provider. If it
            /// does, it sends the user a generic message event with the same decrypted type and
            /// name as the forwarding path in YlkTransferCall, with an empty string as its text. If
            /// the address is blank it returns Fail_User_UserPbxLinkstateInvalid; exceptions become
            /// EError.Fail.
            /// </summary>
            public EError AastraPhoneTransferCall(CSTAp3XMLEd3.Ed3.ConnectionID activeConnection, CSTAp3XMLEd3.Ed3.ConnectionID heldConnection)
            {
                EError err = EError.Success;

                try
                {
                    ClTrace.WriteLine("CMonitor::AastraPhoneTransferCall:: DN:'{0}'!", this.m_Device);
            
                    string myHTTPAddress = (this.m_provider as CProvider).getMyHTTPAddress(this.m_Device);
                    int nVersion = (this.m_provider as CProvider).getMyVersion(this.m_Device);

                    if (!string.IsNullOrWhiteSpace(myHTTPAddress))
                    {
                        string xmltransfer = "";
                        CGenericMessageEvent textMessageEvent = new CGenericMessageEvent(CStringCipher.Decrypt("76B472D4172B9D6C16CB43A37F136FE277C12123A8ABA7091F7F104380A13B64"), CStringCipher.Decrypt("92E2F9B18667EE75B5618C312C5D17C2"), xmltransfer);
                        this.sendGenericEvent(this.m_UserGuid, "", textMessageEvent);
                    }
                    else
                    {
                        err = EError.Fail_User_UserPbxLinkstateInvalid;
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    err = EError.Fail;
                }

                return err;
            }

            /// <summary>
            /// Follows the same steps as AastraPhoneTransferCall. It requires a non-blank HTTP
            /// address for the device, then sends the user a generic message event whose text is an
            /// empty string. A blank address gives Fail_User_UserPbxLinkstateInvalid.
            /// </summary>
            public EError AndroidTransferCall(CSTAp3XMLEd3.Ed3.ConnectionID activeConnection, CSTAp3XMLEd3.Ed3.ConnectionID heldConnection)
            {
                EError err = EError.Success;

                try
                {
                    ClTrace.WriteLine("CMonitor::AndroidTransferCall:: DN:'{0}'!", this.m_Device);
            
                    string myHTTPAddress = (this.m_provider as CProvider).getMyHTTPAddress(this.m_Device);
                    int nVersion = (this.m_provider as CProvider).getMyVersion(this.m_Device);

                    if (!string.IsNullOrWhiteSpace(myHTTPAddress))
                    {
                        string xmltransfer = "";
                        CGenericMessageEvent textMessageEvent = new CGenericMessageEvent(CStringCipher.Decrypt("76B472D4172B9D6C16CB43A37F136FE277C12123A8ABA7091F7F104380A13B64"), CStringCipher.Decrypt("92E2F9B18667EE75B5618C312C5D17C2"), xmltransfer);
                        this.sendGenericEvent(this.m_UserGuid, "", textMessageEvent);
                    }
                    else
                    {
                        err = EError.Fail_User_UserPbxLinkstateInvalid;
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    err = EError.Fail;
                }

                return err;
            }

            /// <summary>
            /// Picks the last active generic connection for the call identified by szCco and passes
            /// it on. If none is found, the null connection reaches the ref overload, which returns
            /// Fail_NoActiveCall after its own device-number check.
            /// </summary>
            public override EError SingleStepTransfer(string szCco, string szTo)
            {
                ClTrace.WriteLine("CMonitor::SingleStepTransfer(Cco):: DN:'{0}' To:'{1}'!", this.m_Device, szTo);

                CGenericConnection connection = getLastActiveGenericConnection(szCco);
                return SingleStepTransfer(ref connection, szTo);
            }

            /// <summary>
            /// Uses the device's current active connection. When there is none it returns
            /// Fail_NoActiveCall directly, without calling the ref overload or writing the trace
            /// line.
            /// </summary>
            public override EError SingleStepTransferActive(string szTo)
            {
                CGenericConnection connection = this.getGenericActiveConnection();
                if (connection != null)
                {
                    ClTrace.WriteLine("CMonitor::SingleStepTransfer(Local):: DN:'{0}' Connection:'{1}' To:'{2}'!", this.m_Device, connection.m_connectionId, szTo);
                    return SingleStepTransfer(ref connection, szTo);
                }

                return EError.Fail_NoActiveCall;
            }

            /// <summary>
            /// Main single-step transfer path, shared by both public overloads. The checks run in a
            /// fixed order, and the first match wins. A destination equal to m_Device returns
            /// Fail_UserIdentical, even before the connection is checked; for example, device
            /// "2001" transferring to "2001". A null connection, or one with no CSTA connection ID,
            /// returns Fail_NoActiveCall. A destination equal to the raw number of the connection's
            /// first user returns Fail_UserIdentical. After the checks, the work goes to a helper
            /// class or to a protocol builder.
            /// </summary>
            public EError SingleStepTransfer(ref CGenericConnection connection, string szTo)
            {
                EError err = EError.Success;

                if (this.m_Device == szTo)
                {
                    return EError.Fail_UserIdentical;
                }

                if (connection == null)
                {
                    ClTrace.WriteLine("CMonitor::SingleStepTransfer:: DN:'{0}' NO ACTIVE CALL!", this.m_Device);
                    return EError.Fail_NoActiveCall;
                }
                // Entry 0 of m_Users is compared with szTo by exact string equality, so the same
                // number written differently (for example with a prefix) passes this check.
                if (connection.m_Users[0] != null && connection.m_Users[0].m_rawUserNumber == szTo)
                {
                    return EError.Fail_UserIdentical;
                }

                // getCSTAConnectionID returns an untyped object. Its actual type must match the
                // ConnectionID type cast for the current protocol subtype further down.
                object iid = getCSTAConnectionID(connection.m_connectionId);
                if (iid == null)
                {
                    ClTrace.WriteLine("CMonitor::SingleStepTransfer:: DN:'{0}' Connection:'{1}' ConnectionID is null!", this.m_Device, connection.m_connectionId);
                    return EError.Fail_NoActiveCall;
                }

                // For these three PBX types the transfer is carried out by CSingleStepTransfer,
                // which gets only the device and the destination, not the connection. Its
                // exceptions are caught and returned as Fail; otherwise err stays Success.
                if (this.m_pbxType == TWS_Constants.EPbxType.EPbxType_Alcatel4400 ||
                    this.m_pbxType == TWS_Constants.EPbxType.EPbxType_ECLIPSE ||
                    this.m_pbxType == TWS_Constants.EPbxType.EPbxType_INNOVAPHONE)
                {
                    try
                    {
                        ClTrace.WriteLine("CMonitor::SingleStepTransfer:: DN:'{0}' doing the transferCall myself (custom code) !", this.m_Device);

                        CSingleStepTransfer sst = new CSingleStepTransfer(this, szTo);
                        sst.MakeSingleStepTransfer();
                    }
                    catch (Exception e)
                    {
                        CLogger.Error(e, true);
                        err = EError.Fail;
                    }
                }
                else
                    if (this.m_pbxType == TWS_Constants.EPbxType.EPbxType_CISCO_MCC ||
                        this.m_pbxType == TWS_Constants.EPbxType.EPbxType_CISCO_UNIFIED)
                    {
                        // For the two PBX types tested just above, CSingleStepTransfer2 also
                        // receives the connection. This branch has no try/catch, so its exceptions
                        // reach the caller. Afterwards the device records a consultation call as
                        // its current action, not a single-step transfer.
                        ClTrace.WriteLine("CMonitor::SingleStepTransfer:: DN:'{0}' doing the transferCall myself (custom code) !", this.m_Device);

                        CSingleStepTransfer2 sst = new CSingleStepTransfer2(this, connection, szTo);
                        sst.MakeSingleStepTransfer();
                        this.m_currentAction = EDeviceAction.EDeviceAction_ConsultationCall;
                    }
                    else
                    {
                        // The device is locked for the whole dispatch. The builders below lock
                        // m_provider inside this, so the locks are taken in the order device, then
                        // provider. Each case casts iid to the ConnectionID type of its protocol;
                        // a mismatch throws InvalidCastException, which is caught and returned as
                        // Fail. A subtype with no case sends nothing and leaves err as Success.
                        lock (this)
                        {
                            try
                            {
                                switch (this.m_ProtocolSubType)
                                {
                                    case EProcoleSubType.EProcoleSubType_CSTA_Phase_I_V3:
                                        err = CSTAp1SingleStepTransfer((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)iid, szTo);
                                        break;
                                    case EProcoleSubType.EProcoleSubType_CSTA_Phase_II_V3:
                                        err = CSTAp2SingleStepTransfer((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)iid, szTo);
                                        break;
                                    case EProcoleSubType.EProcoleSubType_CSTA_Phase_III_V3:
                                        err = CSTAp3SingleStepTransfer((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)iid, szTo);
                                        break;
                                    case EProcoleSubType.EProcoleSubType_CSTA_Phase_III_V3_XML:
                                    // The plain XML and DYNIC subtypes share the Ed3 builder and
                                    // its PBX-type transport switch.
                                    case EProcoleSubType.EProcoleSubType_CSTA_Phase_III_V3_DYNIC:
                                        err = CSTAp3SingleStepTransfer((CSTAp3XMLEd3.Ed3.ConnectionID)iid, szTo);
                                        break;
                                    case EProcoleSubType.EProcoleSubType_CSTA_Phase_III_V3_XMLEd4:
                                        err = CSTAp3SingleStepTransfer((CSTAp3XMLEd4.Ed4.ConnectionID)iid, szTo);
                                        break;
                                    case EProcoleSubType.EProcoleSubType_CSTA_Phase_III_V3_YLK:
                                        err = YlkSingleStepTransfer((CSTAp3XMLEd3.Ed3.ConnectionID)iid, szTo);
                                        break;
                                    case EProcoleSubType.EProcoleSubType_CSTA_Phase_III_V3_AASTRAPHONE:
                                        err = AastraPhoneSingleStepTransfer((CSTAp3XMLEd3.Ed3.ConnectionID)iid, szTo);
                                        break;
                                    case EProcoleSubType.EProcoleSubType_CSTA_Phase_III_V3_ANDROID:
                                        err = AndroidSingleStepTransfer((CSTAp3XMLEd3.Ed3.ConnectionID)iid, szTo);
                                        break;
                                }
                            }
                            catch (Exception e)
                            {
                                CLogger.Error(e, true);
                                err = EError.Fail;
                            }
                        }
                    }

                return err;
            }

            public EError CSTAp1SingleStepTransfer(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID connection, string szTo)
            {
                ClTrace.WriteLine("CMonitor::CSTAp1SingleStepTransfer:: DN:'{0}' NOT AVAILABLE YET!", this.m_Device);
                return EError.Fail_NotAvailableYet_PressX;
            }

            /// <summary>
            /// Builds a Phase II single-step transfer argument. The destination is placed unchanged
            /// in DeviceToTransferTo.DialingNumber. This is the only builder here that attaches
            /// correlator data: it is taken from the generic connection that matches the CSTA
            /// connection and encoded as UTF-8 bytes. The argument is sent through the shared
            /// m_cstap2pdu inside the provider lock, and the invoke id and the
            /// SingleStepTransferCall action are recorded.
            /// </summary>
            public EError CSTAp2SingleStepTransfer(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID connection, string szTo)
            {
                EError err = EError.Success;

                try
                {
                    ClTrace.WriteLine("CMonitor::CSTAp2SingleStepTransfer:: DN:'{0}' To '{1}'!", this.m_Device, szTo);

                    CSTAp2V3.CSTA_single_step_transfer.SingleStepTransArgument iPDUEventBridged = new CSTAp2V3.CSTA_single_step_transfer.SingleStepTransArgument();
                    iPDUEventBridged.ActiveCall.SetValue(connection);
                    iPDUEventBridged.DeviceToTransferTo.DialingNumber = szTo;
                    CGenericConnection genericConnection = this.getConnection(connection);
                    iPDUEventBridged.CorrelatorData = Encoding.UTF8.GetBytes(getCorrelatorData(ref genericConnection));

                    lock (this.m_provider)
                    {

                        m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_single_step_transfer.singleStepTrans_object.operationCode);
                        m_cstap2pdu.Invoke.Argument = iPDUEventBridged;

                        this.m_currentInvId = this.m_provider.SendPDU(m_cstap2pdu);
                        this.m_currentAction = EDeviceAction.EDeviceAction_SingleStepTransferCall;
                        DevicePrintPdu(m_cstap2pdu, "Send");
                        // As in the other binary senders, -1 is only traced, and the method still
                        // returns Success.
                        if (this.m_currentInvId == -1)
                        {
                            DevicePrintPdu(m_cstap2pdu, "SendPduERROR");
                        }

                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    err = EError.Fail;
                }

                return err;
            }

            /// <summary>
            /// Builds a binary Phase III single-step transfer argument. The destination is placed
            /// unchanged in TransferredTo.DeviceIdentifier.DialingNumber, with no correlator data.
            /// The argument is sent through the shared m_cstap3pdu inside the provider lock, the
            /// same way as CSTAp3TransferCall.
            /// </summary>
            public EError CSTAp3SingleStepTransfer(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID connection, string szTo)
            {
                EError err = EError.Success;

                try
                {
                    ClTrace.WriteLine("CMonitor::CSTAp3SingleStepTransfer:: DN:'{0}' To '{1}'!", this.m_Device, szTo);

                    CSTAp3V3.CSTA_single_step_transfer.SingleStepTransArgument iPDUEventBridged = new CSTAp3V3.CSTA_single_step_transfer.SingleStepTransArgument();
                    iPDUEventBridged.ActiveCall.SetValue(connection);
                    iPDUEventBridged.TransferredTo.DeviceIdentifier.DialingNumber = szTo;

                    lock (this.m_provider)
                    {
                        m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_single_step_transfer.singleStepTrans_object.operationCode);
                        m_cstap3pdu.Invoke.Argument = iPDUEventBridged;

                        this.m_currentInvId = this.m_provider.SendPDU(m_cstap3pdu);
                        this.m_currentAction = EDeviceAction.EDeviceAction_SingleStepTransferCall;
                        DevicePrintPdu(m_cstap3pdu, "Send");
                        if (this.m_currentInvId == -1)
                        {
                            DevicePrintPdu(m_cstap3pdu, "SendPduERROR");
                        }
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    err = EError.Fail;
                }

                return err;
            }

            /// <summary>
            /// XML Ed3 single-step transfer. The device number in the caller's connection is
            /// rewritten with telURIToTel(), changing the passed object. The destination is
            /// converted with telURIToDialString before it is placed in TransferredTo. The request
            /// then goes through the same PBX-type transport switch as the Ed3 transfer: HTTP for
            /// one type, the XML Ed3 channel for four, and SIP INFO for the others, including
            /// unlisted types.
            /// </summary>
            public EError CSTAp3SingleStepTransfer(CSTAp3XMLEd3.Ed3.ConnectionID connection, string szTo)
            {
                EError err = EError.Success;

                try
                {
                    ClTrace.WriteLine("CMonitor::CSTAp3SingleStepTransfer:: DN:'{0}' To '{1}'!", this.m_Device, szTo);

                    CSTAp3XMLEd3.Ed3.SingleStepTransferCall iPDUEventBridged = new CSTAp3XMLEd3.Ed3.SingleStepTransferCall();
                    ((CSTAp3XMLEd3.Ed3.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = telURIToTel();
                    iPDUEventBridged.ActiveCall.SetValue(connection);
                    iPDUEventBridged.TransferredTo.Number = telURIToDialString(szTo);

                    lock (this.m_provider)
                    {
                        // The HTTP case passes the PBX-link username and password on every send.
                        // The other cases rely only on the device number or the provider
                        // connection.
                        switch (this.m_pbxType)
                        {
                            case TWS_Constants.EPbxType.EPbxType_XMLEd3_AP_V20:
                                this.m_currentInvId = this.m_provider.SendHTTPPDU(this.m_Device, iPDUEventBridged, (this.m_provider as CProvider).m_pbxLink.Username, (this.m_provider as CProvider).m_pbxLink.Password);
                                break;
                            case TWS_Constants.EPbxType.EPbxType_HiPath_4000_V6:
                            case TWS_Constants.EPbxType.EPbxType_HiPath_4000_V7:
                            case TWS_Constants.EPbxType.EPbxType_Aastra:
                            case TWS_Constants.EPbxType.EPbxType_OpenScape:
                            case TWS_Constants.EPbxType.EPbxType_OpenScape_Voice_V9:
                                this.m_currentInvId = this.m_provider.SendSipInfoPDU(this.m_Device, iPDUEventBridged);
                                break;
                            case TWS_Constants.EPbxType.EPbxType_InfinITy:
                            case TWS_Constants.EPbxType.EPbxType_InfinITy_E10:
                            case TWS_Constants.EPbxType.EPbxType_InfinITy_E11:
                            case TWS_Constants.EPbxType.EPbxType_PSA_V_21:
                                this.m_currentInvId = this.m_provider.SendXmlEd3PDU(iPDUEventBridged);
                                break;
                            default:
                                this.m_currentInvId = this.m_provider.SendSipInfoPDU(this.m_Device, iPDUEventBridged);
                                break;
                        }
                        this.m_currentAction = EDeviceAction.EDeviceAction_SingleStepTransferCall;
                        DevicePrintPdu(iPDUEventBridged, "Send");
                        if (this.m_currentInvId == -1)
                        {
                            DevicePrintPdu(iPDUEventBridged, "SendPduERROR");
                        }
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    err = EError.Fail;
                }

                return err;
            }

            /// <summary>
            /// XML Ed4 single-step transfer. Its connection and destination are prepared in the
            /// same way as in the Ed3 overload. It always sends through SendSipInfoPDU, with no
            /// PBX-type switch, whereas the Ed4 transfer overload uses SendXmlEd4PDU.
            /// </summary>
            public EError CSTAp3SingleStepTransfer(CSTAp3XMLEd4.Ed4.ConnectionID connection, string szTo)
            {
                EError err = EError.Success;

                try
                {
                    ClTrace.WriteLine("CMonitor::CSTAp3SingleStepTransfer:: DN:'{0}' To '{1}'!", this.m_Device, szTo);

                    CSTAp3XMLEd4.Ed4.SingleStepTransferCall iPDUEventBridged = new CSTAp3XMLEd4.Ed4.SingleStepTransferCall();
                    ((CSTAp3XMLEd4.Ed4.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = telURIToTel();
                    iPDUEventBridged.ActiveCall.SetValue(connection);
                    iPDUEventBridged.TransferredTo.Number = telURIToDialString(szTo);

                    lock (this.m_provider)
                    {
                        // The invoke id from the SIP INFO send is stored, and -1 is logged as
                        // SendPduERROR while the result stays Success.
                        this.m_currentInvId = this.m_provider.SendSipInfoPDU(this.m_Device, iPDUEventBridged);
                        this.m_currentAction = EDeviceAction.EDeviceAction_SingleStepTransferCall;
                        DevicePrintPdu(iPDUEventBridged, "Send");
                        if (this.m_currentInvId == -1)
                        {
                            DevicePrintPdu(iPDUEventBridged, "SendPduERROR");
                        }
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    err = EError.Fail;
                }

                return err;
            }
        }
    }
}
