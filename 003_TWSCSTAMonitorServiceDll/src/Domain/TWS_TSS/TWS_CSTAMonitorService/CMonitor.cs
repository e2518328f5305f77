/*
 * Turns replies from a telephony control link into updates on monitored devices. Two decoders
 * handle CSTA phase 2 and phase 3 Remote Operations ReturnResult PDUs. Each reads the invoke id,
 * may wait briefly on the provider's lock, branches on the result type and then drops the pending
 * request for that id. The branches update device fields, the provider's audit counter, CrossId,
 * or signal m_evtServiceCx and m_evtProviderStarted. A third decoder answers XML Ed3 system status
 * requests, and a helper pulls a device name out of a sip/tel URI list.
 */
using System;
using System.ServiceModel;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Net.Sockets;


using System.Xml.Linq;
using TWS_Logger;
using TWS_Constants;
using TWS_Context;
using TWS_Interfaces;
using TWS_Database;
using Telvirex.TWS.GenericClass;

using CSTAp1V3;

using CSTAp2V3;
using CSTAp2V3.Remote_Operations_Generic_ROS_PDUs;


using CSTAp3V3;

using CSTAp3V3.Remote_Operations_Generic_ROS_PDUs;

using CSTAp3XMLEd3;
using CSTAp3XMLEd3.Ed3;
using CSTAp3XMLEd3.PDUS;








