
/*
 * Places a call from a device that is not yet monitored, then stops monitoring it once the call
 * has progressed. Start begins monitoring on a background thread. The first event that arrives
 * with a null array while m_Script is "InitCall" dials m_num2 on another thread. A later event
 * ends the sequence (detaching Event, stopping the monitor and removing the device from m_Devices)
 * when the first call is alerting with an initiated first connection, has failed, or no calls
 * remain.
 */
using Telvirex.TWS.GenericClass;
using System.Threading;
using TWS_Constants;

namespace Telvirex.TWS.Server.CTI
{
    public class COpenCall
    {
        CGenericDevice      m_genericDevice;
        IGenericDeviceList  m_Devices;
        string              m_Device;
        string              m_num2;
        string              m_Script;
        bool                m_RequireCallExecuted;
        AutoResetEvent      m_AScriptEvent;
        Thread              m_Thread;

        public COpenCall(IGenericDeviceList devices, CGenericDevice genericDevice, string szTo)
        {
            m_Devices       = devices;
            m_genericDevice = genericDevice;
            m_Device        = m_genericDevice.m_Device;
            m_num2          = szTo;
            m_Script        = "InitCall";

            // Assigned before Start can run, so the first event after monitoring begins reaches
            // Event.
            m_genericDevice.OnDeviceEvent = new OnDeviceEventDelegate(Event);
            m_AScriptEvent = new AutoResetEvent(false);
        }

        public void Event(CGenericCCo[] e)
        {
            if (e != null)
            {
                TWS_Logger.ClTrace.WriteLine("COpenCall : CGenericCCo[] = {0}", e.Length);
            }

            // Once MakeCall has cleared m_Script, null arrays fall through to the call-state
            // checks below.
            if (m_Script == "InitCall" && e == null)
            {
                m_Thread = new Thread(MakeCall);
                m_Thread.IsBackground = true;
                m_Thread.Start();
                return;
            }
            if (m_genericDevice.genericCCos != null)
            {
                if (m_genericDevice.genericCCos.Length > 0)
                {
                    if (m_genericDevice.genericCCos[0].m_ccoState == ECCoState.CCO_STATE_ALERTING)
                    {
                        if (m_genericDevice.genericCCos[0].m_Connections[0].m_currentState == EConnectionState.CS_INITIATED)
                        {
                            m_genericDevice.OnDeviceEvent = null;
                            m_genericDevice.StopMonitor();
                            m_Devices.Remove(m_genericDevice.m_Device);

                        }
                    }
                    else if (m_genericDevice.genericCCos[0].m_ccoState == ECCoState.CCO_STATE_FAILED)
                    {
                        m_genericDevice.OnDeviceEvent = null;
                        m_genericDevice.StopMonitor();
                        m_Devices.Remove(m_genericDevice.m_Device);
                        
                    }
                }
                else
                {
                    // An empty call list, with the array present, also ends the sequence.
                    m_genericDevice.OnDeviceEvent = null;
                    m_genericDevice.StopMonitor();
                    m_Devices.Remove(m_genericDevice.m_Device);
                }
            }


        }

        public void MakeCall()
        {
            // Cleared before dialing, so events raised by the call are handled as progress rather
            // than as a new start.
            m_Script = string.Empty;
            m_genericDevice.MakeCall(m_num2);
        }

        public void StartMonitor()
        {
            m_genericDevice.StartMonitor(true);
           
        }

        public void Start()
        {
            
           
            // Monitoring starts on a background thread, so Start returns at once.
            m_Thread = new Thread(StartMonitor);
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }
    }
}
