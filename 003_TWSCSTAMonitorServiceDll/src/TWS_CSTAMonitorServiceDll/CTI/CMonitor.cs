/*
 * Builds an ACSE association request for one CP's CSTA link and sends it through that CP's
 * provider. The credentials come from the provider's PBX link, and the CSTA services the
 * application needs are listed in the request's user information. Any exception along the way is
 * logged and turns into a return value of -1. Otherwise the method returns 0 once the PDU has been
 * handed to the provider.
 */
using Telvirex.TWS.GenericClass;
using TWS_Logger;
using CPbx = TWS_Database.CPbxLink;
using CSTAp3V3;
using ACSE_1 = CSTAp3V3.ACSE_1;
using CSTA_application_context_information_csta3 = CSTAp3V3.CSTA_application_context_information_csta3;
using System;
using System.Data;
using System.Diagnostics;
using System.Text;
using static System.Net.Mime.MediaTypeNames;

namespace Telvirex.TWS.Server.CTI
{
    public partial class CMonitor: CGenericMonitor, IMonitor
    {
        /// <summary>
        /// Function that sends an ACSE connection request with authentication to the CSTAp3 CSTA monitor of a CP
        /// </summary>
        public int SendACSEERICSSONSTAp3(string cpNumber)
        {
            try
            {
                // The trace records the CP number on entry, so a failed association attempt can be
                // matched to its CP in the log.
                TWS_Logger.ClTrace.WriteLine("[CMonitor::SendACSEERICSSONSTAp3] -> cpNumber = {0}", cpNumber);
                /* Building an ACSE Connection Request */
                CSTAp3V3.ACSE_1.ACSE_apdu aCSE_apdu = new CSTAp3V3.ACSE_1.ACSE_apdu();
                (aCSE_apdu.Aarq.Protocol_version as Unigone.Asn1RT.Type.Asn1BitStringType)[0] = true;
                // The application context name is set as a five-arc object identifier, written
                // directly as an integer array.
                aCSE_apdu.Aarq.Application_context_name = new int[5] { 1, 3, 12, 0, 218 };
                // With the as cast, an entry that is not a CProvider becomes null, so the next
                // line throws NullReferenceException; the catch then returns -1.
                CProvider provider = (this.genericProvider[cpNumber] as CProvider);
                CPbx pbxLink = (provider.m_pbxLink);
                // Encoding.ASCII replaces characters outside ASCII with '?', and a null Username
                // or Password throws ArgumentNullException, which also ends in -1.
                byte[] b1 = Encoding.ASCII.GetBytes(pbxLink.Username);
                byte[] b2 = Encoding.ASCII.GetBytes(pbxLink.Password);

                // The credentials are encoded by hand in BER. An outer context tag [0] (0xa0)
                // wraps two OCTET STRING TLVs (tag 0x04), one for the username and one for the
                // password, so the total length is 2+2+2 header bytes plus both payloads.
                byte[] b = new byte[6 + b1.Length + b2.Length];
                b[0] = 0xa0;
                // Every length is written as a single byte, which is BER short form and holds
                // values up to 127. For username "abc" and password "xy", b is 11 bytes long,
                // b[1]=9 and b[3]=3, the username fills b[4..6], b[7]=0x04, b[8]=2, and the
                // password fills b[9..10].
                b[1] = (byte)(4 + b1.Length + b2.Length);
                b[2] = 0x04;
                b[3] = (byte)b1.Length;
                Array.Copy(b1, 0, b, 4, b1.Length);
                // The password TLV begins right after the username bytes, so its offsets shift
                // with the username length.
                b[4 + b1.Length] = 0x04;
                b[4 + b1.Length + 1] = (byte)(b2.Length);
                Array.Copy(b2, 0, b, 4 + b1.Length + 2, b2.Length);

                (aCSE_apdu.Aarq.Calling_authentication_value.External.Encoding.Single_ASN1_type as Unigone.Asn1RT.Type.Asn1OpenType).SetValue(b);
                (aCSE_apdu.Aarq.Sender_acse_requirements as Unigone.Asn1RT.Type.Asn1BitStringType)[0] = true;
                // The element is only filled with the CSTA block below, and it is appended to
                // User_information at the end, after its content is complete.
                ACSE_1.Association_information._element_ userinfo = (aCSE_apdu.Aarq.User_information as ACSE_1.Association_information).NewElement();
                // The CSTA block sets one version bit. It then sets individual bits in the
                // switching-function, event-report and status-reporting bit strings to list the
                // services the application requires. Event bits are set in no particular order,
                // and the order does not matter because each assignment affects only its own
                // index.
                CSTA_application_context_information_csta3.ACSEUserInformationForCSTA bl = new CSTA_application_context_information_csta3.ACSEUserInformationForCSTA();
                (bl.NewDefinition.CSTAVersion as Unigone.Asn1RT.Type.Asn1BitStringType)[2] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[0] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[1] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[5] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[6] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[7] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[8] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[9] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[10] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[13] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[14] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[15] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[16] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[17] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[18] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[19] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.SwitchingFunctionServices as Unigone.Asn1RT.Type.Asn1BitStringType)[20] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[22] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[1] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[2] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[3] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[4] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[16] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[5] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[6] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[17] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[7] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[18] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[8] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[25] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[9] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[10] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[26] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[11] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[12] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[13] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.EventReportServices as Unigone.Asn1RT.Type.Asn1BitStringType)[27] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.StatusReportingServices as Unigone.Asn1RT.Type.Asn1BitStringType)[0] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.StatusReportingServices as Unigone.Asn1RT.Type.Asn1BitStringType)[2] = true;
                (bl.NewDefinition.CSTAFunctionsRequiredByApplication.StatusReportingServices as Unigone.Asn1RT.Type.Asn1BitStringType)[3] = true;
                // The supplied-functions field gets the same value as the required-functions
                // field, so the request lists one identical service set for both. This line must
                // come after every required bit has been set, or later bits would be missing from
                // the supplied set.
                bl.NewDefinition.cSTAFunctionsThatCanBeSupplied().SetValue(
                    bl.NewDefinition.cSTAFunctionsRequiredByApplication()
                );
                (userinfo.Encoding.Single_ASN1_type as Unigone.Asn1RT.Type.Asn1OpenType).SetValue(bl);
                (aCSE_apdu.Aarq.User_information as ACSE_1.Association_information).Add(userinfo);

                // The lock is taken on the provider object, so this send and its trace cannot
                // interleave with other code that locks the same provider. The dictionary lookup
                // is repeated here and on the next line, instead of reusing the provider variable
                // from earlier.
                lock (genericProvider[cpNumber])
                {
                    (genericProvider[cpNumber] as CProvider).SendPDU(aCSE_apdu);
                    // The trace runs after SendPDU, so if the send throws, nothing is printed as
                    // sent and the catch handles the exception.
                    PrintPdu(null, aCSE_apdu, "Sending", cpNumber);
                }
            }
            catch (Exception e)
            {
                // The failure is written to the event log as an Error entry with the exception
                // message, so it is visible outside the trace file.
                TWS_Logger.ClTraceEvt.WriteEvt("Exception in [CMonitor::SendACSEERICSSONSTAp3(string cpNumber)]\nMessage: {0}.\nInnerException: {1}.",
                                                System.Diagnostics.EventLogEntryType.Error,
                                                e.Message,
                                                e.Source);
                // The same message also goes to the trace, next to the entry line written at the
                // start.
                TWS_Logger.ClTrace.WriteLine("Error [CMonitor:SendACSEERICSSONSTAp3]. Message {0}", e.Message);
                // Callers receive -1 for any failure, whether a missing provider, bad credentials
                // or a send error, and cannot tell these causes apart from the return value.
                return -1;
            }
            // A return value of 0 only means the PDU was passed to SendPDU without an exception;
            // the association response is not awaited here.
            return 0;
        }
    }
}
