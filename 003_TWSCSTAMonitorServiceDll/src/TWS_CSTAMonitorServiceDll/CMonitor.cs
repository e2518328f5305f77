/*
 * Applies a decoded ServiceResponsePDU to the matching Device in Devices and returns that device,
 * or null when none is found. The three DecodeCSTAp3Ed3XmlreturnResult overloads test the PDU
 * against response kinds in a fixed if/else order, so only the first matching branch runs. They
 * differ mainly in how they find the device: a caller-supplied key, the currentStartMonitor field
 * or a tel URI in the response extensions, or the invoke id together with the provider. Along the
 * way they write the device's cross id, consultation reference and forwarding info, set
 * m_evtServiceCx after a monitor start, count audit replies on the provider, and clear the pending
 * request for the invoke id.
 */
namespace Telvirex.TWS.Server.CTI
{
    using Telvirex.TWS.GenericClass;
    using System;
    using System.Diagnostics;

    using TWS_Constants;
    using TWS_Database;
    using TWS_Interfaces;
    using TWS_Logger;
    using Unigone.Asn1RT.Type;
    using CSTAp3XMLEd3.Ed3;
    using CSTAp3XMLEd3.PDUS;

    public partial class CMonitor : CGenericMonitor, IMonitor, IGenericMonitor
    {
        /// <summary>
        /// Overload for callers that already know the device key: most branches look up
        /// Devices[device] directly, but the consultation branch takes the device from the response
        /// extensions instead. After a branch runs, the pending request for invokeId is removed.
        /// Any exception is logged and skips that removal; the return value is then whatever
        /// device2 held when the exception was thrown, so it can be non-null even though the update
        /// did not finish.
        /// </summary>
        public Device DecodeCSTAp3Ed3XmlreturnResult(string providerId, string device, long invokeId, ref ServiceResponsePDU m_pdu)
        {
            // Stays null when no branch matches or the lookup fails, and that null is what the
            // caller gets back.
            Device device2 = null;
            try
            {
                // An error PDU is handed to the device as is; nothing in this method reads or
                // interprets the error code.
                if (m_pdu.IsCSTAErrorCode())
                {
                    CSTAErrorCode cSTAErrorCode = m_pdu.CSTAErrorCode;
                    // The "as Device" cast yields null for an entry of any other type, and the
                    // null check below then skips the callback.
                    device2 = Devices[device] as Device;
                    if (device2 != null)
                    {
                        // The device handles the error itself, using the provider id to know which
                        // link reported it.
                        device2.onCSTAp3Ed3XmlCSTAErrorCode(providerId, cSTAErrorCode);
                    }
                }
                else if (m_pdu.IsMonitorStartResponse())
                {
                    MonitorStartResponse monitorStartResponse = m_pdu.MonitorStartResponse;
                    monitorStartResponse.monitorCrossRefID().PrintableValue.ToString();
                    // The device comes from the caller-supplied key, not from the cross reference
                    // in the response.
                    device2 = Devices[device] as Device;
                    if (device2 != null)
                    {
                        // The device receives the whole response and takes the monitor cross
                        // reference from it.
                        device2.onCSTAp3Ed3XmlMonitorStartResult(providerId, monitorStartResponse);
                    }
                    // Set runs even when no device was found, so m_evtServiceCx is signalled for
                    // every monitor start response this branch handles.
                    this.m_evtServiceCx.Set();
                }
                else if (m_pdu.IsMonitorStopResponse())
                {
                    MonitorStopResponse monitorStopResponse = m_pdu.MonitorStopResponse;
                    device2 = Devices[device] as Device;
                    if (device2 != null)
                    {
                        // Clearing m_CrossId removes the monitor cross reference the device held;
                        // the stop response itself is not read further.
                        device2.m_CrossId = null;
                    }
                }
                else if (m_pdu.IsRequestSystemStatusResponse())
                {
                    RequestSystemStatusResponse requestSystemStatusResponse = m_pdu.RequestSystemStatusResponse;
                    // Unlike the other lookups this is a direct cast, so an entry of another type
                    // throws InvalidCastException, which the catch logs; removeDeviceRequest is
                    // then skipped.
                    device2 = (Device)Devices[device];
                    if (device2 != null)
                    {
                        // The device gets the status response together with the provider id.
                        device2.onCSTAp3Ed3XmlRequestSystemStatusResponse(providerId, requestSystemStatusResponse);
                    }
                }
                else if (m_pdu.IsMakeCallResponse())
                {
                    MakeCallResponse makeCallResponse = m_pdu.MakeCallResponse;
                    device2 = Devices[device] as Device;
                    if (device2 != null)
                    {
                        // The make-call result is passed to the device unchanged.
                        device2.onMakeCalltResponse(providerId, makeCallResponse);
                    }
                }
                else if (m_pdu.IsConsultationCallResponse())
                {
                    ConsultationCallResponse consultationCallResponse = m_pdu.ConsultationCallResponse;
                    // The caller's device key is ignored here. The key comes from the tel URI in
                    // the response extensions, and a null result skips the update.
                    string device3 = ExtractDeviceFromURITel(consultationCallResponse.Extensions.PrintableValue);
                    if (device3 != null)
                    {
                        device2 = Devices[device3] as Device;
                        if (device2 != null)
                        {
                            // Stores the printable form of the initiated call as the device's
                            // consultation call reference, replacing any previous value.
                            device2.m_CCORef = consultationCallResponse.InitiatedCall.PrintableValue;
                        }
                    }
                }
                else if (m_pdu.IsSetForwardingResponse())
                {
                    GetForwardingResponse getForwardingResponse = m_pdu.IsGetForwardingResponse() ? m_pdu.GetForwardingResponse : null;
                    // The forwarding info is built into a fresh CForwardInfo and is attached only
                    // when both the device and the response exist.
                    device2 = Devices[device] as Device;
                    var forwardInfoT = new CForwardInfo();
                    int num;
                    if (device2 != null && getForwardingResponse != null)
                    {
                        num = (int)getForwardingResponse.ForwardingList.Length;
                        // Count is the number of list items, active or not, so it can be larger
                        // than the number of fields filled in below.
                        forwardInfoT.Count = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list.Count;
                        for (int i = 0; i < forwardInfoT.Count; i++)
                        {
                            // Only active entries are copied, so an inactive entry leaves its
                            // field at the default of a new CForwardInfo. When two active entries
                            // share a type, the later one wins.
                            if (((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardStatus)
                            {
                                switch (((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardingType)
                                {
                                    // Each forwarding type value goes to its own field: 9, 10 and
                                    // 11 go to the NoAns fields, 0, 1 and 2 to the Busy fields,
                                    // and 8, 6 and 7 to the Imm fields.
                                    case 9L:
                                        // The number goes through telFromTelURI, and any "tel:"
                                        // left in the result is then removed. For example, a
                                        // result of "tel:4321" is stored as "4321". A null result
                                        // would make Replace throw, and the catch would handle it.
                                        forwardInfoT.NoAns = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.NoAns = forwardInfoT.NoAns.Replace("tel:", "");
                                        continue;
                                    case 10L:
                                        forwardInfoT.NoAnsExt = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.NoAnsExt = forwardInfoT.NoAnsExt.Replace("tel:", "");
                                        continue;
                                    case 11L:
                                        forwardInfoT.NoAnsInt = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.NoAnsInt = forwardInfoT.NoAnsInt.Replace("tel:", "");
                                        continue;
                                    case 0L:
                                        forwardInfoT.Busy = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.Busy = forwardInfoT.Busy.Replace("tel:", "");
                                        continue;
                                    case 1L:
                                        forwardInfoT.BusyExt = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.BusyExt = forwardInfoT.BusyExt.Replace("tel:", "");
                                        continue;
                                    case 2L:
                                        forwardInfoT.BusyInt = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.BusyInt = forwardInfoT.BusyInt.Replace("tel:", "");
                                        continue;
                                    case 8L:
                                        forwardInfoT.Imm = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.Imm = forwardInfoT.Imm.Replace("tel:", "");
                                        continue;
                                    case 6L:
                                        forwardInfoT.ImmExt = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.ImmExt = forwardInfoT.ImmExt.Replace("tel:", "");
                                        continue;
                                    case 7L:
                                        forwardInfoT.ImmInt = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.ImmInt = forwardInfoT.ImmInt.Replace("tel:", "");
                                        continue;
                                    // Any other type value is skipped without an error, although
                                    // it is still counted in Count.
                                    default:
                                        continue;
                                }
                            }
                        }
                    }
                    if (device2 != null && getForwardingResponse != null)
                    {
                        // Replaces the device's whole m_forwardInfo, so a forwarding type missing
                        // from this response is reset rather than kept from earlier data.
                        device2.m_forwardInfo = forwardInfoT;
                    }
                }
                else if (m_pdu.IsGetForwardingResponse())
                {
                    GetForwardingResponse getForwardingResponse = m_pdu.GetForwardingResponse;
                    // Here the device comes from the caller-supplied key, unlike the other
                    // overloads, which read it from the response.
                    device2 = Devices[device] as Device;
                    var forwardInfoT = new CForwardInfo();
                    int num;
                    // Without the device the list is not read at all, since the conversions below
                    // need the device's telFromTelURI.
                    if (device2 != null)
                    {
                        num = (int)getForwardingResponse.ForwardingList.Length;
                        forwardInfoT.Count = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list.Count;
                        for (int i = 0; i < forwardInfoT.Count; i++)
                        {
                            // Same rule as above: only active entries fill a field, and a repeated
                            // type keeps the last active entry.
                            if (((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardStatus)
                            {
                                switch (((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardingType)
                                {
                                    case 9L:
                                        // Numbers are normalised the same way as in the branch
                                        // above: telFromTelURI first, then every "tel:" is
                                        // removed.
                                        forwardInfoT.NoAns = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.NoAns = forwardInfoT.NoAns.Replace("tel:", "");
                                        continue;
                                    case 10L:
                                        forwardInfoT.NoAnsExt = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.NoAnsExt = forwardInfoT.NoAnsExt.Replace("tel:", "");
                                        continue;
                                    case 11L:
                                        forwardInfoT.NoAnsInt = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.NoAnsInt = forwardInfoT.NoAnsInt.Replace("tel:", "");
                                        continue;
                                    case 0L:
                                        forwardInfoT.Busy = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.Busy = forwardInfoT.Busy.Replace("tel:", "");
                                        continue;
                                    case 1L:
                                        forwardInfoT.BusyExt = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.BusyExt = forwardInfoT.BusyExt.Replace("tel:", "");
                                        continue;
                                    case 2L:
                                        forwardInfoT.BusyInt = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.BusyInt = forwardInfoT.BusyInt.Replace("tel:", "");
                                        continue;
                                    case 8L:
                                        forwardInfoT.Imm = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.Imm = forwardInfoT.Imm.Replace("tel:", "");
                                        continue;
                                    case 6L:
                                        forwardInfoT.ImmExt = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.ImmExt = forwardInfoT.ImmExt.Replace("tel:", "");
                                        continue;
                                    case 7L:
                                        forwardInfoT.ImmInt = device2.telFromTelURI(((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number);
                                        forwardInfoT.ImmInt = forwardInfoT.ImmInt.Replace("tel:", "");
                                        continue;
                                    // Types outside the nine handled values are ignored.
                                    default:
                                        continue;
                                }
                            }
                        }
                    }
                    if (device2 != null)
                    {
                        // The new CForwardInfo replaces the old one as a whole; fields are not
                        // merged.
                        device2.m_forwardInfo = forwardInfoT;
                    }
                }

                // Runs after every branch, including when no branch matched, but not after an
                // exception.
                removeDeviceRequest(invokeId);
            }
            catch (Exception ex)
            {
                // Logs under the domain name with message, source and stack trace; the exception
                // is not rethrown.
                ClTraceEvt.WriteEvt("Unhandled: ", EventLogEntryType.Error, m_domain.Name, ex.Message, ex.Source, ex.StackTrace);
            }
            return device2;
        }

        /// <summary>
        /// Overload for responses that come without a device key or invoke id. Each branch finds
        /// its own device, either from currentStartMonitor or from a tel URI in the response. It
        /// also handles system status responses, which none of the other overloads handle.
        /// </summary>
        public Device DecodeCSTAp3Ed3XmlreturnResult(string providerId, ref ServiceResponsePDU m_pdu)
        {
            Device device = null;
            // invokeId stays 0 throughout, so removeDeviceRequest below is always called with 0.
            long invokeId = 0L;
            try
            {
                if (m_pdu.IsMonitorStartResponse())
                {
                    MonitorStartResponse monitorStartResponse = m_pdu.MonitorStartResponse;
                    monitorStartResponse.monitorCrossRefID().PrintableValue.ToString();
                    // The device is taken from the currentStartMonitor field, not from the
                    // response, so that field must name the device whose start this response
                    // answers.
                    string text = currentStartMonitor;
                    device = Devices[text] as Device;
                    if (device != null)
                    {
                        device.onCSTAp3Ed3XmlMonitorStartResult(providerId, monitorStartResponse);
                    }
                    // Signalled whether or not the device lookup succeeded.
                    m_evtServiceCx.Set();
                }
                else if (m_pdu.IsMonitorStopResponse())
                {
                    MonitorStopResponse monitorStopResponse = m_pdu.MonitorStopResponse;
                    // The device key is parsed from the tel URI in the stop response extensions. A
                    // null key, or a key with no matching Device, leaves the cross id untouched.
                    string device2 = ExtractDeviceFromURITel(monitorStopResponse.Extensions.PrintableValue);
                    if (device2 != null)
                    {
                        device = Devices[device2] as Device;
                        if (device != null)
                        {
                            device.m_CrossId = null;
                        }
                    }
                }
                else if (m_pdu.IsSystemStatusResponse())
                {
                    // A system status response only increments m_RecvAudit on the provider for
                    // providerId, whose entry is cast to CGenericProvider. The response content is
                    // not read, and the method returns null for it.
                    SystemStatusResponse systemStatusResponse = m_pdu.SystemStatusResponse;
                    ((CGenericProvider)genericProvider[providerId]).m_RecvAudit++;
                }
                else if (m_pdu.IsMakeCallResponse())
                {
                    MakeCallResponse makeCallResponse = m_pdu.MakeCallResponse;
                }
                else if (m_pdu.IsConsultationCallResponse())
                {
                    ConsultationCallResponse consultationCallResponse = m_pdu.ConsultationCallResponse;
                    // Same as in the first overload: the device comes from the extensions URI, and
                    // the initiated call becomes its consultation reference.
                    string device3 = ExtractDeviceFromURITel(consultationCallResponse.Extensions.PrintableValue);
                    if (device3 != null)
                    {
                        device = Devices[device3] as Device;
                        if (device != null)
                        {
                            device.m_CCORef = consultationCallResponse.InitiatedCall.PrintableValue;
                        }
                    }
                }
                else if (m_pdu.IsGetForwardingResponse())
                {
                    GetForwardingResponse getForwardingResponse = m_pdu.GetForwardingResponse;
                    int num = (int)getForwardingResponse.ForwardingList.Length;
                    var forwardInfoT = new CForwardInfo();
                    // Count again covers every list item, whether active or not.
                    forwardInfoT.Count = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list.Count;
                    for (int i = 0; i < forwardInfoT.Count; i++)
                    {
                        // Only active entries are copied; the last active entry of a given type
                        // wins.
                        if (((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardStatus)
                        {
                            switch (((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardingType)
                            {
                                case 9L:
                                    // In this overload the number is stored raw, without
                                    // telFromTelURI or removal of "tel:". A device updated here
                                    // can therefore hold URI-form numbers that the first overload
                                    // would have stripped.
                                    forwardInfoT.NoAns = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 10L:
                                    forwardInfoT.NoAnsExt = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 11L:
                                    forwardInfoT.NoAnsInt = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 0L:
                                    forwardInfoT.Busy = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 1L:
                                    forwardInfoT.BusyExt = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 2L:
                                    forwardInfoT.BusyInt = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 8L:
                                    forwardInfoT.Imm = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 6L:
                                    forwardInfoT.ImmExt = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 7L:
                                    forwardInfoT.ImmInt = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                // Unhandled type values are skipped.
                                default:
                                    continue;
                            }
                        }
                    }
                    // The list is decoded before the device is known; if the extensions give no
                    // key or no Device, the decoded info is dropped.
                    string device4 = ExtractDeviceFromURITel(getForwardingResponse.Extensions.PrintableValue);
                    if (device4 != null)
                    {
                        device = Devices[device4] as Device;
                        if (device != null)
                        {
                            // Replaces the device's forwarding info as a whole.
                            device.m_forwardInfo = forwardInfoT;
                        }
                    }
                }

                removeDeviceRequest(invokeId);
            }
            catch (Exception ex)
            {
                // Same logging as in the first overload; device may already be set when an
                // exception is caught.
                ClTraceEvt.WriteEvt("Unhandled: ", EventLogEntryType.Error, m_domain.Name, ex.Message, ex.Source, ex.StackTrace);
            }
            return device;
        }

        /// <summary>
        /// Overload driven by the invoke id: it finds a monitor start's device through the invoke
        /// id and provider, and forwarding info through the pending request for invokeID. The
        /// pending request is removed at the end unless an exception occurs first.
        /// </summary>
        public Device DecodeCSTAp3Ed3XmlreturnResult(string providerId, long invokeID, ref ServiceResponsePDU m_pdu)
        {
            Device device = null;
            try
            {
                if (m_pdu.IsMonitorStartResponse())
                {
                    MonitorStartResponse monitorStartResponse = m_pdu.MonitorStartResponse;
                    monitorStartResponse.monitorCrossRefID().PrintableValue.ToString();
                    // The lookup uses both the invoke id and the provider, so equal invoke ids on
                    // different providers do not collide. It runs while holding the provider
                    // entry's lock.
                    lock (genericProvider[providerId]) device = Devices.GetByInvIdProviderId(invokeID, providerId) as Device; // the device keeps the link locked until it has the invoke id
                    if (device != null)
                    {
                        device.onCSTAp3Ed3XmlMonitorStartResult(providerId, monitorStartResponse);
                    }
                    // Set runs even when no device matched the invoke id.
                    this.m_evtServiceCx.Set();
                }
                else if (m_pdu.IsMonitorStopResponse())
                {
                    MonitorStopResponse monitorStopResponse = m_pdu.MonitorStopResponse;
                    // The device key comes from the extensions URI; a null key leaves every device
                    // unchanged.
                    string device2 = ExtractDeviceFromURITel(monitorStopResponse.Extensions.PrintableValue);
                    if (device2 != null)
                    {
                        device = Devices[device2] as Device;
                        if (device != null)
                        {
                            device.m_CrossId = null;
                        }
                    }
                }
                else if (m_pdu.IsSystemStatusResponse())
                {
                    // The content is ignored; the reply only raises the provider's m_RecvAudit
                    // count.
                    SystemStatusResponse systemStatusResponse = m_pdu.SystemStatusResponse;
                    ((CGenericProvider)genericProvider[providerId]).m_RecvAudit++;
                }
                else if (m_pdu.IsMakeCallResponse())
                {
                    MakeCallResponse makeCallResponse = m_pdu.MakeCallResponse;
                }
                else if (m_pdu.IsConsultationCallResponse())
                {
                    ConsultationCallResponse consultationCallResponse = m_pdu.ConsultationCallResponse;
                    string device3 = null;
                    // The device number inside the initiated call is preferred. The extensions URI
                    // is used only when initiatedCall().choice().deviceID().number() returns null.
                    if (consultationCallResponse.initiatedCall().choice().deviceID().number() != null)
                    {
                        device3 = ExtractDeviceFromURITel(consultationCallResponse.initiatedCall().choice().deviceID().number().StringValue);
                    }
                    else
                    {
                        device3 = ExtractDeviceFromURITel(consultationCallResponse.Extensions.PrintableValue);
                    }
                    if (device3 != null)
                    {
                        device = Devices[device3] as Device;
                        if (device != null)
                        {
                            // The printable initiated call is stored as the consultation
                            // reference, the same as in the other overloads.
                            device.m_CCORef = consultationCallResponse.InitiatedCall.PrintableValue;
                        }
                    }
                }
                else if (m_pdu.IsGetForwardingResponse())
                {
                    GetForwardingResponse getForwardingResponse = m_pdu.GetForwardingResponse;
                    int num = (int)getForwardingResponse.ForwardingList.Length;
                    var forwardInfoT = new CForwardInfo();
                    // Count covers every list item; the loop below fills fields only from active
                    // entries.
                    forwardInfoT.Count = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list.Count;
                    for (int i = 0; i < forwardInfoT.Count; i++)
                    {
                        // An inactive entry leaves its field unset, and a repeated active type
                        // keeps the last entry.
                        if (((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardStatus)
                        {
                            switch (((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardingType)
                            {
                                case 9L:
                                    // Numbers are stored raw at first; only some of them are
                                    // converted further down, depending on the PBX type.
                                    forwardInfoT.NoAns = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 10L:
                                    forwardInfoT.NoAnsExt = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 11L:
                                    forwardInfoT.NoAnsInt = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 0L:
                                    forwardInfoT.Busy = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 1L:
                                    forwardInfoT.BusyExt = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 2L:
                                    forwardInfoT.BusyInt = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 8L:
                                    forwardInfoT.Imm = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 6L:
                                    forwardInfoT.ImmExt = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                case 7L:
                                    forwardInfoT.ImmInt = ((ForwardList)getForwardingResponse.ForwardingList).ForwardListItem_list[i].ForwardDN.Number;
                                    continue;
                                // Any other forwarding type is ignored.
                                default:
                                    continue;
                            }
                        }
                    }
                    string text = string.Empty;
                    // The pending request for this invoke id gives the device name first. The
                    // extensions URI is only a fallback, used when no such request is found. This
                    // lookup has to come before removeDeviceRequest below, which deletes that
                    // request.
                    var deviceRequestT = this.findDeviceRequest(invokeID);
                    if (deviceRequestT != null)
                    {
                        // m_Device of the requesting device is used as the key into Devices.
                        text = deviceRequestT.device.m_Device;
                    }
                    else
                    {
                        text = ExtractDeviceFromURITel(getForwardingResponse.Extensions.PrintableValue);
                    }
                    device = Devices[text] as Device;
                    if (device != null)
                    {
                        // Only for this PBX type are the numbers passed through telFromTelURI.
                        // Even then only Busy, Imm and NoAns are converted; their Ext and Int
                        // variants stay raw.
                        if (device.m_pbxType == EPbxType.PT_MATCND_OMNIPCX_ENTERPRISE_CSTA)
                        {
                            forwardInfoT.Busy = device.telFromTelURI(forwardInfoT.Busy);
                            forwardInfoT.Imm = device.telFromTelURI(forwardInfoT.Imm);
                            forwardInfoT.NoAns = device.telFromTelURI(forwardInfoT.NoAns);
                        }
                        // Replaces the whole forwarding info on the device.
                        device.m_forwardInfo = forwardInfoT;
                    }
                    else
                    {
                        // An unknown device is written to the trace rather than thrown, and the
                        // method then returns null.
                        ClTrace.WriteLine("DecodeCSTAp3Ed3XmlreturnResult.get-forward: device is null");
                    }
                }
                // The pending request is removed after the forwarding lookup above has used it; an
                // exception anywhere earlier skips this removal.
                removeDeviceRequest(invokeID);
            }
            catch (Exception ex)
            {
                // Logs the failure with the domain name and returns the device found so far, which
                // may be null.
                ClTraceEvt.WriteEvt("Unhandled: ", EventLogEntryType.Error, m_domain.Name, ex.Message, ex.Source, ex.StackTrace);
            }
            return device;
        }
    }
}
