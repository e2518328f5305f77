/*
 * Decodes raw CTI data that a provider delivers, picks the decoder from the event's PBX type, and
 * hands each decoded CSTA event to the Device it belongs to. The entry point is
 * onProviderDataReceived, which runs under a lock on this monitor. It decodes the bytes (or takes
 * an already decoded object) into one of several forms: ACSE, CSTA phase I/II/III ROS, or CSTA
 * phase III XML edition 3 or 4. Each DecodeCSTA* dispatcher then branches on the PDU kind and
 * routes events to a Device from the shared Devices list, found by device name or by monitor
 * cross-reference id. After decoding, the raw event is passed on to lcsDispatchEvent when no
 * device claimed it or the device allows dispatch.
 */
using Telvirex.TWS.GenericClass;
using CSTAp3V3.ACSE_1;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Unigone.Asn1RT;

namespace Telvirex.TWS.Server.CTI
{
    public partial class CMonitor : CGenericMonitor, IMonitor
    {
        /// <summary>
        /// Returns the monitor cross-reference id of an edition 4 XML event, or null when the event
        /// is none of the sixteen types tested. The checks run in a fixed order and the first type
        /// that matches wins. Each branch casts the event-specific property to its concrete Ed4
        /// class to read MonitorCrossRefID.
        /// </summary>
        public string getCrossRefId(ref CSTAp3XMLEd4.PDUS.EventPDU m_pdu)
        {
            if (m_pdu.IsBackInServiceEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.BackInServiceEvent)m_pdu.BackInServiceEvent).MonitorCrossRefID;
            }

