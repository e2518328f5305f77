using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Logger;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        #region monitor start results

        public void onCSTAp1MonitorStartResult(string providerId, CSTAp1V3.CSTA_monitor_start.MonitorStartResult e)
        {
            monitorStarted(providerId, e.crossRefIdentifier().HexStringValue);
        }

        public void onCSTAp2MonitorStartResult(string providerId, CSTAp2V3.CSTA_monitor_start.MonitorStartResult e)
        {
            monitorStarted(providerId, e.crossRefIdentifier().HexStringValue);
        }

        public void onCSTAp3MonitorStartResult(string providerId, CSTAp3V3.CSTA_monitor_start.MonitorStartResult e)
        {
            monitorStarted(providerId, e.crossRefIdentifier().HexStringValue);
        }

        public void onCSTAp3Ed3XmlMonitorStartResult(string providerId, CSTAp3XMLEd3.Ed3.MonitorStartResponse e)
        {
            monitorStarted(providerId, e.monitorCrossRefID().PrintableValue);
        }

        public void onCSTAp3Ed4XmlMonitorStartResult(string providerId, CSTAp3XMLEd4.Ed4.MonitorStartResponse e)
        {
            monitorStarted(providerId, e.monitorCrossRefID().PrintableValue);
        }

        /// <summary>The PBX monitors the device: its events come with this cross reference id, which the monitor's device list learns;
        /// the device's clients are told it is connected.</summary>
        private void monitorStarted(string providerId, string crossId)
        {
            ClTrace.WriteLine("Device {0}: monitor started, cross reference {1}", m_Device, crossId);
            string oldCrossId = m_CrossId;
            m_CrossId = crossId;
            updateMyCrossId(providerId, oldCrossId);
            m_currentAction = EDeviceAction.None;
            m_LastError = EServerError.ServerErrorConnected;
            WebClientSendServerErrorEvent(m_LastError);
            OnDeviceEvent?.Invoke(null);
        }

        #endregion monitor start results

        #region CSTA XML ed. 3 answers

        /// <summary>The SIP session the device opened with a system status request is up: the monitoring is asked for in it.</summary>
        public void onCSTAp3Ed3XmlRequestSystemStatusResponse(string providerId, CSTAp3XMLEd3.Ed3.RequestSystemStatusResponse e)
        {
            if (m_currentAction != EDeviceAction.XValStat)
            {
                return;
            }

            m_currentAction = EDeviceAction.None;
            if (m_pbxType == EPbxType.typeAGILENTKEYPHONE || m_pbxType == EPbxType.typeSNOMCTI)
            {
                CSTAp3Snom_StartCTIMonitorFinalyse();
            }
            else
            {
                CSTAp3CmeXml_StartCTIMonitorFinalyse();
            }
        }

        /// <summary>The PBX refused the device's request; a refused monitoring leaves the device unmonitored, as its configuration
        /// allows no monitoring.</summary>
        public void onCSTAp3Ed3XmlCSTAErrorCode(string providerId, CSTAp3XMLEd3.Ed3.CSTAErrorCode e)
        {
            ClTrace.WriteLine("Device {0}: CSTA error {1} on action {2}", m_Device, e, m_currentAction);
            if (m_CrossId == null)
            {
                m_LastError = EServerError.errConfigError;
                WebClientSendServerErrorEvent(m_LastError);
            }

            m_currentAction = EDeviceAction.None;
        }

        /// <summary>The PBX took the device's make call.</summary>
        public void onMakeCalltResponse(string providerId, CSTAp3XMLEd3.Ed3.MakeCallResponse e)
        {
            ClTrace.WriteLine("Device {0}: make call accepted", m_Device);
            m_currentAction = EDeviceAction.None;
        }

        #endregion CSTA XML ed. 3 answers
    }
}
