using System;
using System.Diagnostics;
using System.Net.Sockets;
using CSTAp1V3;
using CSTAp2V3;
using CSTAp3V3;
using CSTAp3XMLEd3;
using CSTAp3XMLEd4;
using CSTAp3XMLEd5;
using Unigone.Asn1RT.Type;
using TWS_Constants;
using TWS_Logger;
using TWS_Database;

using Telvirex.TWS.GenericClass;
using CSTAp1V3.Remote_Operations_Generic_ROS_PDUs;
using CSTAp2V3.Remote_Operations_Generic_ROS_PDUs;
using CSTAp3V3.Remote_Operations_Generic_ROS_PDUs;
using System.Xml.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Telvirex.TWS.Server.CTI
{
    public partial class CMonitor : CGenericMonitor, IMonitor
    {
        #region "CSTA 1 agent status"
        public void CSTAp1_StopCTIMonitor(string providerId, string crossId)
        {
            try
            {

                // The trace is written before anything is built, so a later failure still leaves
                // the provider id and cross reference in the log.
                ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9908, new object[] { m_domain.Name, providerId, crossId });
                CSTAp1V3.CSTA_monitor_stop.MonitorStopArgument msgArg = new CSTAp1V3.CSTA_monitor_stop.MonitorStopArgument();
                // crossId is set as hex text, the same form that DecodeCSTAp1returnResult reads
                // from a MonitorStartResult, so a value saved from that reply can be passed back
                // unchanged.
                msgArg.crossRefIdentifier().HexStringValue = crossId;

                // If the id has no entry or the entry is not a CGenericProvider, the exception is
                // caught below and only traced.
                CGenericProvider genericProv = (CGenericProvider)genericProvider[providerId];
                // The system-status handlers lock the same provider object before sending, so this
                // request cannot interleave with their replies on the link.
                lock (genericProv)
                {
                    CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS msgSVA = new CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS();
                    // The opcode tells the receiver which operation the Invoke carries; the
                    // argument must match it, hence the monitor-stop argument built above.
                    msgSVA.Invoke.Opcode.SetValue(CSTAp1V3.CSTA_monitor_stop.monitorStop_object.operationCode);
                    msgSVA.Invoke.Argument = msgArg;
                    genericProv.SendPDU(msgSVA);
                    PrintPdu(crossId, msgSVA, TWS_CSTAMonitorService.Properties.Resources.MSG_S_9909, providerId);
                }

            }
            catch (Exception ep)
            {
                // Failures are only traced and not rethrown, so the caller cannot tell whether the
                // stop request was sent.
                ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9910, new object[] { m_domain.Name, providerId, ep.Message });
            }
        }
        #endregion

        #region "CSTA 2 agent status"

        public void CSTAp2_StopCTIMonitor(string providerId, string crossId)
        {
            try
            {
                ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9914, new object[] { m_domain.Name, providerId, crossId });
                CSTAp2V3.CSTA_monitor_stop.MonitorStopArgument msgArg = new CSTAp2V3.CSTA_monitor_stop.MonitorStopArgument();
                msgArg.crossRefIdentifier().HexStringValue = crossId;

                // Same lookup as phase I: a missing or wrongly typed provider ends in the catch
                // below.
                CGenericProvider genericProv = (CGenericProvider)genericProvider[providerId];
                lock (genericProv)
                {
                    CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS msgSVA = new CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS();
                    msgSVA.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_monitor_stop.monitorStop_object.operationCode);
                    msgSVA.Invoke.Argument = msgArg;
                    genericProv.SendPDU(msgSVA);
                    PrintPdu(crossId, msgSVA, TWS_CSTAMonitorService.Properties.Resources.MSG_S_9909, providerId);
                }

            }
            catch (Exception ep)
            {
                ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9915, new object[] { m_domain.Name, providerId, ep.Message });
            }
        }
        #endregion

        #region "CSTA 3 agent status"

        /// <summary>
        /// Phase III version of the ROS monitor stop. Its failure trace reuses MSG_S_9915, so phase
        /// II and phase III failures share that message.
        /// </summary>
        public void CSTAp3_StopCTIMonitor(string providerId, string crossId)
        {
            try
            {
                ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9917, new object[] { m_domain.Name, providerId, crossId });
                CSTAp3V3.CSTA_monitor_stop.MonitorStopArgument msgArg = new CSTAp3V3.CSTA_monitor_stop.MonitorStopArgument();
                msgArg.crossRefIdentifier().HexStringValue = crossId;

                CGenericProvider genericProv = (CGenericProvider)genericProvider[providerId];
                lock (genericProv)
                {
                    CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS msgSVA = new CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS();
                    msgSVA.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_monitor_stop.monitorStop_object.operationCode);
                    msgSVA.Invoke.Argument = msgArg;
                    genericProv.SendPDU(msgSVA);
                    PrintPdu(crossId, msgSVA, TWS_CSTAMonitorService.Properties.Resources.MSG_S_9909, providerId);
                }

            }
            catch (Exception ep)
            {
                ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9915, new object[] { m_domain.Name, providerId, ep.Message });
            }
        }

        /// <summary>
        /// XML Ed3 variant: no ROS envelope is built. A MonitorStop object carrying the cross
        /// reference is handed to the provider's SIP INFO sender. Here device only addresses that
        /// message; the monitor itself is named by crossId.
        /// </summary>
        public void CSTAp3Ed3Xml_StopCTIMonitor(string providerId, string device, string crossId)
        {
            try
            {
                ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9920, new object[] { m_domain.Name, providerId, crossId });

                CSTAp3XMLEd3.Ed3.MonitorStop msgArg = new CSTAp3XMLEd3.Ed3.MonitorStop();


                // The XML form takes the cross reference as plain text in MonitorCrossRefID, not
                // as a hex-encoded ASN.1 value.
                msgArg.MonitorCrossRefID = crossId;

                CGenericProvider genericProv = (CGenericProvider)genericProvider[providerId];
                lock (genericProv)
                {
                    // This send runs under the same provider lock as the ROS variants, so XML and
                    // ROS sends to one provider are serialized.
                    genericProv.SendSipInfoPDU(device, msgArg);
                    PrintPdu(crossId, msgArg, TWS_CSTAMonitorService.Properties.Resources.MSG_S_9909, providerId);
                }

            }
            catch (Exception ep)
            {
                // As in the ROS versions, the exception is traced and swallowed.
                ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9924, new object[] { m_domain.Name, providerId, ep.Message });
            }
        }

        #endregion

        #region "CSTA system status"
        /// <summary>
        /// Procesamos el system status
        /// </summary>
        private void CSTAp1ProcessSystemStatus(string providerId, ref CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
        {
            long invokeId = (int)m_pdu.Invoke.InvokeId.Present;
            ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9947, new object[] { m_domain.Name, invokeId });

            // The caller must pass an Invoke whose argument is a SystemStatusArgument. With any
            // other argument, the as-cast gives null, the next line throws, and nothing here
            // catches it.
            CSTAp1V3.CSTA_system_status.SystemStatusArgument sysStat = m_pdu.Invoke.Argument as CSTAp1V3.CSTA_system_status.SystemStatusArgument;
            // A disabled status marks the provider as disconnected through the base class. An
            // enabled status restarts it. Any other status value falls through to the
            // acknowledgement alone.
            if (sysStat.SystemStatus == (long)CSTAp1V3.CSTA_system_status.SystemStatus.disabled)
            {
                base.Disconnected(providerId);
            }
            else if (sysStat.SystemStatus == (long)CSTAp1V3.CSTA_system_status.SystemStatus.enabled)
            {
                Restart(providerId);
            }

            // The acknowledgement is sent in every branch, including after Disconnected or Restart
            // have run.
            CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS return_msg = new CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS();
            CSTAp1V3.CSTA_system_status.SystemStatusResult replyResult = new CSTAp1V3.CSTA_system_status.SystemStatusResult();

            // NoData null gives an empty result body; invoke id and opcode are copied from the
            // request so the switch can pair this ReturnResult with its Invoke.
            replyResult.NoData = null;
            return_msg.ReturnResult.InvokeId.Present = invokeId;
            return_msg.ReturnResult.Result.Opcode.Local = m_pdu.Invoke.Opcode.Local;
            return_msg.ReturnResult.Result.Result = replyResult;
            // Locks the same provider object the monitor-stop senders lock, then sends through the
            // CProvider cast of that entry.
            lock (genericProvider[providerId])
            {
                ((CProvider)genericProvider[providerId]).SendPDU(return_msg);
            }
        }

        private void CSTAp2ProcessSystemStatus(string providerId, ref CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
        {
            long invokeId = (int)m_pdu.Invoke.InvokeId.Present;
            ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9947, new object[] { m_domain.Name, invokeId });

            CSTAp2V3.CSTA_system_status.SystemStatusArgument sysStat = m_pdu.Invoke.Argument as CSTAp2V3.CSTA_system_status.SystemStatusArgument;
            if (sysStat.SystemStatus == (long)CSTAp2V3.CSTA_system_status.SystemStatus.disabled)
            {
                // Trace resource MSG_S_9947 is reused here, with a second resource string in place
                // of the invoke id as its argument.
                ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9947, new object[] { m_domain.Name, TWS_CSTAMonitorService.Properties.Resources.MSG_S_9929 });
                base.Disconnected(providerId);
            }
            else if (sysStat.SystemStatus == (long)CSTAp2V3.CSTA_system_status.SystemStatus.enabled)
            {
                ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9947, new object[] { m_domain.Name, TWS_CSTAMonitorService.Properties.Resources.MSG_S_9939 });
                // Only the server status field changes here; this method starts no restart.
                this.m_Status = EServerStatus.SSStop;
            }

            CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS return_msg = new CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS();
            CSTAp2V3.CSTA_system_status.SystemStatusResult replyResult = new CSTAp2V3.CSTA_system_status.SystemStatusResult();

            replyResult.NoData = null;
            return_msg.ReturnResult.InvokeId.Present = invokeId;
            return_msg.ReturnResult.Result.Opcode.Local = m_pdu.Invoke.Opcode.Local;
            return_msg.ReturnResult.Result.Result = replyResult;
            lock (genericProvider[providerId])
            {
                ((CProvider)genericProvider[providerId]).SendPDU(return_msg);
            }
        }

        /// <summary>
        /// Phase III handling: only disabled triggers an action (Disconnected). Every other status,
        /// enabled included, is only acknowledged.
        /// </summary>
        private void CSTAp3ProcessSystemStatus(string providerId, ref CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
        {
            long invokeId = (int)m_pdu.Invoke.InvokeId.Present;
            ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9947, new object[] { m_domain.Name, invokeId });

            // Same precondition as the other phases: an argument that is not SystemStatusArg
            // leaves sysStat null, and the comparison below throws out of the method.
            CSTAp3V3.CSTA_system_status.SystemStatusArg sysStat = m_pdu.Invoke.Argument as CSTAp3V3.CSTA_system_status.SystemStatusArg;
            if (sysStat.SystemStatus == (long)CSTAp3V3.CSTA_system_status.SystemStatus.disabled)
            {
                base.Disconnected(providerId);
            }

            CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS return_msg = new CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS();
            CSTAp3V3.CSTA_system_status.SystemStatusRes replyResult = new CSTAp3V3.CSTA_system_status.SystemStatusRes();

            replyResult.NoData = null;
            return_msg.ReturnResult.InvokeId.Present = invokeId;
            return_msg.ReturnResult.Result.Opcode.Local = m_pdu.Invoke.Opcode.Local;
            return_msg.ReturnResult.Result.Result = replyResult;
            lock (genericProvider[providerId])
            {
                ((CProvider)genericProvider[providerId]).SendPDU(return_msg);
                PrintPdu(null, return_msg, TWS_CSTAMonitorService.Properties.Resources.MSG_S_9950, providerId);
            }
        }

        #endregion

        #region "CSTA PDU return error"
        /// <summary>
        /// Procesamos el return error
        /// Se indica el provider que nos ha respondido con el error.
        /// </summary>
        public Device DecodeCSTAp1returnError(string providerId, ref CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
        {
            // dev is never assigned in this method, so every path returns null; the decoder works
            // only through its side effects of tracing and request removal.
            Device dev = null;
            try
            {

                /// Buscamos el device que corresponde con la solicitud del error
                if (m_pdu.IsReturnError())
                {
                    int invokeId = (int)m_pdu.ReturnError.InvokeId.Present;
                    // Only local error codes are traced and printed. A global error code skips
                    // that but still reaches removeDeviceRequest below.
                    if (m_pdu.ReturnError.Errcode.IsLocal())
                    {
                        int error = (int)m_pdu.ReturnError.Errcode.Local;
                        ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9955, new object[] { m_domain.Name, invokeId, error });

                        PrintPdu(null, m_pdu, TWS_CSTAMonitorService.Properties.Resources.MSG_S_9956, providerId);
                    }
                    // Drops the pending request keyed by this invoke id, so a later result for the
                    // same id no longer finds it.
                    removeDeviceRequest(invokeId);
                }
            }
            catch (Exception ep)
            {
                // Decode failures go to the event log with message, source and stack trace rather
                // than to the trace file. The null dev is still returned.
                ClTraceEvt.WriteEvt(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9958, EventLogEntryType.Error, new object[] { m_domain.Name, ep.Message, ep.Source, ep.StackTrace });
            }
            return dev;
        }
        public Device DecodeCSTAp2returnError(string providerId, ref CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
        {
            Device dev = null;
            try
            {

                /// Buscamos el device que corresponde con la solicitud del error
                if (m_pdu.IsReturnError())
                {
                    int invokeId = (int)m_pdu.ReturnError.InvokeId.Present;
                    if (m_pdu.ReturnError.Errcode.IsLocal())
                    {
                        int error = (int)m_pdu.ReturnError.Errcode.Local;
                        ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9955, new object[] { m_domain.Name, invokeId, error });

                        PrintPdu(null, m_pdu, TWS_CSTAMonitorService.Properties.Resources.MSG_S_9956, providerId);
                    }
                    // The PDU is passed along with the invoke id, the same overload that
                    // DecodeCSTAp1returnResult uses.
                    removeDeviceRequest(invokeId, m_pdu);
                }
            }
            catch (Exception ep)
            {
                ClTraceEvt.WriteEvt(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9958, EventLogEntryType.Error, new object[] { m_domain.Name, ep.Message, ep.Source, ep.StackTrace });
            }
            return dev;
        }

        /// <summary>
        /// Phase III version with the same steps as phase I, including the single-argument
        /// removeDeviceRequest and the null return.
        /// </summary>
        public Device DecodeCSTAp3returnError(string providerId, ref CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
        {
            Device dev = null;
            try
            {

                /// Buscamos el device que corresponde con la solicitud del error
                if (m_pdu.IsReturnError())
                {
                    int invokeId = (int)m_pdu.ReturnError.InvokeId.Present;
                    if (m_pdu.ReturnError.Errcode.IsLocal())
                    {
                        int error = (int)m_pdu.ReturnError.Errcode.Local;
                        ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9955, new object[] { m_domain.Name, invokeId, error });

                        PrintPdu(null, m_pdu, TWS_CSTAMonitorService.Properties.Resources.MSG_S_9956, providerId);
                    }
                    removeDeviceRequest(invokeId);
                }
            }
            catch (Exception ep)
            {
                ClTraceEvt.WriteEvt(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9958, EventLogEntryType.Error, new object[] { m_domain.Name, ep.Message, ep.Source, ep.StackTrace });
            }
            return dev;
        }

        #endregion

        #region "CSTA PDU return result"

        /// <summary>
        /// Reports whether any of the nine forwarding targets (immediate, busy and no-answer, each
        /// plain, internal and external) differs between two CForwardInfo values. Every field is
        /// checked with != and the flag is only raised, never reset. For example, two values equal
        /// except for Busy give true, and fully equal values give false.
        /// </summary>
        private bool CompareForwardInfo(CForwardInfo fwdInfo, CForwardInfo fwdInfoOld)
        {
            bool retValue = false;
            if (fwdInfo.Imm != fwdInfoOld.Imm)
                retValue = true;
            if (fwdInfo.ImmInt != fwdInfoOld.ImmInt)
                retValue = true;
            if (fwdInfo.ImmExt != fwdInfoOld.ImmExt)
                retValue = true;
            if (fwdInfo.Busy != fwdInfoOld.Busy)
                retValue = true;
            if (fwdInfo.BusyInt != fwdInfoOld.BusyInt)
                retValue = true;
            if (fwdInfo.BusyExt != fwdInfoOld.BusyExt)
                retValue = true;
            if (fwdInfo.NoAns != fwdInfoOld.NoAns)
                retValue = true;
            if (fwdInfo.NoAnsInt != fwdInfoOld.NoAnsInt)
                retValue = true;
            if (fwdInfo.NoAnsExt != fwdInfoOld.NoAnsExt)
                retValue = true;
            return retValue;
        }

        /// <summary>
        /// Routes a phase I ReturnResult by the type of its result. Monitor start, monitor stop,
        /// system status, query device and snapshot results update devices or counters; make-call
        /// and consultation results are cast and nothing more. The returned device is the one the
        /// result applied to, or null when none was found or the type carries none.
        /// </summary>
        public Device DecodeCSTAp1returnResult(string providerId, ref CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
        {
            Device dev = null;
            try
            {
                // Non-ReturnResult PDUs skip all processing, including request removal, and return
                // null.
                if (m_pdu.IsReturnResult())
                {
                    int invokeId = (int)m_pdu.ReturnResult.InvokeId.Present;
                    if (m_pdu.ReturnResult.HasResult())
                    {
                        // Every result except the system-status one is traced, which keeps
                        // periodic audit replies out of the trace.
                        if (!(m_pdu.ReturnResult.Result.Result is CSTAp1V3.CSTA_system_status.SystemStatusResult))
                        {
                            ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9966, new Object[] { m_domain.Name, invokeId });
                        }
                        if (m_pdu.ReturnResult.Result.Result is CSTAp1V3.CSTA_monitor_start.MonitorStartResult)
                        {
                            CSTAp1V3.CSTA_monitor_start.MonitorStartResult monitorStartResult = (CSTAp1V3.CSTA_monitor_start.MonitorStartResult)m_pdu.ReturnResult.Result.Result;
                            // The cross reference is read as hex text, the form the StopCTIMonitor
                            // methods expect when it is handed back later.
                            string crossRefId = monitorStartResult.crossRefIdentifier().HexStringValue;
                            // Only at DebugCross level is the cross reference checked against
                            // m_dicAssoc; a missing key is just traced and processing goes on.
                            if (m_eDebug == EDebugLevel.DebugCross)
                            {
                                if (!m_dicAssoc.Has_Key(crossRefId))
                                {
                                    ClTrace.WriteLine("No está el crossId " + crossRefId + " en la lista de asociadors");
                                }
                            }
                            // The device is found by the invoke id of its monitor-start request
                            // together with the provider id, so the same invoke id on two
                            // providers maps to different devices.
                            dev = Devices.GetByInvIdProviderId(invokeId, providerId) as Device;
                            if (dev != null)
                            {
                                dev.onCSTAp1MonitorStartResult(providerId, monitorStartResult);
                            }
                            // The event is set whether or not a device matched, so a thread
                            // waiting on m_evtServiceCx is released on every monitor-start result.
                            m_evtServiceCx.Set();
                        }
                        else if (m_pdu.ReturnResult.Result.Result is CSTAp1V3.CSTA_monitor_stop.MonitorStopResult)
                        {
                            CSTAp1V3.CSTA_monitor_stop.MonitorStopResult monitorStopResult = (CSTAp1V3.CSTA_monitor_stop.MonitorStopResult)m_pdu.ReturnResult.Result.Result;
                            // The stop result is not read for a cross reference, so crossRefId
                            // stays null and the trace below always logs null.
                            string crossRefId = null;
                            if (m_eDebug == EDebugLevel.DebugCross)
                            {
                                ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9972, new object[] { m_domain.Name, "" });
                            }
                            ClTrace.WriteLine(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9974, new object[] { m_domain.Name, crossRefId });
                            dev = Devices.GetByInvIdProviderId(invokeId, providerId) as Device;
                            if (dev != null)
                            {
                                // Clearing m_CrossId marks the device as no longer monitored on
                                // the switch.
                                dev.m_CrossId = null;
                            }
                        }
                        /// system status result.
                        else if (m_pdu.ReturnResult.Result.Result is CSTAp1V3.CSTA_system_status.SystemStatusResult)
                        {
                            CSTAp1V3.CSTA_system_status.SystemStatusResult systemStatusResult = (CSTAp1V3.CSTA_system_status.SystemStatusResult)m_pdu.ReturnResult.Result.Result;
                            CGenericProvider genericproviderSource = ((CGenericProvider)(genericProvider[providerId]));
                            // Counts system-status answers received from this provider. The
                            // increment is a plain read-add-write on the provider field.
                            genericproviderSource.m_RecvAudit = genericproviderSource.m_RecvAudit + 1;
                        }
                        else if (m_pdu.ReturnResult.Result.Result is CSTAp1V3.CSTA_make_call.MakeCallResult)
                        {
                            CSTAp1V3.CSTA_make_call.MakeCallResult monitorMakeCall = (CSTAp1V3.CSTA_make_call.MakeCallResult)m_pdu.ReturnResult.Result.Result;
                        }
                        else if (m_pdu.ReturnResult.Result.Result is CSTAp1V3.CSTA_consultation_call.ConsultationCallResult)
                        {
                            CSTAp1V3.CSTA_consultation_call.ConsultationCallResult consultResult = (CSTAp1V3.CSTA_consultation_call.ConsultationCallResult)m_pdu.ReturnResult.Result.Result;
                        }
                        else if (m_pdu.ReturnResult.Result.Result is CSTAp1V3.CSTA_query_device.QueryDeviceResult)
                        {
                            CSTAp1V3.CSTA_query_device.QueryDeviceResult queryDeviceResult = (CSTAp1V3.CSTA_query_device.QueryDeviceResult)m_pdu.ReturnResult.Result.Result;
                            // A query-device result comes in one of two shapes: a direct
                            // DeviceInformation, or a Sequence_ whose forwarding list is read only
                            // after a manufacturer check.
                            if (queryDeviceResult.IsDeviceInformation())
                            {
                                if (queryDeviceResult.DeviceInformation.IsForward())
                                {
                                    int i;
                                    // fwdInfo starts empty for every result, so forwarding types
                                    // the switch does not list stay at their CForwardInfo
                                    // defaults.
                                    int numItems = queryDeviceResult.DeviceInformation.Forward.Count;
                                    CForwardInfo fwdInfo = new CForwardInfo();
                                    fwdInfo.Count = queryDeviceResult.DeviceInformation.Forward.Count;
                                    for (i = 0; i < numItems; i++)
                                    {
                                        switch ((CSTAp1V3.CSTA_device_feature_types.ForwardingType)this.m_domain.ProviderCSTA1_Monitor.m_Profile.ApplyValue(queryDeviceResult.DeviceInformation.Forward[i].ForwardingType))
                                        {
                                            case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingNoAnswer:
                                                fwdInfo.NoAns = queryDeviceResult.DeviceInformation.Forward[i].ForwardDN;
                                                break;
                                            case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingNoAnswerExtended:
                                                fwdInfo.NoAnsExt = queryDeviceResult.DeviceInformation.Forward[i].ForwardDN;
                                                break;
                                            case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingNoAnswerInternal:
                                                fwdInfo.NoAnsInt = queryDeviceResult.DeviceInformation.Forward[i].ForwardDN;
                                                break;
                                            case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingBusy:
                                                fwdInfo.Busy = queryDeviceResult.DeviceInformation.Forward[i].ForwardDN;
                                                break;
                                            case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingBusyExtended:
                                                fwdInfo.BusyExt = queryDeviceResult.DeviceInformation.Forward[i].ForwardDN;
                                                break;
                                            case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingBusyInternal:
                                                fwdInfo.BusyInt = queryDeviceResult.DeviceInformation.Forward[i].ForwardDN;
                                                break;
                                            case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingImmediate:
                                                fwdInfo.Imm = queryDeviceResult.DeviceInformation.Forward[i].ForwardDN;
                                                break;
                                            case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingImmediateExtended:
                                                fwdInfo.ImmExt = queryDeviceResult.DeviceInformation.Forward[i].ForwardDN;
                                                break;
                                            case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingImmediateInternal:
                                                fwdInfo.ImmInt = queryDeviceResult.DeviceInformation.Forward[i].ForwardDN;
                                                break;
                                        }
                                    }

                                    // The forwarding data belongs to the device of the pending
                                    // request for this invoke id. With no pending request, it is
                                    // discarded and dev stays null.
                                    CRequestQueue reqQueue = findDeviceRequest(invokeId);
                                    if (reqQueue != null)
                                    {
                                        reqQueue.device.m_forwardInfo = fwdInfo;
                                        dev = (Device)reqQueue.device;
                                    }
                                }
                            }
                            else if (queryDeviceResult.IsSequence_())
                            {
                                CForwardInfo fwdInfo = new CForwardInfo();
                                CRequestQueue reqQueue = null;

                                // Entries are parsed only with a manufacturer extension present.
                                // Otherwise fwdInfo stays empty but is still stored on the device
                                // below, replacing its earlier forwarding info.
                                if (queryDeviceResult.Sequence_.HasExtensions() && queryDeviceResult.Sequence_.Extensions.Manufacturer != null)
                                {
                                    int[] tmpParser = queryDeviceResult.Sequence_.Extensions.Manufacturer;
                                    // privDataType defaults to 2, so without private data the
                                    // check below fails and no entries are read.
                                    byte privDataType = 2;
                                    if (queryDeviceResult.Sequence_.Extensions.Data != null)
                                    {
                                        var data = queryDeviceResult.Sequence_.Extensions.Data.ByteArrayValue;
                                        // The last byte of the private data decides the type. An
                                        // empty byte array would throw here, go to the catch
                                        // below, and skip removeDeviceRequest.
                                        privDataType = data[data.Length - 1];
                                    }
                                    // The manufacturer identifier must have exactly seven
                                    // components with 19 as the last one, and the private data
                                    // type must be 0. Any other combination leaves fwdInfo empty.
                                    if (tmpParser.Length == 7 && tmpParser[6] == 19 && privDataType == 0)
                                    {
                                        int numItems = queryDeviceResult.Sequence_.DeviceInformation.Forward.Count;
                                        fwdInfo.Count = queryDeviceResult.Sequence_.DeviceInformation.Forward.Count;
                                        for (int i = 0; i < numItems; i++)
                                        {
                                            switch ((CSTAp1V3.CSTA_device_feature_types.ForwardingType)
                                                m_domain.ProviderCSTA1_Monitor.m_Profile.ApplyValue(
                                                    queryDeviceResult.Sequence_.DeviceInformation.Forward[i].ForwardingType))
                                            {
                                                case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingNoAnswer:
                                                    fwdInfo.NoAns = queryDeviceResult.Sequence_.DeviceInformation.Forward[i].ForwardDN;
                                                    break;
                                                case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingNoAnswerExtended:
                                                    fwdInfo.NoAnsExt = queryDeviceResult.Sequence_.DeviceInformation.Forward[i].ForwardDN;
                                                    break;
                                                case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingNoAnswerInternal:
                                                    fwdInfo.NoAnsInt = queryDeviceResult.Sequence_.DeviceInformation.Forward[i].ForwardDN;
                                                    break;
                                                case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingBusy:
                                                    fwdInfo.Busy = queryDeviceResult.Sequence_.DeviceInformation.Forward[i].ForwardDN;
                                                    break;
                                                case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingBusyExtended:
                                                    fwdInfo.BusyExt = queryDeviceResult.Sequence_.DeviceInformation.Forward[i].ForwardDN;
                                                    break;
                                                case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingBusyInternal:
                                                    fwdInfo.BusyInt = queryDeviceResult.Sequence_.DeviceInformation.Forward[i].ForwardDN;
                                                    break;
                                                case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingImmediate:
                                                    fwdInfo.Imm = queryDeviceResult.Sequence_.DeviceInformation.Forward[i].ForwardDN;
                                                    break;
                                                case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingImmediateExtended:
                                                    fwdInfo.ImmExt = queryDeviceResult.Sequence_.DeviceInformation.Forward[i].ForwardDN;
                                                    break;
                                                case CSTAp1V3.CSTA_device_feature_types.ForwardingType.callForwardingImmediateInternal:
                                                    fwdInfo.ImmInt = queryDeviceResult.Sequence_.DeviceInformation.Forward[i].ForwardDN;
                                                    break;
                                            }
                                        }
                                    }
                                }
                                // The lookup happens whether or not entries were parsed, so a
                                // failed manufacturer check still resets the requesting device's
                                // forward info.
                                reqQueue = findDeviceRequest(invokeId);
                                if (reqQueue != null)
                                {
                                    reqQueue.device.m_forwardInfo = fwdInfo;
                                    dev = (Device)reqQueue.device;
                                }
                            }
                            else if (queryDeviceResult.DeviceInformation.IsAgentState())
                            {
                            }
                        }
                        else if (m_pdu.ReturnResult.Result.Result is CSTAp1V3.CSTA_snapshot_device.SnapshotDeviceResult)
                        {
                            // The snapshot result is only matched to its device by invoke id and
                            // provider; its contents are not applied here.
                            dev = Devices.GetByInvIdProviderId(invokeId, providerId) as Device;
                            CSTAp1V3.CSTA_snapshot_device.SnapshotDeviceResult SnapResult = (CSTAp1V3.CSTA_snapshot_device.SnapshotDeviceResult)m_pdu.ReturnResult.Result.Result;
                        }
                    }
                    // Runs for every ReturnResult, with or without a result body, after the
                    // query-device branch has read the pending entry. The order matters because
                    // findDeviceRequest needs that entry to still be present.
                    removeDeviceRequest(invokeId, m_pdu);
                }
            }
            catch (Exception ep)
            {
                // An exception skips the request removal above. dev keeps whatever value it had
                // when the exception was thrown.
                ClTraceEvt.WriteEvt(TWS_CSTAMonitorService.Properties.Resources.MSG_S_9958, EventLogEntryType.Error, new object[] { m_domain.Name, ep.Message, ep.Source, ep.StackTrace });
            }
            return dev;
        }

        #endregion
    }
}