namespace Telvirex.TWS.Server.CTI
{
	public partial class CMonitor : CGenericMonitor, IMonitor, IGenericMonitor
	{
		/// <summary>
		/// Returns the device a phase 2 result was applied to. It returns null when the PDU is not
		/// a ReturnResult, when no device or pending request matches, or when decoding throws. The
		/// exception is logged, not rethrown, so callers only ever see null.
		/// </summary>
		public Device DecodeCSTAp2returnResult(string providerId, ref CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
		{
			Device device = null;
			
			try
			{
				if (m_pdu.IsReturnResult())
				{
					// The ROS invoke id links this reply to the request and device that sent it,
					// through findDeviceRequest and Devices.GetByInvIdProviderId.
					int invokeId = (Int32) ((CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.InvokeId)m_pdu.ReturnResult.InvokeId).Present;
					// The TryEnter/Exit pair only waits up to one second for the provider lock to
					// be free. If the lock is not obtained in time, no Exit runs and decoding goes
					// on without the request entry.
					if (findDeviceRequest(invokeId) == null && System.Threading.Monitor.TryEnter(genericProvider[providerId], 1000)) System.Threading.Monitor.Exit(genericProvider[providerId]); // the device keeps the link locked until it has the invoke id (and its request, added after the send)
					if (m_pdu.ReturnResult.HasResult())
					{
						// System status replies are left out of the trace; every other result logs
						// its concrete type with the invoke id.
						if (!(m_pdu.ReturnResult.Result.Result is CSTAp2V3.CSTA_system_status.SystemStatusResult))
							ClTrace.WriteLine("CMonitor::MessageMonitor[{0}] Return Result for SP#{1} got {2}", m_domain.Name, invokeId, m_pdu.ReturnResult.Result.Result.GetType().ToString());
						if (m_pdu.ReturnResult.Result.Result is CSTAp2V3.CSTA_monitor_start.MonitorStartResult)
						{
							CSTAp2V3.CSTA_monitor_start.MonitorStartResult resultData = (CSTAp2V3.CSTA_monitor_start.MonitorStartResult) m_pdu.ReturnResult.Result.Result;
							// CrossId on the monitor is set even when no device matches.
							// m_evtServiceCx is signalled in both cases, so a waiter on monitor
							// start is always released.
							CrossId = resultData.crossRefIdentifier().HexStringValue;
							device = Devices.GetByInvIdProviderId (invokeId, providerId) as Device;
							if (device != null) device.onCSTAp2MonitorStartResult(providerId, resultData);
							m_evtServiceCx.Set();
						}
						else if (m_pdu.ReturnResult.Result.Result is CSTAp2V3.CSTA_monitor_stop.MonitorStopResult)
						{
							CSTAp2V3.CSTA_monitor_stop.MonitorStopResult resultData = (CSTAp2V3.CSTA_monitor_stop.MonitorStopResult) m_pdu.ReturnResult.Result.Result;
							device = Devices.GetByInvIdProviderId (invokeId, providerId) as Device;
							// A stopped monitor clears the device's cross reference, so it no
							// longer counts as monitored.
							if (device != null) device.m_CrossId = null;
						}
						else if (m_pdu.ReturnResult.Result.Result is CSTAp2V3.CSTA_system_status.SystemStatusResult)
						{
							CSTAp2V3.CSTA_system_status.SystemStatusResult resultData = (CSTAp2V3.CSTA_system_status.SystemStatusResult) m_pdu.ReturnResult.Result.Result;
							CGenericProvider devProvider = this.genericProvider [providerId] as CGenericProvider;
							// Each system status reply bumps the received-audit count of the
							// provider it arrived on.
							devProvider.m_RecvAudit++;
						}
						else if (m_pdu.ReturnResult.Result.Result is CSTAp2V3.CSTA_make_call.MakeCallResult)
						{
							CSTAp2V3.CSTA_make_call.MakeCallResult mcRes = (CSTAp2V3.CSTA_make_call.MakeCallResult) m_pdu.ReturnResult.Result.Result;

						}
						else if (m_pdu.ReturnResult.Result.Result is CSTAp2V3.CSTA_consultation_call.ConsultationCallResult)
						{
							CSTAp2V3.CSTA_consultation_call.ConsultationCallResult mcRes = (CSTAp2V3.CSTA_consultation_call.ConsultationCallResult) m_pdu.ReturnResult.Result.Result;
							device = Devices.GetByInvIdProviderId (invokeId, providerId) as Device;
							if (device != null)
							{
								// Only the call part of the initiated connection is kept, as a hex
								// string, in m_CCORef.
								device.m_CCORef = ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID) mcRes.InitiatedCall).call().HexStringValue;

							}
						}
						else if (m_pdu.ReturnResult.Result.Result is CSTAp2V3.CSTA_query_device.QueryDeviceResult)
						{
							CSTAp2V3.CSTA_query_device.QueryDeviceResult mcRes = (CSTAp2V3.CSTA_query_device.QueryDeviceResult) m_pdu.ReturnResult.Result.Result;
							if (mcRes.DeviceInformation_ext.DeviceInformation.IsAgentState())
							{
								// The pending request is looked up here, before
								// removeDeviceRequest at the end of the ReturnResult branch
								// discards it.
								CRequestQueue devRq = findDeviceRequest (invokeId);
								// The state starts as Logout, so an AgentState outside 0 to 4 is
								// stored as Logout. For example, 3 gives In, 0 gives Idle, 2 gives
								// Before and 4 gives Ready.
								EPresenceAgent state =  EPresenceAgent.Logout;
								string agentGroup = string.Empty;

								switch (mcRes.DeviceInformation_ext.DeviceInformation.AgentState)
								{
									case 3:
										state = EPresenceAgent.In;
										break;

									case 0:
										state = EPresenceAgent.Idle;
										break;

									case 2:
										state = EPresenceAgent.Before;
										break;

									case 4:
										state = EPresenceAgent.Ready;
										break;

									case 1:
										state = EPresenceAgent.Logout;
										break;
								}
								// check for Lucent Connect

								if (devRq != null && mcRes.DeviceInformation_ext.Extensions.HasPrivateData() && devRq.device.m_pbxType == EPbxType.LUCENTAPP)
								{
									// Parsing of the first private data item: bytes 1 and 2 form a
									// little-endian session id, byte 3 is appTotalLength and byte
									// 4 the event mask. The text length sits at index 4 +
									// appTotalLength, and the text starts right after it. With
									// appTotalLength 3, the length is read from byte 7 and the
									// text starts at byte 8.
									byte[] agentinfodata = ((CSTAp2V3.CSTA_extension_types.CSTAPrivateData) mcRes.DeviceInformation_ext.Extensions.PrivateData.Get(0)).Open.ByteArrayValue;
									int offset = 0;
									UInt16 sessionId = (UInt16) ( agentinfodata[offset+1] + (agentinfodata[offset+2] << 8));
									offset++; offset++;
									offset++;
									int appTotalLength = agentinfodata[offset];
									offset++; 

									byte eventmask = agentinfodata[offset];
									offset++;

									int agentLen =  agentinfodata[offset + appTotalLength - 1];
									int staffOffset = offset + appTotalLength;
									byte[] staffbuffer = new byte [agentLen];
									Array.Copy (agentinfodata, staffOffset, staffbuffer, 0, agentLen);
									string s = Encoding.ASCII.GetString (staffbuffer);

									// Parse Lucent Agent Info relative to Event Type

									if (eventmask == 0x6c)
									{	// Lucent Event Type 48 02 00 01 6C   Agent State
									}
									else if (eventmask == 0x6f)
									{	// Lucent Event Type 48 02 00 01 6F Agent Group
										// Only this event type fills agentGroup. Every other case
										// leaves it empty, and that empty string still overwrites
										// m_agentGroup below.
										agentGroup =s;
									}
									else if (eventmask == 0x6e)
									{	// Lucent Event Type 48 02 00 01 6E   Agent Report Id
									}
									else
									{
										// Unrecognized Lucent Event Type
										ClTrace.WriteLine ("CMonitor::DecodeCSTAp2returnResult Unrecognized Lucent Private Info " + s);
									}

								}
								// State and group are written whenever a pending request exists,
								// even if no private data was parsed.
								if (devRq != null)
								{
									devRq.device.m_agentState = (int) state;
									devRq.device.m_agentGroup = agentGroup;
									

									// assumption that devRq always pointhing to an Agent
									device= devRq.device as Device;
								}
							}

							// Phase 2 forwarding type codes map onto CForwardInfo slots. Unknown
							// codes are skipped, and a later entry of the same type overwrites an
							// earlier one. Count holds the full list size, skipped entries
							// included.
							if (mcRes.DeviceInformation.IsForward())
							{
								int  X = mcRes.DeviceInformation.Forward.Count;

								CForwardInfo forwardStatus = new CForwardInfo();

								forwardStatus.Count =  mcRes.DeviceInformation.Forward.Count;
								for(int i=0; i < X; i++)
								{

									switch (mcRes.DeviceInformation.Forward[i].ForwardingType)
									{
										case 4:
											forwardStatus.NoAns =  (mcRes.DeviceInformation.Forward[i].ForwardDN);
											break;
										case 12:
											forwardStatus.NoAnsExt =  (mcRes.DeviceInformation.Forward[i].ForwardDN);
											break;
										case 10:
											forwardStatus.NoAnsInt =  (mcRes.DeviceInformation.Forward[i].ForwardDN);
											break;
										case 2:
											forwardStatus.Busy =  (mcRes.DeviceInformation.Forward[i].ForwardDN);
											break;
										case 8:
											forwardStatus.BusyExt =  (mcRes.DeviceInformation.Forward[i].ForwardDN);
											break;
										case 6:
											forwardStatus.BusyInt =  (mcRes.DeviceInformation.Forward[i].ForwardDN);
											break;
										case 0:
											forwardStatus.Imm =  (mcRes.DeviceInformation.Forward[i].ForwardDN);
											break;
										case 16:
											forwardStatus.ImmExt =  (mcRes.DeviceInformation.Forward[i].ForwardDN);
											break;
										case 14:
											forwardStatus.ImmInt =  (mcRes.DeviceInformation.Forward[i].ForwardDN);
											break;
									}
								}
								// The forwarding info is stored, and the device returned, only
								// when the pending request is still on hand.
								CRequestQueue devRq = findDeviceRequest (invokeId);
								if (devRq != null)
								{
                                    EPbxType pbxType = devRq.device.m_pbxType;

                                    devRq.device.m_forwardInfo = forwardStatus;
                                    device = devRq.device as Device;
								}
							}
						}
						else if (m_pdu.ReturnResult.Result.Result is CSTAp2V3.CSTA_set_feature.SetFeatureResult)
						{
							CSTAp2V3.CSTA_set_feature.SetFeatureResult resultData = (CSTAp2V3.CSTA_set_feature.SetFeatureResult) m_pdu.ReturnResult.Result.Result;

						}

					}
					// Runs for every ReturnResult, with or without a result body. When an
					// exception is thrown first, the request is not removed.
					removeDeviceRequest (invokeId);
				}

			} 
			catch (Exception exp1)
			{
				ClTraceEvt.WriteEvt("CMonitor::MessageMonitor[{0}] cannot decode service Return Result: {1}; {2}; {3}",
					EventLogEntryType.Error, m_domain.Name, exp1.Message, exp1.Source, exp1.StackTrace);
			}
			// Holds the last device found by any branch, or null.
			return device;
		}

