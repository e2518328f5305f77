/*
 * Stops CTI monitoring for one device, keeps its call state in line with the switch, and turns
 * CSTA device identifier structures into plain strings. For binary CSTA phases 1, 2 and 3, the
 * code puts a monitor stop request into that phase's reusable PDU and sends it while holding a
 * lock on m_provider. For the XML edition 3 path, it sends a MonitorStop over the SIP session,
 * registers the invoke id with the generic monitor and waits on it, then closes the SIP session.
 * The watchdog methods build delivered and connection-cleared events locally and pass them to the
 * same event report handlers that receive switch events, so local call state is corrected through
 * the normal event path.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using CSTAp1V3;
using CSTAp2V3;
using CSTAp3V3;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Logger;
using System.Diagnostics;
using CSTAp3XMLEd3;
using CSTAp3XMLEd4;
using CSTAp3XMLEd5;
using CSTAp3XMLEd3.Ed3;
using Unigone.Asn1RT.Util;
using CSTAp1V3.CSTA_monitor_stop;
using CSTAp2V3.CSTA_monitor_stop;
using CSTAp3V3.CSTA_monitor_stop;
using CSTAp1V3.CSTA_delivered_event;
using CSTAp3V3.CSTA_delivered_event;
using System.ServiceModel;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        /// <summary>
        /// Phase 1 monitor stop. The argument is built outside the lock, but setting the opcode,
        /// setting the argument and sending all happen inside one lock on m_provider. m_cstap1pdu
        /// is a field that is reused, so another thread changing its Invoke between these steps
        /// could send an opcode with the wrong argument.
        /// </summary>
        public void CSTAp1_StopCTIMonitor()
        {
			try
			{
				ClTrace.WriteLine("CSTAp1_StopCTIMonitor : {0} {1}", m_cpNumber, m_Device);
				CSTAp1V3.CSTA_monitor_stop.MonitorStopArgument arg = new CSTAp1V3.CSTA_monitor_stop.MonitorStopArgument();
				// m_CrossId is written as a hex string into the cross reference identifier, which
				// CSTA uses to say which monitor to stop.
				arg.crossRefIdentifier().HexStringValue = m_CrossId;

				lock (m_provider)
				{
					m_cstap1pdu.Invoke.Opcode.SetValue(CSTAp1V3.CSTA_monitor_stop.monitorStop_object.operationCode);
					m_cstap1pdu.Invoke.Argument = arg;
					// A return of -1 only adds a second dump marked as an encoding problem. The
					// PDU is dumped in every case, and a failed send is not retried and does not
					// throw.
					long ret = m_provider.SendPDU(m_cstap1pdu);
					DevicePrintPdu(m_cstap1pdu, "STOP PDU");
					if (ret == -1)
                        DevicePrintPdu(m_cstap1pdu, "PROBLEM ENCODING PDU");

                }
			}
			catch (Exception ex)
			{
				ClTrace.WriteLine("CBA CSTAp1_StopCTIMonitor: {0} - EXCEPTION {1}", m_Device, ex.Message);
				ClTraceEvt.WriteEvt("CBA CSTAp1_StopMonitorDevice " + m_Device, EventLogEntryType.Error, m_Device, ex.Message, ex.Source, ex.StackTrace);
			}
		}

        /// <summary>
        /// Same steps as the phase 1 stop, using phase 2 types and m_cstap2pdu.
        /// </summary>
        public void CSTAp2_StopCTIMonitor()
        {
			try
			{
				ClTrace.WriteLine("CSTAp2_StopCTIMonitor : {0} {1}", m_cpNumber, m_Device);
				CSTAp2V3.CSTA_monitor_stop.MonitorStopArgument arg = new CSTAp2V3.CSTA_monitor_stop.MonitorStopArgument();
				arg.crossRefIdentifier().HexStringValue = m_CrossId;
				
                lock (m_provider)
                {
					m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_monitor_stop.monitorStop_object.operationCode);
					m_cstap2pdu.Invoke.Argument = arg;
					long ret = m_provider.SendPDU(m_cstap2pdu);
					DevicePrintPdu(m_cstap2pdu, "STOP PDU");
					if (ret == -1)
                        DevicePrintPdu(m_cstap2pdu, "PROBLEM ENCODING PDU");

                }
			}
			catch (Exception ex)
			{
				ClTrace.WriteLine("CBA CSTAp2_StopMonitorDevice: {0} - EXCEPTION {1}", m_Device, ex.Message);
				ClTraceEvt.WriteEvt("CBA CSTAp2_StopMonitorDevice " + m_Device, EventLogEntryType.Error, m_Device, ex.Message, ex.Source, ex.StackTrace);
			}
		}

        /// <summary>
        /// Same steps as the phase 1 stop, using phase 3 types and m_cstap3pdu.
        /// </summary>
        public void CSTAp3_StopCTIMonitor()
        {
			try
			{
				ClTrace.WriteLine("CSTAp3_StopCTIMonitor : {0} {1}", m_cpNumber, m_Device);
				CSTAp3V3.CSTA_monitor_stop.MonitorStopArgument arg = new CSTAp3V3.CSTA_monitor_stop.MonitorStopArgument();
				arg.crossRefIdentifier().HexStringValue = m_CrossId;
				
                lock (m_provider)
                {
					m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_monitor_stop.monitorStop_object.operationCode);
					m_cstap3pdu.Invoke.Argument = arg;
					long ret = m_provider.SendPDU(m_cstap3pdu);
					DevicePrintPdu(m_cstap3pdu, "STOP PDU");
					if (ret == -1)
                        DevicePrintPdu(m_cstap3pdu, "PROBLEM ENCODING PDU");

                }

			}
			catch (Exception ex)
			{
				ClTrace.WriteLine("CBA CSTAp3_StopMonitorDevice: {0} - EXCEPTION {1}", m_Device, ex.Message);
				ClTraceEvt.WriteEvt("CBA CSTAp3_StopMonitorDevice " + m_Device, EventLogEntryType.Error, m_Device, ex.Message, ex.Source, ex.StackTrace);
			}
		}

        /// <summary>
        /// Does nothing unless the provider status is Running. The invoke id returned by
        /// CloseSipSession replaces any earlier value in m_currentInvId.
        /// </summary>
        public void CSTAp3Ed3Xml_CloseSipSession()
        {
            try
            {
                if (m_provider.m_Status != EProviderStatus.Running)
                    return;

                ClTrace.WriteLine("CSTAp3Ed3_CloseSipSession : {0} {1}", m_cpNumber, m_Device);

                lock (m_provider)
                {
                    m_currentInvId = m_provider.CloseSipSession(m_Device, null);
                }

            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("CSTAp3Ed3_CloseSipSession {0} - EXCEPTION {1}", m_Device, ex.Message);
                ClTraceEvt.WriteEvt("CBA CSTAp3Ed3_CloseSipSession " + m_Device, EventLogEntryType.Error, m_Device, ex.Message, ex.Source, ex.StackTrace);
            }


        }

        /// <summary>
        /// Stops the XML edition 3 monitor named by m_CrossId. If the provider is not Running, the
        /// method returns before anything else, including the session close. If m_LastError is not
        /// Active, no MonitorStop is sent, but the SIP session is still closed.
        /// </summary>
        public void CSTAp3Ed3Xml_StopCTIMonitor()
        {
            try
            {
                MonitorStop pdu = new MonitorStop();
                if (m_provider.m_Status != EProviderStatus.Running)
                    return;

                if (m_LastError == EServerError.Active)
                {
                    ClTrace.WriteLine("CSTAp3Ed3_StopCTIMonitor : {0} {1}", m_cpNumber, m_Device);
                    pdu.MonitorCrossRefID = m_CrossId;

                    lock (m_provider)
                    {
                        // The invoke id is registered with the generic monitor before
                        // waitResponseEvent is called, so a response can be matched to this
                        // device. All of this runs while the lock on m_provider is still held. An
                        // id of -1 is also registered and waited on.
                        m_currentInvId = m_provider.SendSipInfoPDU(m_Device, pdu);
                        m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);

                        DevicePrintPdu(pdu, "STOP PDU");
                        if (m_currentInvId == -1)
                            DevicePrintPdu(pdu, "PROBLEM ENCODING PDU");

                        m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
                    }
                }
                // The session close comes after the wait, so the stop request goes out on the
                // session before that session is closed.
                CSTAp3Ed3Xml_CloseSipSession();
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("CBA CSTAp3Ed3_StopCTIMonitor {0} - EXCEPTION {1}", m_Device, ex.Message);
                ClTraceEvt.WriteEvt("CBA CSTAp3Ed3_StopCTIMonitor " + m_Device, EventLogEntryType.Error, m_Device, ex.Message, ex.Source, ex.StackTrace);
            }
        }

        /// <summary>
        /// Works the same as the overload without parameters, except that the cross reference id is
        /// the given monitorId instead of m_CrossId.
        /// </summary>
        public void CSTAp3Ed3Xml_StopCTIMonitor(string monitorId)
        {
            try
            {
                MonitorStop pdu = new MonitorStop();
                if (m_provider.m_Status != EProviderStatus.Running)
                    return;

                if (m_LastError == EServerError.Active)
                {
                    ClTrace.WriteLine("CSTAp3Ed3_StopCTIMonitor : {0} {1}", m_cpNumber, m_Device);
                    pdu.MonitorCrossRefID = monitorId;

                    lock (m_provider)
                    {
                        m_currentInvId = m_provider.SendSipInfoPDU(m_Device, pdu);
                        m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);

                        DevicePrintPdu(pdu, "STOP PDU");
                        if (m_currentInvId == -1)
                            DevicePrintPdu(pdu, "PROBLEM ENCODING PDU");

                        m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
                    }
                }
                CSTAp3Ed3Xml_CloseSipSession();
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("CBA CSTAp3Ed3_StopCTIMonitor {0} - EXCEPTION {1}", m_Device, ex.Message);
                ClTraceEvt.WriteEvt("CBA CSTAp3Ed3_StopCTIMonitor " + m_Device, EventLogEntryType.Error, m_Device, ex.Message, ex.Source, ex.StackTrace);
            }
        }

        #region CCos watchDog functions
        /// <summary>
        /// Rebuilds this device's monitor under lock(this), so it cannot overlap with ResetMonitor.
        /// Unlike ResetMonitor, it sends no stop first. It clears the connections, starts
        /// monitoring with true, and only then sets m_currentAction to None.
        /// </summary>
        public override void ChangeProviderMonitor()
        {
			lock (this)
			{
				try
				{
					ClTrace.WriteLine("ChangeProviderMonitor {0}", m_Device);
					ResetConnections();
					StartMonitor(true);
					m_currentAction = EDeviceAction.None;
				}
				catch (Exception ex)
				{
					writeException(ex, "ChangeProviderMonitor");
				}
			}
		}

        /// <summary>
        /// m_currentAction is set to ResetDevice before StopMonitor runs. It is left at ResetDevice
        /// when the method ends and is not set back to None.
        /// </summary>
        public override void ResetMonitor()
        {
			lock (this)
			{
				try
				{
					ClTrace.WriteLine("ResetMonitor {0}", m_Device);

					m_currentAction = EDeviceAction.ResetDevice;
					StopMonitor();
					ResetConnections();
					
					// The 500 ms pause happens while lock(this) is held, so any other caller
					// locking this device waits for the whole stop, pause and start sequence.
					Thread.Sleep(500);

					StartMonitor(true);
				}
				catch (Exception ex)
				{
					writeException(ex, "ResetMonitor");
				}
			}
		}

		/// <summary>
		/// Builds an alerting call for this device and passes it to the event report handler as if
		/// it came from the switch. The call id is a random number from 1000 to 1999, since the
		/// upper bound of Next is exclusive. Its four decimal digits are also valid hex digits, so
		/// the hex conversion accepts it. Calling and called device are both set to calling. When
		/// calling is null or blank, it takes the random number, which is also the call id. Only
		/// phase 1 and phase 3 are handled; any other subtype raises nothing.
		/// </summary>
		public override void createFakeCall(string calling)
		{
			string called = rnd.Next(1000, 2000).ToString();

			if (String.IsNullOrWhiteSpace(calling))
					calling = called;

			if (m_ProtocolSubType == EProcoleSubType.cstaphase1)
			{
				DeliveredEventInfo dei = new DeliveredEventInfo();
				dei.Connection.Call = ByteArray.HexStringToByteArray(called);
				dei.Connection.Device.StaticID.DialingNumber = m_Device;
				dei.AlertingDevice.DeviceIdentifier.DeviceIdentifier.DialingNumber = m_Device;
				dei.CallingDevice.DeviceIdentifier.DeviceIdentifier.DialingNumber = calling;																  
				dei.CalledDevice.DeviceIdentifier.DeviceIdentifier.DialingNumber = calling;
				dei.LocalConnectionInfo = 2;
				dei.Cause = 22;

				CSTAp1V3.CSTA_event_report_definitions.CSTAEventReportArgument report = new CSTAp1V3.CSTA_event_report_definitions.CSTAEventReportArgument();
				report.EventInfo = dei;
				onCSTAp1EventReportArgument(report);
			}
			else if (m_ProtocolSubType == EProcoleSubType.cstaphase3)
			{
				CSTAp3V3.CSTA_delivered_event.DeliveredEvent dei = new CSTAp3V3.CSTA_delivered_event.DeliveredEvent();
				dei.Connection.Both.CallID = ByteArray.HexStringToByteArray(called);
				dei.Connection.Both.DeviceID.StaticID.DeviceIdentifier.DialingNumber = m_Device;
				dei.AlertingDevice.DeviceIdentifier.DeviceIdentifier.DialingNumber = m_Device;
				dei.CallingDevice.DeviceIdentifier.DeviceIdentifier.DialingNumber = calling;
				dei.CalledDevice.DeviceIdentifier.DeviceIdentifier.DialingNumber = calling;
				dei.LocalConnectionInfo = 2;
				dei.Cause = 22;

				CSTAp3V3.CSTA_event_report_definitions.CSTAEventReportArgument report = new CSTAp3V3.CSTA_event_report_definitions.CSTAEventReportArgument();
				// Phase 3 reports carry the event as a choice value set through Delivered. Phase 1
				// reports take the info object directly in EventInfo.
				report.EventSpecificInfo.CallControlEvents.Delivered.SetValue(dei);
				onCSTAp3EventReportArgument(report);
			}
		}

        /// <summary>
        /// Compares the device's connections with the call ids from SnapshotDeviceInfo, and raises
        /// a connection-cleared event for each local connection id the snapshot does not list.
        /// Example: snapshot {"0A01"} and local {"0A01", "0B02"} produce one cleared event, for
        /// "0B02".
        /// </summary>
        public override void WatchDogCall()
        {
            List<string> snapDeviceCallIds = new List<string>();
            List<string> devicesToRemove= new List<string>();
			try
			{
                devicesToRemove.Clear();
                snapDeviceCallIds = SnapshotDeviceInfo();

                if (p_genericConnections != null && p_genericConnections.Count > 0)
                {
                    foreach (CGenericConnection connect in p_genericConnections.Values)
                    {
                        if (!snapDeviceCallIds.Contains(connect.m_connectionId))
                        {
                            devicesToRemove.Add(connect.m_connectionId);
                        }
                    }

                    // The missing ids are collected into devicesToRemove first, so
                    // p_genericConnections is no longer being enumerated when the event handlers
                    // run.
                    foreach (String connId in devicesToRemove)
                    {
                        // create fake CC_CONNECTION_CLEARED
                        if (m_ProtocolSubType == EProcoleSubType.cstaphase1)
                        {
                            CSTAp1V3.CSTA_event_report_definitions.CSTAEventReportArgument report = new CSTAp1V3.CSTA_event_report_definitions.CSTAEventReportArgument();

                            CSTAp1V3.CSTA_connection_cleared_event.ConnectionClearedEventInfo ceb = new CSTAp1V3.CSTA_connection_cleared_event.ConnectionClearedEventInfo();
                            ceb.DroppedConnection.Call = ByteArray.HexStringToByteArray(connId);
                            ceb.DroppedConnection.Device.StaticID.DialingNumber = m_Device;
                            ceb.ReleasingDevice.DeviceIdentifier.DeviceIdentifier.DialingNumber = m_Device;
                            ceb.LocalConnectionInfo = 0;
                            ceb.Cause = 3;

                            report.EventInfo = ceb;
                            onCSTAp1EventReportArgument(report);
                        }
                        else if (m_ProtocolSubType == EProcoleSubType.cstaphase3)
                        {
                            CSTAp3V3.CSTA_event_report_definitions.CSTAEventReportArgument report = new CSTAp3V3.CSTA_event_report_definitions.CSTAEventReportArgument();
                            CSTAp3V3.CSTA_connection_cleared_event.ConnectionClearedEvent ceb = new CSTAp3V3.CSTA_connection_cleared_event.ConnectionClearedEvent();
                            ceb.DroppedConnection.Both.CallID = ByteArray.HexStringToByteArray(connId);
                            ceb.DroppedConnection.Both.DeviceID.StaticID.DeviceIdentifier.DialingNumber = m_Device;
                            ceb.ReleasingDevice.DeviceIdentifier.DeviceIdentifier.DialingNumber = m_Device;
                            ceb.LocalConnectionInfo = 0;
                            ceb.Cause = 78;

                            report.EventSpecificInfo.CallControlEvents.SetValue(ceb);
                            onCSTAp3EventReportArgument(report);
                        }
                        // This trace line is written for each missing id, including ids for a
                        // protocol subtype that raised no event.
                        ClTrace.WriteLine("FALSE DEVICE CALLID REMOVED !! {0} with {1}", m_Device, connId);
                    }
                }
			}
			catch (Exception ex)
			{
                // Unlike the other methods here, a failure goes to the trace only and not to the
                // event log.
                ClTrace.WriteLine("CBA WatchDogCall {0} EXCEPTION !! {1} ", m_Device, ex.Message);
            }
	
        }

        /// <summary>
        /// Removes CCos whose state is Terminate, at most ten per call, and returns true if any
        /// were removed. Example: with 13 terminated CCos, ten are removed and true is returned;
        /// the other three are left for a later call.
        /// </summary>
        public bool CleanCcos()
        {
            bool ret = false;
            try
            {
                if (p_genericCCos != null && p_genericCCos.Count > 0)
                {
                    // The ids go into a fixed array of ten first, and removal happens in a second
                    // loop, because removing from p_genericCCos while enumerating its Values would
                    // end the enumeration with an exception.
                    string[] cClear = {null, null, null, null, null, null, null, null, null, null};
                    int max = 0;
                    foreach (CGenericCCo ccos in p_genericCCos.Values)
                    {
                        if (ccos.m_ccoState == ECCoState.Terminate && max < 10)
                            cClear[max++] = ccos.m_ccoId;
                    }

                    for (int i = 0; i < max; i++)
                    {
                        ClTrace.WriteLine("FALSE CCO REMOVED {0} - {1}", m_Device, cClear[i]);    
                        p_genericCCos.Remove(cClear[i]);
                        ret = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return ret;
        }
        #endregion

        #region generic function
        /// <summary>
        /// Writes the same message to the trace and to the event log, with source naming the
        /// operation that failed.
        /// </summary>
        public override void writeException(Exception ex, string source)
		{
			ClTrace.WriteLine("CBA " + source + ": {0} - EXCEPTION {1}", m_Device, ex.Message);
			ClTraceEvt.WriteEvt("CBA " + source + " " + m_Device, EventLogEntryType.Error, m_Device, ex.Message, ex.Source, ex.StackTrace);
		}

		/// <summary>
		/// Returns the dialing number, the device number as text, or the implicit private or public
		/// string, checked in that order. It returns an empty string when none of these choices is
		/// present.
		/// </summary>
		private string getDeviceIdentifier(CSTAp1V3.CSTA_device_identifiers.ExtendedDeviceID di)
		{
			string retDevice = "";

			if (di.IsDeviceIdentifier())
			{
				if (di.DeviceIdentifier.IsDialingNumber())
					retDevice = di.DeviceIdentifier.DialingNumber;
				else if (di.DeviceIdentifier.IsDeviceNumber())
					retDevice = di.DeviceIdentifier.DeviceNumber.ToString();
			}
			else if (di.IsImplicitPrivate())
			{
					retDevice = di.ImplicitPrivate;
			}
			else if (di.IsImplicitPublic())
			{
					retDevice = di.ImplicitPublic;
			}

			return retDevice;
		}
		
		/// <summary>
		/// Same mapping as the phase 1 overload, using phase 2 types.
		/// </summary>
		private string getDeviceIdentifier(CSTAp2V3.CSTA_device_identifiers.ExtendedDeviceID di)
		{
			string retDevice = "";

			if (di.IsDeviceIdentifier())
			{
				if (di.DeviceIdentifier.IsDialingNumber())
					retDevice = di.DeviceIdentifier.DialingNumber;
				else if (di.DeviceIdentifier.IsDeviceNumber())
					retDevice = di.DeviceIdentifier.DeviceNumber.ToString();
			}
			else if (di.IsImplicitPrivate())
			{
					retDevice = di.ImplicitPrivate;
			}
			else if (di.IsImplicitPublic())
			{
					retDevice = di.ImplicitPublic;
			}
			return retDevice;
		}
		
		/// <summary>
		/// Phase 3 nests every form under DeviceIdentifier, so a null DeviceIdentifier gives an
		/// empty string. Explicit private and public numbers are read from whichever numbering-plan
		/// choice is set. If no choice matches, the result stays empty.
		/// </summary>
		private string getDeviceIdentifier(CSTAp3V3.CSTA_device_identifiers.DeviceID di)
		{
			string retDevice = "";

			if (di.DeviceIdentifier != null)
			{
				if (di.DeviceIdentifier.IsDialingNumber())
					retDevice = di.DeviceIdentifier.DialingNumber;
				else if (di.DeviceIdentifier.IsDeviceNumber())
					retDevice = di.DeviceIdentifier.DeviceNumber.ToString();
				else if (di.DeviceIdentifier.IsImplicitPrivate())
					retDevice = di.DeviceIdentifier.ImplicitPrivate;
				else if (di.DeviceIdentifier.IsImplicitPublic())
					retDevice = di.DeviceIdentifier.ImplicitPublic;
				else if (di.DeviceIdentifier.IsExplicitPrivate())
				{
					if (di.DeviceIdentifier.ExplicitPrivate.IsAbbreviated())
						retDevice = di.DeviceIdentifier.ExplicitPrivate.Abbreviated;
					else if (di.DeviceIdentifier.ExplicitPrivate.IsLocalNumber())
						retDevice = di.DeviceIdentifier.ExplicitPrivate.LocalNumber;
					else if (di.DeviceIdentifier.ExplicitPrivate.IsPTNSpecificNumber())
						retDevice = di.DeviceIdentifier.ExplicitPrivate.PTNSpecificNumber;
					else if (di.DeviceIdentifier.ExplicitPrivate.IsLevel1RegionalNumber())
						retDevice = di.DeviceIdentifier.ExplicitPrivate.Level1RegionalNumber;
					else if (di.DeviceIdentifier.ExplicitPrivate.IsLevel2RegionalNumber())
						retDevice = di.DeviceIdentifier.ExplicitPrivate.Level2RegionalNumber;
					else if (di.DeviceIdentifier.ExplicitPrivate.IsLevel3RegionalNumber())
						retDevice = di.DeviceIdentifier.ExplicitPrivate.Level3RegionalNumber;
					else if (di.DeviceIdentifier.ExplicitPrivate.IsUnknown())
						retDevice = di.DeviceIdentifier.ExplicitPrivate.Unknown;
				}
				else if (di.DeviceIdentifier.IsExplicitPublic())
				{
					if (di.DeviceIdentifier.ExplicitPublic.IsAbbreviated())
						retDevice = di.DeviceIdentifier.ExplicitPublic.Abbreviated;
					else if (di.DeviceIdentifier.ExplicitPublic.IsSubscriber())
						retDevice = di.DeviceIdentifier.ExplicitPublic.Subscriber;
					else if (di.DeviceIdentifier.ExplicitPublic.IsNetworkspecific())
						retDevice = di.DeviceIdentifier.ExplicitPublic.Networkspecific;
					else if (di.DeviceIdentifier.ExplicitPublic.IsNational())
						retDevice = di.DeviceIdentifier.ExplicitPublic.National;
					else if (di.DeviceIdentifier.ExplicitPublic.IsInternational())
						retDevice = di.DeviceIdentifier.ExplicitPublic.International;
					else if (di.DeviceIdentifier.ExplicitPublic.IsUnknown())
						retDevice = di.DeviceIdentifier.ExplicitPublic.Unknown;
				}
			}
			return retDevice;
		}
		
		/// <summary>
		/// Only the device identifier choice of a subject device is resolved, through the extended
		/// device overload. Any other choice gives an empty string.
		/// </summary>
		private string getDeviceIdentifier(CSTAp1V3.CSTA_device_identifiers.SubjectDeviceID di)
		{
			string retDevice = "";
			if (di.IsDeviceIdentifier())
			{
				retDevice = this.getDeviceIdentifier((CSTAp1V3.CSTA_device_identifiers.ExtendedDeviceID)di.DeviceIdentifier);
			}
			return retDevice;
		}
		
		/// <summary>
		/// Same as the phase 1 subject device overload, using phase 2 types.
		/// </summary>
		private string getDeviceIdentifier(CSTAp2V3.CSTA_device_identifiers.SubjectDeviceID di)
		{
			string retDevice = "";
			if (di.IsDeviceIdentifier())
			{
				retDevice = this.getDeviceIdentifier((CSTAp2V3.CSTA_device_identifiers.ExtendedDeviceID)di.DeviceIdentifier);
			}
			return retDevice;
		}
		
		/// <summary>
		/// Same as the phase 1 subject device overload, but delegates to the phase 3 DeviceID
		/// overload.
		/// </summary>
		private string getDeviceIdentifier(CSTAp3V3.CSTA_device_identifiers.SubjectDeviceID di)
		{
			string retDevice = "";
			if (di.IsDeviceIdentifier())
			{
				retDevice = this.getDeviceIdentifier((CSTAp3V3.CSTA_device_identifiers.DeviceID)di.DeviceIdentifier);
			}
			return retDevice;
		}
		
		/// <summary>
		/// XML edition 3 device ids carry a tel URI in Number, and telFromTelURI turns it into the
		/// device string. di is not checked for null here.
		/// </summary>
		private string getDeviceIdentifier(CSTAp3XMLEd3.Ed3.DeviceID di)
		{
            return telFromTelURI(di.Number);
		}

		/// <summary>
		/// Same as the edition 3 overload, for edition 4 device ids.
		/// </summary>
		private string getDeviceIdentifier(CSTAp3XMLEd4.Ed4.DeviceID di)
		{
            return telFromTelURI(di.Number);
        }

		#endregion
	}
}
