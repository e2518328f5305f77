/*
 * Sets up a CSTA provider from its PBX link and sends CSTA PDUs to the PBX. The constructor builds
 * one encoder per CSTA phase and XML edition, plus the SIP parser, and picks a protocol sub-type
 * from the PBX type. SendPDU(Object) matches the runtime type of a ROS or ACSE object, BER-encodes
 * it with the matching encoder and passes the bytes to SendPDU(byte[]). Invoke ids come from the
 * shared counter m_InvokeID. For PBX_PMA, the bytes go into a locked queue that a background
 * thread drains at a paced rate, and all other PBX types send at once through SendPDUToPbx.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;
using System.Text;
using System.Threading;
using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;


using TWS_Constants;


using TWS_Logger;
using TWS_Context;
using Telvirex.TWS.GenericClass;


using TWS_Database;

using Unigone.SipAPI.Sip;
using Unigone.SipAPI.Sip.Header;
using Unigone.SipAPI.Sip.Parser;
using Unigone.SipAPI.Sdp;






namespace Telvirex.TWS.Server.CTI
{
    public partial class CProvider : CGenericProvider
    {

        /// <summary>
        /// Constructeur 
        /// </summary>
        /// <param name="id">Identifiant unique du provider</param>
        /// <param name="pbxLink">Liaison vers les parametres IVR</param>
        /// <param name="domain">Domaine IVR associe</param>
        public CProvider(string id, CPbxLink pbxLink, CDomain domain)
            : base(id, pbxLink, domain)
        {
            // Any exception during construction is logged and swallowed, so fields assigned after
            // the failing step stay unset and the provider is still returned.
            try
            {
                nReqSend = 0;

                //Encodeur CSTAp2
                Random r = new Random();

                // Random.Next excludes its upper bound, so the first invoke id falls in 1..9999.
                m_InvokeID = r.Next(1, 10000);

                // Each CSTA phase has its own BER encoder instance, and the send methods pick one
                // by the runtime type of the PDU object they are given.
                m_berEnc = CSTAp2V3.CSTAp2Factory.CreateEncoder();
                m_berEnc1 = CSTAp1V3.CSTAp1Factory.CreateEncoder();

                m_berEncCstap3 = CSTAp3V3.CSTAp3Factory.CreateEncoder() as BerEncoder;

                // This ED4 XER encoder gets UTF-8 output and component-value comments, and the
                // switch below may also give it a csta namespace override and an XML declaration.
                m_ExtendedXerEncCstap3XmlEd4 = CSTAp3XMLEd4.CSTAp3XMLEd4Factory.CreateEncoder() as ExtendedXerEncoder;
                m_ExtendedXerEncCstap3XmlEd4.EncodeUnicodeStringsInUtf8 = false;
                m_ExtendedXerEncCstap3XmlEd4.IsEncodingCommentInComponentVal = true;
                m_ExtendedXerEncCstap3XmlEd4.Encoding = System.Text.Encoding.UTF8;

                // This second ED4 instance has only its output encoding set, so every other flag
                // keeps the library default.
                m_ExtendedXerEncCstap3XmlEd4Qsig = CSTAp3XMLEd4.CSTAp3XMLEd4Factory.CreateEncoder() as ExtendedXerEncoder;
                m_ExtendedXerEncCstap3XmlEd4Qsig.Encoding = System.Text.Encoding.UTF8;

                m_ExtendedXerEncCstap3XmlEd5 = CSTAp3XMLEd5.CSTAp3XMLEd5Factory.CreateEncoder() as ExtendedXerEncoder;
                m_ExtendedXerEncCstap3XmlEd5.EncodeUnicodeStringsInUtf8 = false;
                m_ExtendedXerEncCstap3XmlEd5.IsEncodingCommentInComponentVal = true;
                m_ExtendedXerEncCstap3XmlEd5.Encoding = System.Text.Encoding.UTF8;


                m_SipDialogList = new SortedList<string, CSipCSTADialog>();
                dictDialogList = new ConcurrentDictionary<string, CSipCSTADialog>();


                //SIP Parser
                m_sipParser = new SIPParser();
                // Both the parser's working buffer and its input buffer are sized at 16384.
                m_sipParser.setBufferCapacity(16384);
                m_sipParser.setInputBufferCapacity(16384);


                // SIP stack tracing is off unless the STACK_SIP_TRACE parameter is present and
                // true.
                bStackSipTrace = CContext.Controllers.Parameters.GetValue<bool>("STACK_SIP_TRACE", false);
                if (bStackSipTrace)
                {
                    sipExceptionTrace = new CParserExceptionTrace(m_szId, bStackSipTrace);
                    sipParserTrace = new CParserTrace(m_szId, bStackSipTrace);

                    m_sipParser.setExceptionListener(sipExceptionTrace);
                    m_sipParser.setExceptionListener(sipParserTrace);
                }


                m_pbxType = pbxLink.PbxType;
                m_sipDomain = pbxLink.PbxDomain;
                // The protocol type is always CSTAP2 here, whatever the PBX type; only the
                // sub-type set below differs.
                m_ProtocolType = EProtocol.CSTAP2;



                // A PBX type with no case here leaves m_ProtocolSubType unchanged.
                switch (m_pbxType)
                {
                    case EPbxType.PBX_ALCATELOXE_CSTAV2:
                    case EPbxType.PBX_ECLIPSE_CSTAV2:
                    case EPbxType.PBX_FASTFORWARD_CSTAV2:
                    case EPbxType.EPbxType_Ericsson:
                        m_ProtocolSubType = EProcoleSubType.CSTAV2;
                        break;

                    case EPbxType.PBX_AVAYAAES_CSTAV3:
                    case EPbxType.PBX_PMA:
                    case EPbxType.PBX_MITEL_CSTAV1V3:
                        m_ProtocolSubType = EProcoleSubType.CSTAV4;
                        break;

                    // PBX_ALCATELOXO_CSTAV3 maps to the CSTAV2 sub-type, not to CSTAV4.
                    case EPbxType.PBX_ALCATELOXO_CSTAV3:
                        m_ProtocolSubType = EProcoleSubType.CSTAV2;
                        break;

                    case EPbxType.PBX_ECLIPSE_RACINE:
                    case EPbxType.PBX_FASTFORWARD_RACINE:
                        m_ProtocolSubType = EProcoleSubType.CSTAV2;
                        break;

                    case EPbxType.PBX_POXYCUBE:
                    case EPbxType.PBX_QEK:
                    case EPbxType.PBX_CISCOUNITYCM:
                    case EPbxType.PBX_AASTRA:
                    case EPbxType.BROADSOFT:
                    case EPbxType.EPbxType_INNOVAPHONE:
                    case EPbxType.EPbxType_CISCO_MCC:
                        m_ProtocolSubType = EProcoleSubType.CSTAV8;
                        break;

                    //Parser CSTAp3 new WS
                    case EPbxType.PBX_BCM:
                        m_ProtocolSubType = EProcoleSubType.CSTAV8;
                        // With default values encoded, the first CSTAp3 PDUs carry them; SendPDU
                        // turns the flag off after it sends a CSTAp3 ACSE apdu for this PBX, and
                        // ROS PDUs encoded after that leave defaults out.
                        m_berEncCstap3.IsEncodingDefaultValues = true;
                        break;

                    //new WS CSTA ecma323 - p3 XML ed4
                    case EPbxType.PBX_MITELFORTISWS:
                        m_ProtocolSubType = EProcoleSubType.CSTAECMAWSED4;
                        // The ED4 encoder keeps its own schema but writes the csta prefix with the
                        // ED3 namespace URI, and it starts each document with an XML declaration.
                        m_ExtendedXerEncCstap3XmlEd4.AddOverriddenNamespaceUri("csta", "http://www.ecma-international.org/standards/ecma-323/csta/ed3");
                        m_ExtendedXerEncCstap3XmlEd4.IsEncodingXMLDeclaration = true;
                        break;

                    case EPbxType.PBX_TELINTE:
                    case EPbxType.eCSTAXmlTSAPI:
                    case EPbxType.UA_CSTA:
                        m_ProtocolSubType = EProcoleSubType.CSTAECMAWS;
                        break;


                    //new WS CSTA ecma323 - p3 XML ed3
                    case EPbxType.PBX_INNOVAIVE:
                        m_ProtocolSubType = EProcoleSubType.CSTAECMAWS;

                        m_ExtendedXerEncCstap3XmlEd4.AddOverriddenNamespaceUri("csta", "http://www.ecma-international.org/standards/ecma-323/csta/ed3");
                        break;


                    //new WS CSTA ecma323 - p3 XML ed3
                    case EPbxType.PBX_TELVIREX:
                        m_ProtocolSubType = EProcoleSubType.CSTAECMAWS;

                        // Only this case, PBX_YAY and PBX_INNOVAIVE_NO_XML create the ED3 encoder
                        // and decoder; for every other PBX type these two fields are never
                        // assigned here.
                        m_ExtendedXerEncCstap3XmlEd3 = CSTAp3XMLEd3.CSTAp3XMLEd3Factory.CreateEncoder() as ExtendedXerEncoder;
                        m_ExtendedXerDecCstap3XmlEd3 = CSTAp3XMLEd3.CSTAp3XMLEd3Factory.CreateDecoder() as ExtendedXerDecoder;
                        m_ExtendedXerEncCstap3XmlEd3.IsEncodingXMLDeclaration = true;

                        m_ExtendedXerEncCstap3XmlEd4.AddOverriddenNamespaceUri("csta", "http://www.ecma-international.org/standards/ecma-323/csta/ed3");
                        m_ExtendedXerEncCstap3XmlEd4.IsEncodingXMLDeclaration = true;
                        break;

                    //new WS CSTA ecma323 - p3 XML ed3
                    case EPbxType.PBX_YAY:
                        m_ProtocolSubType = EProcoleSubType.CSTAECMAWS;

                        m_ExtendedXerEncCstap3XmlEd3 = CSTAp3XMLEd3.CSTAp3XMLEd3Factory.CreateEncoder() as ExtendedXerEncoder;
                        m_ExtendedXerDecCstap3XmlEd3 = CSTAp3XMLEd3.CSTAp3XMLEd3Factory.CreateDecoder() as ExtendedXerDecoder;
                        m_ExtendedXerEncCstap3XmlEd3.IsEncodingXMLDeclaration = true;

                        m_ExtendedXerEncCstap3XmlEd4.AddOverriddenNamespaceUri("csta", "http://www.ecma-international.org/standards/ecma-323/csta/ed3");
                        m_ExtendedXerEncCstap3XmlEd4.IsEncodingXMLDeclaration = true;
                        break;


                    //new WS CSTA ecma323 - p3 XML ed3
                    case EPbxType.PBX_INNOVAIVE_NO_XML:
                        m_ProtocolSubType = EProcoleSubType.CSTAECMAWS;

                        m_ExtendedXerEncCstap3XmlEd3 = CSTAp3XMLEd3.CSTAp3XMLEd3Factory.CreateEncoder() as ExtendedXerEncoder;
                        m_ExtendedXerDecCstap3XmlEd3 = CSTAp3XMLEd3.CSTAp3XMLEd3Factory.CreateDecoder() as ExtendedXerDecoder;
                        m_ExtendedXerEncCstap3XmlEd3.IsEncodingXMLDeclaration = true;

                        m_ExtendedXerEncCstap3XmlEd4.AddOverriddenNamespaceUri("csta", "http://www.ecma-international.org/standards/ecma-323/csta/ed3");
                        m_ExtendedXerEncCstap3XmlEd4.IsEncodingXMLDeclaration = true;

                        // PBX_INNOVAIVE_NO_XML is the only case that turns on the XML declaration
                        // for the ED5 encoder.
                        m_ExtendedXerEncCstap3XmlEd5.IsEncodingXMLDeclaration = true;

                        break;

                    //new WS CSTA ecma323 - p3 XML ed4 UK
                    case EPbxType.PBX_UNIIP_UK:
                    case EPbxType.PBX_SAMCO_UK:
                    case EPbxType.PBX_FREESWITCH:
                        m_ProtocolSubType = EProcoleSubType.CSTAECMAWS;
                        break;

                    // PBX_ETERNET is the only type mapped to the CSTAP1 sub-type.
                    case EPbxType.PBX_ETERNET:
                        m_ProtocolSubType = EProcoleSubType.CSTAP1;
                        break;

                }

                // The pacing queues, the wake-up event and the worker thread exist only for
                // PBX_PMA, and SendPDU(byte[]) routes to the queue only for that type.
                if (EPbxType.PBX_PMA == m_pbxType)
                {
                    intTest = 250;
                    threadSendPduEvt = new System.Threading.AutoResetEvent(false);
                    requestQueue = new System.Collections.Queue();
                    requestProviderQueue = new System.Collections.Queue();


                    // For PBX_PMA the parameter key becomes "PBX_PMA_IDMINIMUM_CYCLE_REQUEST", and
                    // the limit defaults to 20 sends per rolling second.
                    nbReqProvider = CContext.Controllers.Parameters.GetValue<int>(m_pbxType.ToString() + "_IDMINIMUM_CYCLE_REQUEST", 20);


                    System.Threading.ThreadStart ts = new System.Threading.ThreadStart(SendPduThread);
                    System.Threading.Thread t = new System.Threading.Thread(ts);
                    // As a background thread, the endless SendPduThread loop does not keep the
                    // process alive at shutdown.
                    t.IsBackground = true;
                    t.Start();
                }

                auditTimer = pbxLink.Audit;


                // When binary tracing is on, PDUTraceCSTA.ber is created in the application base
                // directory, and FileMode.Create truncates any earlier file.
                if (bBinaryPduTrace)
                {
                    string traceBinfileName = AppDomain.CurrentDomain.BaseDirectory + "\\PDUTraceCSTA" + ".ber";
                    writeBinaryFile = new FileStream(traceBinfileName, FileMode.Create);
                    writeBinaryTrace = new BinaryWriter(writeBinaryFile);
                }
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("CSTAMonitor.CSTAMonitor {0} Exception {1}", m_szId, ex.Message);
                ClTraceEvt.WriteEvt("CSTAMonitor.SipParse {0} Exception {1}{2}{3}", EventLogEntryType.Error, m_szId, ex.Message, ex.Source, ex.StackTrace);
            }
        }


        /// <summary>
        /// Writes the short message to the trace log and the message, source and stack trace to the
        /// event log, with the caller-given source as the prefix.
        /// </summary>
        private void LogTraceHandler(Exception e, string source)
        {
            ClTrace.WriteLine("CSTAMonitor." + source + " {0} Exception {1}", m_szId, e.Message);
            ClTraceEvt.WriteEvt("CSTAMonitor." + source + " {0} Exception {1}{2}{3}", EventLogEntryType.Error, m_szId, e.Message, e.Source, e.StackTrace);
        }

        /// <summary>
        /// Accepts any key, including null, as belonging to this provider.
        /// </summary>
        public override bool IsMyProvider(object m_providerKey)
        {
            return true;
        }



        /// <summary>
        /// Writes the ROS's text form to &lt;base&gt;\PDUTrace&lt;dir&gt;\&lt;invokeID&gt;.pdu;
        /// with dir "\\CSTAP2" and id 42, that is &lt;base&gt;\PDUTrace\CSTAP2\42.pdu. Failures,
        /// such as a missing folder, are only logged.
        /// </summary>
        private void SaveCSTASentPDUInFileCSTAP2(ref CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS rosObj, long invokeID, string dir)
        {
            string Filedir = AppDomain.CurrentDomain.BaseDirectory + "\\PDUTrace" + dir + "\\";
            try
            {
                StreamWriter sv_file = new StreamWriter(Filedir + invokeID.ToString() + ".pdu");
                sv_file.WriteLine(rosObj.ToString());
                sv_file.Close();
            }
            catch (Exception exc)
            {
                CLogger.Error(exc, true);
            }
        }

        /// <summary>
        /// Same as the CSTAp2 version but for a CSTAp3 ROS; callers in this file pass "\\CSTAP2",
        /// so these traces go to the same folder.
        /// </summary>
        private void SaveCSTASentPDUInFileCSTAP3(ref CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS rosObj, long invokeID, string dir)
        {
            string Filedir = AppDomain.CurrentDomain.BaseDirectory + "\\PDUTrace" + dir + "\\";
            try
            {
                StreamWriter sv_file = new StreamWriter(Filedir + invokeID.ToString() + ".pdu");
                sv_file.WriteLine(rosObj.ToString());
                sv_file.Close();
            }
            catch (Exception exc)
            {
                CLogger.Error(exc, true);
            }
        }


        /// <summary>
        /// Same as the CSTAp2 version but for a CSTAp1 ROS, and it is also called with the
        /// "\\CSTAP2" folder.
        /// </summary>
        private void SaveCSTASentPDUInFileCSTAP1(ref CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS rosObj, long invokeID, string dir)
        {
            string Filedir = AppDomain.CurrentDomain.BaseDirectory + "\\PDUTrace" + dir + "\\";
            try
            {
                StreamWriter sv_file = new StreamWriter(Filedir + invokeID.ToString() + ".pdu");
                sv_file.WriteLine(rosObj.ToString());
                sv_file.Close();
            }
            catch (Exception exc)
            {
                CLogger.Error(exc, true);
            }
        }

        /// <summary>
        /// Returns the counter's current value, which is the id the next invoke gets unless the
        /// counter is above 0x7FFE, in which case the next invoke gets 1.
        /// </summary>
        public override long getNextInvId()
        {
            return m_InvokeID;
        }

        /// <summary>
        /// Envoi d'une PDU vers le PBX
        /// Cette méthode utilise les objets de types encodeur BER
        /// </summary>
        /// <param name="objPdu">Objet tyepe ROS rempli des information de numéro d'appel</param>
        /// <returns>Invoke id de la requête envoyée; ou (-1) en cas d'erreur</returns>
        public override long SendPDU(Object objPdu)
        {
            //En fonction du type d'objet dans l'objet pdu on utilise l'encodeur adapté
            if (objPdu is CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS)
            {
                // The three ROS branches follow the same steps: cast, stamp an invoke id for
                // invokes only, encode, send, then return the stamped id.
                CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS rosObj = null;

                try
                {
                    rosObj = (objPdu as CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS);

                    if (rosObj.IsInvoke())
                    {
                        // The wrap keeps stamped ids in 1..32766: a counter at 32766 is still
                        // used, then it becomes 32767, and the next invoke resets it to 1.
                        if (m_InvokeID > 0x7FFE)
                        {
                            m_InvokeID = 1;
                        }

                        // The post-increment stamps the current value and moves the counter on,
                        // which is why the id is read back below as m_InvokeID - 1.
                        rosObj.Invoke.InvokeId.Present = m_InvokeID++;
                    }

                    // The encoder instance is shared, so Data has to be read right after Encode
                    // and before any other PDU is encoded with it.
                    m_berEnc.Encode(rosObj);

                    byte[] pduEnc = m_berEnc.Data;
                    // The result of the byte send is ignored; for PBX_PMA the bytes are only
                    // queued at this point, so a returned id does not mean the PBX has received
                    // it.
                    SendPDU(pduEnc);

                    if (rosObj.IsInvoke())
                    {
                        // A non-invoke ROS, such as a result or an error, returns -1, the same
                        // value a failure returns.
                        return m_InvokeID - 1;
                    }
                    else
                        return -1;
                }
                catch (Exception exc)
                {
                    // The trace file is named m_InvokeID - 1, which is this PDU's id only if
                    // stamping happened before the exception; otherwise it is the previous id.
                    SaveCSTASentPDUInFileCSTAP2(ref rosObj, m_InvokeID - 1, "\\CSTAP2");
                    CLogger.Error(exc, true);
                    return -1;
                }
            }

            else if (objPdu is CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS)
            {
                CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS rosObj = null;

                try
                {
                    rosObj = (objPdu as CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS);

                    if (rosObj.IsInvoke())
                    {
                        if (m_InvokeID > 0x7FFE)
                        {
                            m_InvokeID = 1;
                        }

                        rosObj.Invoke.InvokeId.Present = m_InvokeID++;
                    }

                    m_berEnc1.Encode(rosObj);

                    byte[] pduEnc = m_berEnc1.Data;
                    SendPDU(pduEnc);

                    if (rosObj.IsInvoke())
                    {
                        return m_InvokeID - 1;
                    }
                    else
                        return -1;
                }
                catch (Exception exc)
                {
                    SaveCSTASentPDUInFileCSTAP1(ref rosObj, m_InvokeID - 1, "\\CSTAP2");
                    CLogger.Error(exc, true);
                    return -1;
                }
            }

            else if (objPdu is CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS)
            {
                CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS rosObj = null;

                try
                {
                    rosObj = (objPdu as CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS);

                    if (rosObj.IsInvoke())
                    {
                        if (m_InvokeID > 0x7FFE)
                        {
                            m_InvokeID = 1;
                        }

                        rosObj.Invoke.InvokeId.Present = m_InvokeID++;
                    }

                    m_berEncCstap3.Encode(rosObj);

                    byte[] pduEnc = m_berEncCstap3.Data;
                    SendPDU(pduEnc);

                    if (rosObj.IsInvoke())
                    {
                        return m_InvokeID - 1;
                    }
                    else
                        return -1;
                }
                catch (Exception exc)
                {
                    SaveCSTASentPDUInFileCSTAP3(ref rosObj, m_InvokeID - 1, "\\CSTAP2");
                    CLogger.Error(exc, true);
                    return -1;
                }
            }

            else if (objPdu is CSTAp2V3.ACSE_1.ACSE_apdu)
            {
                // ACSE apdus carry no invoke id, so a successful send falls through to the final
                // return of 0.
                ClTrace.WriteLine("CSTAv2 ASCE apdu");

                CSTAp2V3.ACSE_1.ACSE_apdu aSCEapduObj = null;
                try
                {
                    aSCEapduObj = (objPdu as CSTAp2V3.ACSE_1.ACSE_apdu);
                    m_berEnc.Encode(aSCEapduObj);

                    byte[] pduEnc = m_berEnc.Data;

                    SendPDU(pduEnc);
                }
                catch (Exception exc)
                {
                    CLogger.Error(exc, true);
                    return -1;
                }
            }

            else if (objPdu is CSTAp1V3.ACSE_1.ACSE_apdu)
            {
                ClTrace.WriteLine("CSTAv1 ASCE apdu");

                CSTAp1V3.ACSE_1.ACSE_apdu aSCEapduObj = null;
                try
                {
                    aSCEapduObj = (objPdu as CSTAp1V3.ACSE_1.ACSE_apdu);
                    m_berEnc1.Encode(aSCEapduObj);

                    byte[] pduEnc = m_berEnc1.Data;

                    SendPDU(pduEnc);
                }
                catch (Exception exc)
                {
                    CLogger.Error(exc, true);
                    return -1;
                }
            }

            else if (objPdu is CSTAp3V3.ACSE_1.ACSE_apdu)
            {
                ClTrace.WriteLine("CSTAv3 ASCE apdu");

                CSTAp3V3.ACSE_1.ACSE_apdu aSCEapduObj = null;
                try
                {
                    aSCEapduObj = (objPdu as CSTAp3V3.ACSE_1.ACSE_apdu);
                    m_berEncCstap3.Encode(aSCEapduObj);

                    byte[] pduEnc = m_berEncCstap3.Data;

                    SendPDU(pduEnc);

                    // For PBX_BCM the default-value encoding set in the constructor ends after the
                    // first CSTAp3 ACSE send, so later CSTAp3 encodes omit default values.
                    if (m_pbxType == EPbxType.PBX_BCM)
                    {
                        m_berEncCstap3.IsEncodingDefaultValues = false;
                    }
                }
                catch (Exception exc)
                {
                    CLogger.Error(exc, true);
                    return -1;
                }
            }

            // Returned both for a successful ACSE send and for an object of any unmatched type, in
            // which case nothing is encoded or sent.
            return 0;
        }


        /// <summary>
        /// Unlike SendPDU, the CSTAp2 and CSTAp1 ROS branches keep whatever invoke id the object
        /// already carries and do not advance the counter. The id returned for an invoke is the
        /// last one this provider stamped, not the one in the PDU. A CSTAp3 ROS goes through
        /// SendPDU and is stamped there, and CSTAp1 or CSTAp3 ACSE apdus reach the final return 0
        /// without being sent.
        /// </summary>
        public override long SendPDUFromLCS(Object objPdu)
        {
            //En fonction du type d'objet dans l'objet pdu on utilise l'encodeur adapté
            if (objPdu is CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS)
            {
                CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS rosObj = null;

                try
                {
                    rosObj = (objPdu as CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS);

                    m_berEnc.Encode(rosObj);

                    byte[] pduEnc = m_berEnc.Data;
                    SendPDU(pduEnc);

                    if (rosObj.IsInvoke())
                    {
                        return m_InvokeID - 1;
                    }
                    else
                        return -1;
                }
                catch (Exception exc)
                {
                    SaveCSTASentPDUInFileCSTAP2(ref rosObj, m_InvokeID - 1, "\\CSTAP2");
                    CLogger.Error(exc, true);
                    return -1;
                }
            }
            else if (objPdu is CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS)
            {
                CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS rosObj = null;

                try
                {
                    rosObj = (objPdu as CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS);

                    m_berEnc1.Encode(rosObj);

                    byte[] pduEnc = m_berEnc1.Data;
                    SendPDU(pduEnc);

                    if (rosObj.IsInvoke())
                    {
                        return m_InvokeID - 1;
                    }
                    else
                        return -1;
                }
                catch (Exception exc)
                {
                    SaveCSTASentPDUInFileCSTAP1(ref rosObj, m_InvokeID - 1, "\\CSTAP2");
                    CLogger.Error(exc, true);
                    return -1;
                }
            }

            else if (objPdu is CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS)
                return SendPDU(objPdu);
            else if (objPdu is CSTAp2V3.ACSE_1.ACSE_apdu)
            {
                ClTrace.WriteLine("CSTAv1 ASCE apdu");

                CSTAp2V3.ACSE_1.ACSE_apdu aSCEapduObj = null;
                try
                {
                    aSCEapduObj = (objPdu as CSTAp2V3.ACSE_1.ACSE_apdu);
                    m_berEnc.Encode(aSCEapduObj);

                    byte[] pduEnc = m_berEnc.Data;

                    SendPDU(pduEnc);
                }
                catch (Exception exc)
                {
                    CLogger.Error(exc, true);
                    return -1;
                }
            }


            return 0;
        }

        /// <summary>
        /// Sends nothing and returns 0 for any object.
        /// </summary>
        public override long SendAdminPDU(Object objPdu)
        {
            return 0;
        }

        /// <summary>
        /// Runs forever on the PBX_PMA worker thread: it waits for the event, then drains the
        /// request queue and paces each send against the timestamps of recent sends.
        /// </summary>
        public void SendPduThread()
        {
            while (true)
            {
                // An AutoResetEvent releases one wait and resets itself; a Set made while the
                // queue is draining leaves it signalled, so the next wait returns at once.
                threadSendPduEvt.WaitOne();

                // Count is read without the lock; in the code shown, only this thread dequeues, so
                // a positive count cannot drop before the locked dequeue below.
                while (requestQueue.Count > 0)
                {
                    ClTrace.WriteLine("SendPduThread wait to send PDU requestQueue.Count {0} intTest {1}", requestQueue.Count, nReqSend);

                    QueuedRequest request;
                    lock (requestQueue.SyncRoot)
                    {
                        request = requestQueue.Dequeue() as QueuedRequest;
                    }


                    //nbReqProvider is to close ti the pbx request limit
                    if (requestProviderQueue.Count > (nbReqProvider - 1))
                    {
                        // The timestamp queue holds the times of recent sends. Once it holds
                        // nbReqProvider entries, the oldest is removed and this send waits until
                        // one second after it. With a limit of 20 and an oldest entry 300 ms old,
                        // the thread sleeps 700 ms.
                        DateTime reqProviderTime = (DateTime)requestProviderQueue.Dequeue();
                        TimeSpan elapsed = DateTime.Now - reqProviderTime;
                        if (elapsed.TotalMilliseconds >= 1000)
                            SendPDUToPbx(request.pduEnc);
                        else
                        {
                            // Math.Max turns a negative elapsed time into 0, so a clock that moved
                            // backwards gives the full 1000 ms wait.
                            int waitMs = 1000 - (int)Math.Max(0, elapsed.TotalMilliseconds);
                            ClTrace.WriteLine("SendPduThread wait {0} ms to send", waitMs);
                            System.Threading.Thread.Sleep(waitMs);
                            SendPDUToPbx(request.pduEnc);
                        }
                    }
                    else //cycle inferior to the pbx limit
                    {
                        SendPDUToPbx(request.pduEnc);
                    }



                    // The timestamp is taken after the send returns, so the one-second window is
                    // measured from when each send finished.
                    DateTime err = DateTime.Now;
                    requestProviderQueue.Enqueue(err);
                }
            }
        }

        /// <summary>
        /// Envoi d'une PDU vers le provider
        /// </summary>
        /// <param name="pduEnc">Pdu encodée</param>
        public override long SendPDU(byte[] pduEnc)
        {
            // Only PBX_PMA sends are queued and paced; every other type is sent at once on the
            // calling thread.
            if (m_pbxType == EPbxType.PBX_PMA)
            {
                return SendPDUToQueue(pduEnc);
            }
            else
            {
                return SendPDUToPbx(pduEnc);
            }
        }

        public long SendPDUToQueue(byte[] pduEnc)
        {

            QueuedRequest request = new QueuedRequest(ref pduEnc);
            // The lock is needed because callers on any thread enqueue while the worker thread
            // dequeues.
            lock (requestQueue.SyncRoot)
            {
                requestQueue.Enqueue(request);
            }

            // Wakes the worker; several sets before it runs collapse into one wake-up, and the
            // worker then drains every queued request.
            threadSendPduEvt.Set();

            // Returns the number of bytes queued rather than sent, so a zero-length PDU returns 0.
            return pduEnc.Length;
        }
    }
}