		/// <summary>
		/// Phase 3 counterpart of the method above. It also handles escape and get-forwarding
		/// results, and it looks up the device by invoke id before branching. Because of that, any
		/// matched result type returns a device, not only the branches that set one.
		/// </summary>
		public Device DecodeCSTAp3returnResult(string providerId, ref CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS m_pdu)
		{
			Device device = null;
			
			try
			{
				if (m_pdu.IsReturnResult())
				{
					int invokeId = (Int32) ((CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.InvokeId)m_pdu.ReturnResult.InvokeId).Present;
					if (findDeviceRequest(invokeId) == null && System.Threading.Monitor.TryEnter(genericProvider[providerId], 1000)) System.Threading.Monitor.Exit(genericProvider[providerId]); // the device keeps the link locked until it has the invoke id (and its request, added after the send)
					// This early lookup means unhandled result types, such as make call, still
					// return the device that sent the request.
					device = Devices.GetByInvIdProviderId (invokeId, providerId) as Device;
					if (m_pdu.ReturnResult.HasResult())
					{
						if (!(m_pdu.ReturnResult.Result.Result is CSTAp3V3.CSTA_system_status.SystemStatusRes))
							ClTrace.WriteLine("CMonitor::MessageMonitor[{0}] Return Result for SP#{1} got {2}", m_domain.Name, invokeId, m_pdu.ReturnResult.Result.Result.GetType().ToString());

						if (m_pdu.ReturnResult.Result.Result is CSTAp3V3.CSTA_monitor_start.MonitorStartResult)
						{
							CSTAp3V3.CSTA_monitor_start.MonitorStartResult resultData = (CSTAp3V3.CSTA_monitor_start.MonitorStartResult) m_pdu.ReturnResult.Result.Result;
							CrossId = resultData.crossRefIdentifier().HexStringValue;
							device = Devices.GetByInvIdProviderId (invokeId, providerId) as Device;
							if (device != null) device.onCSTAp3MonitorStartResult(providerId, resultData);
							m_evtServiceCx.Set();
						}
						else if (m_pdu.ReturnResult.Result.Result is CSTAp3V3.CSTA_monitor_stop.MonitorStopResult)
						{
							CSTAp3V3.CSTA_monitor_stop.MonitorStopResult resultData = (CSTAp3V3.CSTA_monitor_stop.MonitorStopResult) m_pdu.ReturnResult.Result.Result;
							device = Devices.GetByInvIdProviderId (invokeId, providerId) as Device;
							if (device != null) device.m_CrossId = null;
						}
						else if (m_pdu.ReturnResult.Result.Result is CSTAp3V3.CSTA_system_status.SystemStatusRes)
						{
							CSTAp3V3.CSTA_system_status.SystemStatusRes resultData = (CSTAp3V3.CSTA_system_status.SystemStatusRes) m_pdu.ReturnResult.Result.Result;
							CGenericProvider devProvider = this.genericProvider [providerId] as CGenericProvider;
							devProvider.m_RecvAudit++;
						}
						else if (m_pdu.ReturnResult.Result.Result is CSTAp3V3.CSTA_make_call.MakeCallResult)
						{
							CSTAp3V3.CSTA_make_call.MakeCallResult mcRes = (CSTAp3V3.CSTA_make_call.MakeCallResult) m_pdu.ReturnResult.Result.Result;

						}
						else if (m_pdu.ReturnResult.Result.Result is CSTAp3V3.CSTA_consultation_call.ConsultationCallResult)
						{
							CSTAp3V3.CSTA_consultation_call.ConsultationCallResult mcRes = (CSTAp3V3.CSTA_consultation_call.ConsultationCallResult) m_pdu.ReturnResult.Result.Result;
							device = Devices.GetByInvIdProviderId (invokeId, providerId) as Device;
							if (device != null)
							{
								// The initiated connection may carry only a call id or both ids.
								// Each form stores its call id as hex in m_CCORef; any other form
								// leaves m_CCORef unchanged.
								if (mcRes.InitiatedCall.IsCallID())
									device.m_CCORef = ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID) mcRes.InitiatedCall).callID().HexStringValue;
								else if (mcRes.InitiatedCall.IsBoth())
									device.m_CCORef = ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID) mcRes.InitiatedCall).Both.callID().HexStringValue;

							}
						}
						else if (m_pdu.ReturnResult.Result.Result is CSTAp3V3.CSTA_escape_service.EscapeResult)
						{
							CSTAp3V3.CSTA_escape_service.EscapeResult mcRes = (CSTAp3V3.CSTA_escape_service.EscapeResult) m_pdu.ReturnResult.Result.Result;
							// check if reply from Phantom
							CRequestQueue devRq = findDeviceRequest (invokeId);
							if (devRq != null)
							{
								device= devRq.device as Device;
								if (devRq.action == EDeviceAction.SWITCH_FORWARDING_OFF || (devRq.action == EDeviceAction.SWITCH_FORWARDING_ON))
								{
									if (device != null) device.onCSTAp3EscapeResult(mcRes);
								}
							}
							else
							{
								if (mcRes.Extensions.HasPrivateData())
								{
									// check for Lucent Connect
									byte[] agentinfodata = ((CSTAp3V3.CSTA_extension_types.CSTAPrivateData) mcRes.Extensions.PrivateData.Get(0)).String;
									// A matching prefix followed by the matching pattern sets
									// m_evtProviderStarted and traces success. A matching prefix
									// alone only traces failure, and a different prefix does
									// nothing.
									if (TWS_Constants.CTools.CompareByteArrays(agentinfodata, new byte[] {0x30, 0x82, 0x00, 0x04, 0x25}, 0, 5) == true)
									{

										// check AvayaPbxMetroTypeResponse(Of 30 82 00 04 25 25 65 FF)
										if (TWS_Constants.CTools.CompareByteArrays(agentinfodata, new byte[] {0x25,0x25,0x65}, 5, 3) == true)
										{
											ClTrace.WriteLine(@"CMonitor::DecodeCSTAp3returnResult Connected with Avaya Meyro GWY");
											m_evtProviderStarted.Set();
										}
										else
											ClTrace.WriteLine(@"CMonitor::DecodeCSTAp3returnResult Not Connected with Avaya Meyro GWY");
									}

								}

							}
							

						}
						else if (m_pdu.ReturnResult.Result.Result is CSTAp3V3.CSTA_get_forwarding.GetForwardingResult)
						{
							CSTAp3V3.CSTA_get_forwarding.GetForwardingResult resultData = (CSTAp3V3.CSTA_get_forwarding.GetForwardingResult) m_pdu.ReturnResult.Result.Result;
							
							// Only entries with ForwardStatus true are kept. The phase 3 type
							// codes differ from phase 2, and both 0 and 9 fill Imm. Count still
							// counts every entry in the list.
							int  X = resultData.ForwardingList.Count;

							CForwardInfo forwardStatus = new CForwardInfo();

							forwardStatus.Count =  resultData.ForwardingList.Count;
							for(int i=0; i < X; i++)
							{
								if (resultData.ForwardingList[i].ForwardStatus == true)
								{
									switch (resultData.ForwardingList[i].ForwardingType)
									{
										case 2:
											forwardStatus.NoAns =  resultData.ForwardingList[i].ForwardDN.DeviceIdentifier.DialingNumber;
											break;
										case 6:
											forwardStatus.NoAnsExt =  resultData.ForwardingList[i].ForwardDN.DeviceIdentifier.DialingNumber;
											break;
										case 5:
											forwardStatus.NoAnsInt =  resultData.ForwardingList[i].ForwardDN.DeviceIdentifier.DialingNumber;
											break;
										case 1:
											forwardStatus.Busy =  resultData.ForwardingList[i].ForwardDN.DeviceIdentifier.DialingNumber;
											break;
										case 4:
											forwardStatus.BusyExt =  resultData.ForwardingList[i].ForwardDN.DeviceIdentifier.DialingNumber;
											break;
										case 3:
											forwardStatus.BusyInt =  resultData.ForwardingList[i].ForwardDN.DeviceIdentifier.DialingNumber;
											break;
										case 0:
										case 9:
											forwardStatus.Imm =  resultData.ForwardingList[i].ForwardDN.DeviceIdentifier.DialingNumber;
											break;
										case 8:
											forwardStatus.ImmExt =  resultData.ForwardingList[i].ForwardDN.DeviceIdentifier.DialingNumber;
											break;
										case 7:
											forwardStatus.ImmInt =  resultData.ForwardingList[i].ForwardDN.DeviceIdentifier.DialingNumber;
											break;
									}
								}
							}
							CRequestQueue devRq = findDeviceRequest (invokeId);
							if (devRq != null)
							{
                                // Forwarding info is stored only for GENSWITCH devices. For other
                                // PBX types the device from the early lookup is still returned,
                                // unchanged.
                                if (devRq.device.m_pbxType == EPbxType.GENSWITCH)
                                {
                                    devRq.device.m_forwardInfo = forwardStatus;
                                    device = devRq.device as Device;
                                }
							}
						}
					}
					// The phase 3 removal also receives the PDU.
					removeDeviceRequest (invokeId, m_pdu);
				}

			} 
			catch (Exception exp1)
			{
				ClTraceEvt.WriteEvt("CMonitor::MessageMonitor[{0}] cannot decode service Return Result: {1}; {2}; {3}",
					EventLogEntryType.Error, m_domain.Name, exp1.Message, exp1.Source, exp1.StackTrace);
			}
			return device;
		}

        /// <summary>
        /// Splits the URI list on ';' and takes the part after the scheme colon from segments that
        /// start with sip or tel, in any case. The sip value is kept in TelDevName and wins over
        /// the tel value in SipDevName. For example, "tel:+4930;sip:1234@host" gives "1234@host".
        /// Null input returns null, and no match returns an empty string.
        /// </summary>
        public string ExtractDeviceFromURITel(string telURI)
        {
            string[] telUriSplit;
            string[] splitter;

            if (telURI == null)
                return null;
            telUriSplit = telURI.Split(';');

            string SipDevName = String.Empty;
            string TelDevName = String.Empty;

            foreach (string s in telUriSplit)
            {
                if (s.ToLower().IndexOf("sip:") >= 0)
                {
                    splitter = s.Split(':');
                    // Only the text between the first and second colon is taken, so "sip:a:5060"
                    // gives "a". A segment such as "x-sip:a" contains "sip:" but is ignored,
                    // because the part before the colon is "x-sip".
                    if (splitter.Length > 1 && splitter[0].ToLower() == "sip")                     
                        TelDevName = splitter[1];

                    // This '@' split changes the name only when the text before the first '@' is
                    // exactly "sip". For "sip:1234@host" it is "sip:1234", so the colon result
                    // stays.
                    splitter = s.Split('@');
                    if (splitter.Length > 1 && splitter[0].ToLower() == "sip")
                        TelDevName = splitter[1];
                }
                else if (s.ToLower().IndexOf("tel:") >= 0)
                {
                    splitter = s.Split(':');
                    if (splitter.Length > 1 && splitter[0].ToLower() == "tel")
                        SipDevName = splitter[1];

                    splitter = s.Split('@');
                    if (splitter.Length > 1 && splitter[0].ToLower() == "tel")
                        SipDevName = splitter[1];
                }
           }

            string deviceName = string.Empty;
            if (TelDevName != string.Empty)
                deviceName = TelDevName;
            else
                deviceName = SipDevName;

            return deviceName;
        }

        /// <summary>
        /// Only SystemStatus service PDUs are acted on; any other PDU is ignored. The reply is an
        /// empty SystemStatusResponse sent back under the caller's invoke id.
        /// </summary>
        public void DecodeCSTAp3Ed3XmlService (string providerId, long invokeID, ref CSTAp3XMLEd3.PDUS.ServicePDU m_pdu)
		{
			try
			{

			if (m_pdu.IsSystemStatus())
			{

				string SystemStatus = ((CSTAp3XMLEd3.Ed3.SystemStatus)m_pdu.SystemStatus).SystemStatus_;

				//Send SystemStatusResponse

				CSTAp3XMLEd3.Ed3.SystemStatusResponse backresp = new CSTAp3XMLEd3.Ed3.SystemStatusResponse();

				CProvider lmprovider = (CProvider)this.genericProvider[providerId];
				// Takes the same per-provider lock object that the ROS decoders wait on. It sets
				// the protocol subtype to IPCSTA2 before sending, so both happen together with
				// respect to other holders of the lock.
				lock (lmprovider)
				{
					lmprovider.m_ProtocolSubType =  EProcoleSubType.IPCSTA2; 
					lmprovider.SendRespXmlEd3PDU (invokeID, backresp);
				}
			}

			}
			catch (Exception exp1)
			{
				// Failures are logged with the domain name and swallowed, so no reply is sent and
				// nothing is rethrown.
				ClTraceEvt.WriteEvt("CMonitor::MessageMonitor[{0}] cannot decode service Return Result: {1}; {2}; {3}",
					EventLogEntryType.Error, m_domain.Name, exp1.Message, exp1.Source, exp1.StackTrace);
			}
		}
	}
}