            if (m_pdu.IsServiceInitiatedEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.ServiceInitiatedEvent)m_pdu.ServiceInitiatedEvent).MonitorCrossRefID;
            }

            if (m_pdu.IsOriginatedEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.OriginatedEvent)m_pdu.OriginatedEvent).MonitorCrossRefID;
            }

            if (m_pdu.IsDeliveredEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.DeliveredEvent)m_pdu.DeliveredEvent).MonitorCrossRefID;
            }

            if (m_pdu.IsEstablishedEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.EstablishedEvent)m_pdu.EstablishedEvent).MonitorCrossRefID;
            }

            if (m_pdu.IsCallClearedEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.CallClearedEvent)m_pdu.CallClearedEvent).MonitorCrossRefID;
            }

            if (m_pdu.IsConnectionClearedEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.ConnectionClearedEvent)m_pdu.ConnectionClearedEvent).MonitorCrossRefID;
            }

            if (m_pdu.IsHeldEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.HeldEvent)m_pdu.HeldEvent).MonitorCrossRefID;
            }

            if (m_pdu.IsConferencedEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.ConferencedEvent)m_pdu.ConferencedEvent).MonitorCrossRefID;
            }

            if (m_pdu.IsDivertedEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.DivertedEvent)m_pdu.DivertedEvent).MonitorCrossRefID;
            }

            if (m_pdu.IsFailedEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.FailedEvent)m_pdu.FailedEvent).MonitorCrossRefID;
            }

            if (m_pdu.IsOfferedEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.OfferedEvent)m_pdu.OfferedEvent).MonitorCrossRefID;
            }

            if (m_pdu.IsOutOfServiceEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.OutOfServiceEvent)m_pdu.OutOfServiceEvent).MonitorCrossRefID;
            }

            if (m_pdu.IsQueuedEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.QueuedEvent)m_pdu.QueuedEvent).MonitorCrossRefID;
            }

            if (m_pdu.IsRetrievedEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.RetrievedEvent)m_pdu.RetrievedEvent).MonitorCrossRefID;
            }

            if (m_pdu.IsTransferedEvent())
            {
                return ((CSTAp3XMLEd4.Ed4.TransferedEvent)m_pdu.TransferedEvent).MonitorCrossRefID;
            }

            // Any event type not tested above, for example one without a MonitorCrossRefID, ends
            // here, and callers then have no cross-ref to route by.
            return null;
        }

        /// <summary>
        /// Routes an edition 3 XML event to the device whose monitor cross-reference id matches,
        /// and returns that device, or null when there is no cross-ref, no match or an exception.
        /// Callers use this path when the raw data carries no device name.
        /// </summary>
        public Device DecodeCSTAp3Ed3XmlInvoke(string providerId, ref CSTAp3XMLEd3.PDUS.EventPDU m_pdu)
        {
            Device device = null;
            try
            {
                // The provider lookup result is discarded. If the indexer throws, the catch below
                // logs the exception and the method returns null.
                _ = genericProvider[providerId];
                string szCrossRef = null;
                szCrossRef = getCrossRefId(ref m_pdu);
                // An event without a cross-ref is not routed, so the method returns null.
                if (szCrossRef != null)
                {
                    // The lookup is scoped to this provider, so the same cross-ref string from two
                    // providers resolves to different devices. The as-cast yields null if the
                    // entry is not a Device.
                    device = Devices.GetByCrossId(providerId, szCrossRef) as Device;
                    if (device != null && device != null)
                    {
                        // The device applies the event to its own state. If this throws, the
                        // device found so far is still returned after the exception is logged.
                        device.onCSTAp3Ed3XmlEventReportArgument(m_pdu);
                    }
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(67758), EventLogEntryType.Error, m_domain.Name, ex.Message, ex.Source, ex.StackTrace);
            }
            return device;
        }

        /// <summary>
        /// Edition 4 counterpart of DecodeCSTAp3Ed3XmlInvoke. It resolves the device by monitor
        /// cross-reference id, lets it handle the event, and returns it or null.
        /// </summary>
        public Device DecodeCSTAp3Ed4XmlInvoke(string providerId, ref CSTAp3XMLEd4.PDUS.EventPDU m_pdu)
        {
            Device device = null;
            try
            {
                _ = genericProvider[providerId];
                string szCrossRef = null;
                szCrossRef = getCrossRefId(ref m_pdu);
                // The cross-ref goes to GetByCrossId whether or not getCrossRefId found one. Any
                // exception from the lookup or from the device handler is logged below.
                device = (Devices.GetByCrossId(providerId, szCrossRef) as Device);
                if (device != null && device != null)
                {
                    device.onCSTAp3Ed4XmlEventReportArgument(m_pdu);
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(67758), EventLogEntryType.Error, m_domain.Name, ex.Message, ex.Source, ex.StackTrace);
            }
            return device;
        }

        /// <summary>
        /// Routes an edition 3 XML event by device name rather than by cross-ref, and returns the
        /// device or null. The device name comes from the provider's event arguments.
        /// </summary>
        public Device DecodeCSTAp3Ed3XmlEvent(string providerId, string device, ref CSTAp3XMLEd3.PDUS.EventPDU m_pdu)
        {
            Device dev = null;
            try
            {
                // The indexer result is as-cast, so an entry that is not a Device gives null and
                // the event is dropped.
                dev = (Devices[device] as Device);
                if (dev != null)
                {
                    dev.onCSTAp3Ed3XmlEventReportArgument(m_pdu);
                    // Only for Genesys devices does a failed event also trigger connection
                    // cleanup. The device handles the event first, so the cleanup sees the
                    // device's updated state.
                    if (dev.m_pbxType == TWS_Constants.EPbxType.Genesys && m_pdu.IsFailedEvent())
                    {
                        // The cleanup runs on a thread-pool thread after this method returns and
                        // receives the same PDU object. It is not covered by this method's
                        // try/catch or by the caller's lock.
                        ThreadPool.QueueUserWorkItem(connectionCleanerWorkerThread, m_pdu);
                    }
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(67758), EventLogEntryType.Error, m_domain.Name, ex.Message, ex.Source, ex.StackTrace);
            }
            return dev;
        }

        /// <summary>
        /// Edition 4 counterpart of DecodeCSTAp3Ed3XmlEvent. It looks the device up by name and
        /// hands it the event, with no PBX-specific follow-up.
        /// </summary>
        public Device DecodeCSTAp3Ed4XmlEvent(string providerId, string device, ref CSTAp3XMLEd4.PDUS.EventPDU m_pdu)
        {
            Device dev = null;
            try
            {
                dev = (Devices[device] as Device);
                if (dev != null)
                {
                    dev.onCSTAp3Ed4XmlEventReportArgument(m_pdu);
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(67758), EventLogEntryType.Error, m_domain.Name, ex.Message, ex.Source, ex.StackTrace);
            }
            return dev;
        }

        /// <summary>
        /// Dispatches a CSTA phase I ROS PDU to the matching handler in a fixed order:
        /// return-error, then return-result, then invoke. The returned device is whatever that
        /// handler produces.
        /// </summary>
        public Device DecodeCSTAp1(string providerId, ref CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
        {
            if (m_pdu.IsReturnError())
            {
                return DecodeCSTAp1returnError(providerId, ref m_pdu);
            }
            if (m_pdu.IsReturnResult())
            {
                return DecodeCSTAp1returnResult(providerId, ref m_pdu);
            }
            if (m_pdu.IsInvoke())
            {
                return DecodeCSTAp1invoke(providerId, ref m_pdu);
            }
            // A reject PDU, or any other kind, is not decoded further. The IsReject result is
            // discarded and null is returned, so the caller treats the data as unclaimed.
            m_pdu.IsReject();
            return null;
        }

        /// <summary>
        /// Same dispatch as DecodeCSTAp1, for CSTA phase II ROS PDUs.
        /// </summary>
        public Device DecodeCSTAp2(string providerId, ref CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
        {
            if (m_pdu.IsReturnError())
            {
                return DecodeCSTAp2returnError(providerId, ref m_pdu);
            }
            if (m_pdu.IsReturnResult())
            {
                return DecodeCSTAp2returnResult(providerId, ref m_pdu);
            }
            if (m_pdu.IsInvoke())
            {
                return DecodeCSTAp2invoke(providerId, ref m_pdu);
            }
            m_pdu.IsReject();
            return null;
        }

        /// <summary>
        /// Same dispatch as DecodeCSTAp1, for CSTA phase III ROS PDUs.
        /// </summary>
        public Device DecodeCSTAp3(string providerId, ref CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
        {
            if (m_pdu.IsReturnError())
            {
                return DecodeCSTAp3returnError(providerId, ref m_pdu);
            }
            if (m_pdu.IsReturnResult())
            {
                return DecodeCSTAp3returnResult(providerId, ref m_pdu);
            }
            if (m_pdu.IsInvoke())
            {
                return DecodeCSTAp3invoke(providerId, ref m_pdu);
            }
            m_pdu.IsReject();
            return null;
        }

        /// <summary>
        /// Edition 3 XML dispatcher for providers that name the device. Responses are matched by
        /// invoke id and device, and events go to the device named in the arguments. Service
        /// requests and other PDU kinds return null.
        /// </summary>
        public Device DecodeCSTAp3Ed3Xml(string providerId, string device, long invokeId, ref CSTAp3XMLEd3.PDUS.PDU m_pdu)
        {
            if (m_pdu.IsResponse())
            {
                CSTAp3XMLEd3.PDUS.ServiceResponsePDU m_pdu2 = m_pdu.Response;
                return DecodeCSTAp3Ed3XmlreturnResult(providerId, device, invokeId, ref m_pdu2);
            }
            if (m_pdu.IsEvent())
            {
                CSTAp3XMLEd3.PDUS.EventPDU m_pdu3 = m_pdu.Event;
                return DecodeCSTAp3Ed3XmlEvent(providerId, device, ref m_pdu3);
            }
            return null;
        }

        /// <summary>
        /// Edition 3 XML dispatcher for providers that do not name the device. Responses are
        /// matched by invoke id alone, events are routed by monitor cross-ref, and incoming service
        /// requests are handled too.
        /// </summary>
        public Device DecodeCSTAp3Ed3Xml(string providerId, long invokeId, ref CSTAp3XMLEd3.PDUS.PDU m_pdu)
        {
            if (m_pdu.IsResponse())
            {
                CSTAp3XMLEd3.PDUS.ServiceResponsePDU m_pdu2 = m_pdu.Response;
                return DecodeCSTAp3Ed3XmlreturnResult(providerId, invokeId, ref m_pdu2);
            }
            if (m_pdu.IsEvent())
            {
                CSTAp3XMLEd3.PDUS.EventPDU m_pdu3 = m_pdu.Event;
                return DecodeCSTAp3Ed3XmlInvoke(providerId, ref m_pdu3);
            }
            if (m_pdu.IsService())
            {
                CSTAp3XMLEd3.PDUS.ServicePDU m_pdu4 = m_pdu.Service;
                // The service request is processed, but no device is returned for it, so the
                // caller sees null and may forward the raw event to lcsDispatchEvent.
                DecodeCSTAp3Ed3XmlService(providerId, invokeId, ref m_pdu4);
            }
            return null;
        }

        /// <summary>
        /// Variant with neither device nor invoke id. Responses go to the result handler that takes
        /// only the provider, and events are routed by cross-ref.
        /// </summary>
        public Device DecodeCSTAp3Ed3Xml(string providerId, ref CSTAp3XMLEd3.PDUS.PDU m_pdu)
        {
            if (m_pdu.IsResponse())
            {
                CSTAp3XMLEd3.PDUS.ServiceResponsePDU m_pdu2 = m_pdu.Response;
                return DecodeCSTAp3Ed3XmlreturnResult(providerId, ref m_pdu2);
            }
            if (m_pdu.IsEvent())
            {
                CSTAp3XMLEd3.PDUS.EventPDU m_pdu3 = m_pdu.Event;
                return DecodeCSTAp3Ed3XmlInvoke(providerId, ref m_pdu3);
            }
            return null;
        }

        /// <summary>
        /// Edition 4 XML dispatcher: responses are matched by invoke id, events are routed by
        /// cross-ref, and any other PDU kind gives null.
        /// </summary>
        public Device DecodeCSTAp3Ed4Xml(string providerId, long invokeId, ref CSTAp3XMLEd4.PDUS.PDU m_pdu)
        {
            if (m_pdu.IsResponse())
            {
                CSTAp3XMLEd4.PDUS.ServiceResponsePDU m_pdu2 = m_pdu.Response;
                return DecodeCSTAp3Ed4XmlreturnResult(providerId, invokeId, ref m_pdu2);
            }
            if (m_pdu.IsEvent())
            {
                CSTAp3XMLEd4.PDUS.EventPDU m_pdu3 = m_pdu.Event;
                return DecodeCSTAp3Ed4XmlInvoke(providerId, ref m_pdu3);
            }
            return null;
        }

        /// <summary>
        /// Handles one block of data from a provider. It decodes the data according to e.m_pbxType,
        /// routes the result through the matching DecodeCSTA* dispatcher, and then raises
        /// lcsDispatchEvent for data that no device kept.
        /// </summary>
        private void onProviderDataReceived(object sender, ProviderEventArgs e)
        {
            bool bLock = false;
            Device dev = null;
            // Waits up to 1000 ms for the monitor lock on this instance. If the wait times out,
            // the timeout is logged and processing goes on without the lock. The finally block
            // releases the lock only when it was taken.
            bLock = Monitor.TryEnter(this, 1000);
            if (!bLock)
            {
                TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69248), m_domain.Name, bLock);
            }
            try
            {
                // Data whose length is not 12 is traced here. The PDU prints further down also
                // skip length-12 data on most paths.
                if (e.lgPdu != 12)
                {
                    TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69308), m_domain.Name, e.lgPdu);
                }
                try
                {
                    // Masks the high four bits of the first byte and compares them with 0x60 (96):
                    // a BER identifier of application class with the constructed bit set, which
                    // this code decodes as an ACSE association PDU. Example: first byte 0x61 gives
                    // 0x61 & 0xF0 = 0x60, so the ACSE branch runs; 0xA1 gives 0xA0, so it falls to
                    // the ROS branch. If Pdu is null, the ROS branch runs with null data.
                    if (e.Pdu != null && (e.Pdu[0] & 0xF0) == 96)
                    {
                        TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69378), m_domain.Name);
                        // Only these PBX types decode ACSE data. For any other type the data is
                        // left undecoded, dev stays null, and the event still reaches
                        // lcsDispatchEvent.
                        switch (e.m_pbxType)
                        {
                            case TWS_Constants.EPbxType.None:
                            case TWS_Constants.EPbxType.Nortel:
                            case TWS_Constants.EPbxType.GenericACSE:
                            case TWS_Constants.EPbxType.Epicenter:
                            case TWS_Constants.EPbxType.Aastra:
                                {
                                    ACSE_apdu m_pdu = new ACSE_apdu();
                                    m_ctiDecoderCSTAp3.Decode(e.Pdu, m_pdu);
                                    try
                                    {
                                        // Validation must pass before the PDU is printed and the
                                        // provider is marked started. A validation failure is only
                                        // logged, so m_evtProviderStarted is not set for that PDU.
                                        m_pdu.Validate();
                                        PrintPdu(null, m_pdu, wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(67750), e.Id);
                                        // Nortel and Aastra record the association on the provider
                                        // and signal startup. None and Epicenter only signal
                                        // startup. GenericACSE does neither.
                                        switch (e.m_pbxType)
                                        {
                                            case TWS_Constants.EPbxType.Ericsson:
                                            case TWS_Constants.EPbxType.Nortel:
                                            case TWS_Constants.EPbxType.Lucent:
                                            case TWS_Constants.EPbxType.Aastra:
                                                SetProviderAssociated(e.Id);
                                                // Setting this event releases whatever is waiting on
                                                // m_evtProviderStarted for the provider to come up.
                                                m_evtProviderStarted.Set();
                                                break;
                                            case TWS_Constants.EPbxType.None:
                                            case TWS_Constants.EPbxType.Epicenter:
                                                m_evtProviderStarted.Set();
                                                break;
                                        }
                                    }
                                    catch (Asn1ValidationException ex)
                                    {
                                        TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69514), EventLogEntryType.Error, m_domain.Name, ex.Message, ex.Source, ex.StackTrace);
                                    }
                                    break;
                                }
                        }
                    }
                    else
                    {
                        // Non-ACSE data: each group of PBX types below has its own decoder and
                        // dispatcher. Types not listed leave dev null.
                        TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69602), m_domain.Name, e.m_pbxType);
                        switch (e.m_pbxType)
                        {
                            // These PBX types speak CSTA phase II over ROS, decoded with
                            // m_ctiDecoderCSTAp2.
                            case TWS_Constants.EPbxType.Mitel:
                            case TWS_Constants.EPbxType.MitelNative:
                            case TWS_Constants.EPbxType.Ericsson:
                            case TWS_Constants.EPbxType.Priority:
                            case TWS_Constants.EPbxType.Bucomsystem:
                            case TWS_Constants.EPbxType.Sdctel:
                                {
                                    CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu9 = new CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS();
                                    m_ctiDecoderCSTAp2.Decode(e.Pdu, m_pdu9);
                                    try
                                    {
                                        // A validation failure is logged together with the decoded
                                        // PDU text, but dispatch still goes ahead with what was
                                        // decoded.
                                        m_pdu9.Validate();
                                    }
                                    catch (Asn1ValidationException ex9)
                                    {
                                        TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69514), EventLogEntryType.Error, m_domain.Name, ex9.Message, ex9.Source, ex9.StackTrace);
                                        TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69514), EventLogEntryType.Error, m_domain.Name, m_pdu9.ToString(), ex9.Source, ex9.StackTrace);
                                    }
                                    dev = DecodeCSTAp2(e.Id, ref m_pdu9);
                                    // With tracing on, the print is tagged with the device name
                                    // when a device was resolved; otherwise it is printed without
                                    // one.
                                    if (bPduTrace && dev != null)
                                    {
                                        PrintPdu(dev.m_Device, m_pdu9, wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(67750), e.Ip);
                                    }
                                    else if (bPduTrace)
                                    {
                                        PrintPdu(m_pdu9, wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(67750), e.Ip);
                                    }
                                    break;
                                }
                            case TWS_Constants.EPbxType.Avaya:
                            case TWS_Constants.EPbxType.Ucm:
                            case TWS_Constants.EPbxType.Lucent:
                                {
                                    CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu5 = new CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS();
                                    m_ctiDecoderCSTAp1.Decode(e.Pdu, m_pdu5);
                                    try
                                    {
                                        m_pdu5.Validate();
                                    }
                                    catch (Asn1ValidationException ex5)
                                    {
                                        // Validation errors are logged only for Lucent and only
                                        // when the error code is not 25. In every case dispatch
                                        // goes ahead.
                                        if (ex5.ErrorCode != 25 && e.m_pbxType == TWS_Constants.EPbxType.Lucent)
                                        {
                                            TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69514), EventLogEntryType.Error, m_domain.Name, ex5.Message, ex5.Source, ex5.StackTrace);
                                            TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69514), EventLogEntryType.Error, m_domain.Name, m_pdu5.ToString(), ex5.Source, ex5.StackTrace);
                                        }
                                    }
                                    dev = DecodeCSTAp1(e.Id, ref m_pdu5);
                                    if (bPduTrace)
                                    {
                                        if (e.lgPdu != 12 && dev != null)
                                        {
                                            PrintPdu(dev.m_Device, m_pdu5, wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(67750), e.Ip);
                                        }
                                    }
                                    break;
                                }
                            // These PBX types speak CSTA phase III over ROS, decoded with
                            // m_ctiDecoderCSTAp3. The list overlaps the ACSE types above, because
                            // which branch runs depends on the first byte.
                            case TWS_Constants.EPbxType.None:
                            case TWS_Constants.EPbxType.Nortel:
                            case TWS_Constants.EPbxType.GenericACSE:
                            case TWS_Constants.EPbxType.Epicenter:
                            case TWS_Constants.EPbxType.Aastra:
                            case TWS_Constants.EPbxType.BROADSOFT:
                            case TWS_Constants.EPbxType.EPbxType_INNOVAPHONE:
                            case TWS_Constants.EPbxType.EPbxType_CISCO_MCC:
                                {
                                    CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu10 = new CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS();
                                    m_ctiDecoderCSTAp3.Decode(e.Pdu, m_pdu10);
                                    try
                                    {
                                        m_pdu10.Validate();
                                    }
                                    catch (Asn1ValidationException ex10)
                                    {
                                        TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69514), EventLogEntryType.Error, m_domain.Name, ex10.Message, ex10.Source, ex10.StackTrace);
                                        TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69514), EventLogEntryType.Error, m_domain.Name, m_pdu10.ToString(), ex10.Source, ex10.StackTrace);
                                    }
                                    dev = DecodeCSTAp3(e.Id, ref m_pdu10);
                                    if (bPduTrace && e.lgPdu != 12 && dev != null)
                                    {
                                        // Phase III prints are tagged with e.LongId, while the
                                        // other branches use e.Ip.
                                        PrintPdu(dev.m_Device, m_pdu10, wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(67750), e.LongId);
                                    }
                                    else if (bPduTrace && e.lgPdu != 12)
                                    {
                                        PrintPdu(m_pdu10, wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(67750), e.LongId);
                                    }
                                    break;
                                }
                            // These PBX types send CSTA phase III edition 3 XML as text bytes.
                            // Some of them need the text rewritten before decoding.
                            case TWS_Constants.EPbxType.Genesys:
                            case TWS_Constants.EPbxType.AlcatelEXCallCenter:
                            case TWS_Constants.EPbxType.Enghouse:
                            case TWS_Constants.EPbxType.Calabrio:
                            case TWS_Constants.EPbxType.Grandstream:
                            case TWS_Constants.EPbxType.IpModuleSipNat:
                            case TWS_Constants.EPbxType.StrideCTI:
                            case TWS_Constants.EPbxType.IpModuleSip3Cx:
                            case TWS_Constants.EPbxType.eCSTAXmlTSAPI:
                            case TWS_Constants.EPbxType.UA_CSTA:
                                {
                                    CSTAp3XMLEd3.PDUS.PDU m_pdu6 = new CSTAp3XMLEd3.PDUS.PDU();
                                    // For Grandstream and IpModuleSipNat, the bytes are read as
                                    // UTF-8 and a marker string is replaced if present. Otherwise
                                    // the data may be dropped, or another marker stripped, before
                                    // the text is re-encoded and decoded.
                                    if (e.m_pbxType == TWS_Constants.EPbxType.Grandstream || e.m_pbxType == TWS_Constants.EPbxType.IpModuleSipNat)
                                    {
                                        UTF8Encoding ascii = new UTF8Encoding();
                                        string szString = ascii.GetString(e.Pdu);
                                        // Each test uses IndexOf > 0, so a marker found at index 0
                                        // counts as absent.
                                        if (szString.IndexOf(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69744)) > 0)
                                        {
                                            szString = szString.Replace(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69744), wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69780));
                                        }
                                        else
                                        {
                                            if (szString.IndexOf(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69814)) > 0)
                                            {
                                                // Returning here skips decoding, tracing and
                                                // lcsDispatchEvent entirely. The finally block still
                                                // releases the lock.
                                                return;
                                            }
                                            if (szString.IndexOf(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69896)) > 0)
                                            {
                                                szString = szString.Replace(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69896), "");
                                            }
                                        }
                                        m_xmlEd3Decoder.Decode(ascii.GetBytes(szString), m_pdu6);
                                    }
                                    else if (e.m_pbxType == TWS_Constants.EPbxType.IpModuleSip3Cx)
                                    {
                                        UTF8Encoding ascii2 = new UTF8Encoding();
                                        string encodedString = ascii2.GetString(e.Pdu);
                                        // For IpModuleSip3Cx the text is parsed as XML and every
                                        // element with one of three local names is removed, at any
                                        // depth and in any namespace, before the document is
                                        // re-serialized and decoded. Malformed XML makes Parse
                                        // throw, and the catch below logs it.
                                        XDocument doc = XDocument.Parse(encodedString);
                                        doc.Descendants().Where((XElement x) => x.Name.LocalName == wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69936)).Remove();
                                        doc.Descendants().Where((XElement x) => x.Name.LocalName == wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69960)).Remove();
                                        doc.Descendants().Where((XElement x) => x.Name.LocalName == wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(70008)).Remove();
                                        encodedString = doc.ToString();
                                        m_xmlEd3Decoder.Decode(ascii2.GetBytes(encodedString), m_pdu6);
                                    }
                                    else
                                    {
                                        // Other XML types are decoded straight from the raw bytes.
                                        m_xmlEd3Decoder.Decode(e.Pdu, m_pdu6);
                                    }
                                    try
                                    {
                                        m_pdu6.Validate();
                                    }
                                    catch (Asn1ValidationException ex6)
                                    {
                                        TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69514), EventLogEntryType.Error, m_domain.Name, ex6.Message, ex6.Source, ex6.StackTrace);
                                        TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69514), EventLogEntryType.Error, m_domain.Name, m_pdu6.ToString(), ex6.Source, ex6.StackTrace);
                                    }
                                    // These five types carry no device name. They use the
                                    // dispatcher that routes events by cross-ref and also handles
                                    // service requests. The remaining XML types route events by
                                    // e.Device.
                                    if (e.m_pbxType == TWS_Constants.EPbxType.Calabrio || e.m_pbxType == TWS_Constants.EPbxType.StrideCTI || e.m_pbxType == TWS_Constants.EPbxType.Enghouse || e.m_pbxType == TWS_Constants.EPbxType.IpModuleSip3Cx || e.m_pbxType == TWS_Constants.EPbxType.eCSTAXmlTSAPI)
                                    {
                                        dev = DecodeCSTAp3Ed3Xml(e.Id, e.SipInvokeId, ref m_pdu6);
                                    }
                                    else
                                    {
                                        dev = DecodeCSTAp3Ed3Xml(e.Id, e.Device, e.SipInvokeId, ref m_pdu6);
                                    }
                                    if (bPduTrace)
                                    {
                                        if (e.lgPdu != 12 && dev != null)
                                        {
                                            PrintPdu(dev.m_Device, m_pdu6, wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(67750), e.Ip);
                                        }
                                        else if (e.lgPdu != 12)
                                        {
                                            PrintPdu(m_pdu6, wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(67750), e.Ip);
                                        }
                                    }
                                    break;
                                }
                            // For these types the provider has already decoded the data into
                            // e.objPDU, so no bytes are decoded here.
                            case TWS_Constants.EPbxType.YEALINK:
                            case TWS_Constants.EPbxType.AASTRAPHONE:
                            case TWS_Constants.EPbxType.ANDROID:
                            case TWS_Constants.EPbxType.Jstel3:
                            case TWS_Constants.EPbxType.Jstel3Securesip:
                            case TWS_Constants.EPbxType.Mock:
                            case TWS_Constants.EPbxType.FREESWITCH:
                                {
                                    // Only edition 3 XML events are handled, and they are routed
                                    // by cross-ref. Any other object leaves dev null.
                                    if (e.objPDU is CSTAp3XMLEd3.PDUS.EventPDU)
                                    {
                                        CSTAp3XMLEd3.PDUS.EventPDU m_pdu7 = e.objPDU as CSTAp3XMLEd3.PDUS.EventPDU;
                                        dev = DecodeCSTAp3Ed3XmlInvoke(e.Id, ref m_pdu7);
                                        if (bPduTrace && dev != null) PrintPdu(dev.m_Device, m_pdu7, wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(67750), e.Ip);
                                        break;
                                    }
                                    break;
                                }
                            // Ipdirect sends edition 4 XML text. It is dropped when one marker
                            // appears, and another marker is replaced before decoding.
                            case TWS_Constants.EPbxType.Ipdirect:
                                {
                                    CSTAp3XMLEd4.PDUS.PDU m_pdu8 = new CSTAp3XMLEd4.PDUS.PDU();
                                    UTF8Encoding ascii3 = new UTF8Encoding();
                                    string szString3 = ascii3.GetString(e.Pdu);
                                    if (szString3.IndexOf(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(54640)) > 0)
                                    {
                                        // As above, an early return skips lcsDispatchEvent, while
                                        // the finally block still releases the lock.
                                        return;
                                    }
                                    if (szString3.IndexOf(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69960)) > 0)
                                    {
                                        szString3 = szString3.Replace(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(69960), wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(49018));
                                        m_ctiDecoderCSTAp3XMLEd4.Decode(ascii3.GetBytes(szString3), m_pdu8);
                                    }
                                    else
                                    {
                                        m_ctiDecoderCSTAp3XMLEd4.Decode(ascii3.GetBytes(szString3), m_pdu8);
                                    }
                                    try
                                    {
                                        m_pdu8.Validate();
                                    }
                                    catch (Asn1ValidationException ex8)
                                    {
                                        // These Ipdirect validation logs do not include the domain
                                        // name, unlike the other branches.
                                        TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(70094), EventLogEntryType.Error, ex8.Message, ex8.Source, ex8.StackTrace);
                                        TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(70094), EventLogEntryType.Error, m_pdu8.ToString(), ex8.Source, ex8.StackTrace);
                                    }
                                    // Ipdirect results are routed by invoke id or cross-ref, and
                                    // this branch makes no trace print.
                                    dev = DecodeCSTAp3Ed4Xml(e.Id, e.SipInvokeId, ref m_pdu8);
                                    break;
                                }
                        }
                    }
                }
                catch (Exception ex7)
                {
                    // Any decode or dispatch failure is logged in three entries, the last with the
                    // raw bytes and their length. Processing then goes on to dispatch with
                    // whatever dev holds.
                    TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(67758), EventLogEntryType.Error, m_domain.Name, ex7.Message, ex7.Source, ex7.StackTrace);
                    TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(70172), EventLogEntryType.Error, m_domain.Name, ex7.Message, ex7.Source, ex7.StackTrace);
                    TWS_Logger.ClTraceEvt.WriteEvt(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(70254), EventLogEntryType.Error, 0, m_domain.Name, e.Pdu, e.lgPdu, 0, 0, 0, 0);
                }
                // Data is forwarded when no device resolved it, or when the resolved device has
                // m_lcsDispatch set. A resolved device with m_lcsDispatch false keeps the data to
                // itself.
                if (lcsDispatchEvent != null)
                {
                    if (dev == null)
                    {
                        lcsDispatchEvent(sender, e);
                    }
                    else if (dev != null && dev.m_lcsDispatch)
                    {
                        lcsDispatchEvent(sender, e);
                    }
                }
            }
            catch (Exception ex11)
            {
                // Catches failures outside the decode block, such as an exception thrown by an
                // lcsDispatchEvent subscriber, so that none escapes the provider's event.
                TraceException(ex11, wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(70464));
            }
            finally
            {
                if (bLock)
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Forwards a cross-reference id change for a device to the device list, so that later
        /// cross-ref lookups find the device under szCrossId. If Devices is not a CDeviceList, the
        /// as-cast gives null and the call throws NullReferenceException to the caller, because
        /// nothing here catches it.
        /// </summary>
        public void updateMyCrossId(string providerId, string device, string szCrossId, string szOldCrossId)
        {
            // The property read is discarded; only the cast and call on the next line act.
            _ = Devices;
            (Devices as CDeviceList).updateMyCrossId(providerId, device, szCrossId, szOldCrossId);
        }
    }
}
