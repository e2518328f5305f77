using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TWS_Constants;
using TWS_Database;
using TWS_Logger;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>Base of a domain's monitors (CMonitor): the domain, its PBX links (genericProvider, by PBX link guid), its
    /// devices (by number), the event hub its devices send to, and the thread that keeps the virtual SIP phones registered.</summary>
    public partial class CGenericMonitor : MarshalByRefObject, IGenericMonitor
    {
        public CGenericDeviceList Devices;
        /// <summary>Numbers of the devices whose virtual SIP phone is started.</summary>
        public List<string> virtualSipDevice = new List<string>();
        public CDomain m_domain;
        public CGenericEventProvider m_genericEventProvider;
        public Hashtable genericProvider = new Hashtable();
        public int m_ProviderLength;
        public EServerStatus m_Status = EServerStatus.Ready;
        /// <summary>Seconds between two audits of the PBX links, and the number of lost audits after which a link is restarted.</summary>
        public int m_AuditTimer;
        public int auditLost;
        /// <summary>Set when the PBX answered a monitor start.</summary>
        public AutoResetEvent m_evtServiceCx = new AutoResetEvent(false);
        public EMonitorType m_monitorType;
        /// <summary>Set when a PBX link accepted the association the monitor asked for, and once the monitor is started.</summary>
        public ManualResetEvent m_evtProviderStarted = new ManualResetEvent(false);
        public ManualResetEvent m_evtMonitorStarted = new ManualResetEvent(false);
        /// <summary>A PBX link was restarted (its id).</summary>
        public RestartEvent m_RestartEvent;
        /// <summary>The file where the monitored devices are saved, to be monitored again at the next start.</summary>
        public string m_SerFileName;
        public bool m_Init;
        public bool m_bCallGuidGenerator;
        public bool m_autoResetConnection;
        public bool m_restoreMonitoredDevice;
        public Thread m_thAudit;
        /// <summary>PDU traces: whether they are written, the devices traced (numbers separated by ';', null or "0": all), how many
        /// were written, and the number of the next raw PDU file.</summary>
        public bool bPduTrace;
        public bool bRawPduTrace;
        public string m_pduDeviceToTrace;
        public int m_Trace;
        public int iRawPduCounter;
        /// <summary>The monitors' cross reference ids (the PBX's) that the monitor knows, and the last one a monitor start got.</summary>
        public CAssocList m_dicAssoc
        {
            get { return new CAssocList(Devices); }
        }
        public string CrossId;
        /// <summary>The device whose monitor start is under way.</summary>
        public string currentStartMonitor;
        private Thread m_virtualSipRegisterThread;

        public CGenericMonitor(EMonitorType monitorType)
        {
            m_monitorType = monitorType;
            m_RestartEvent = onProviderRestarted;
        }

        public void Init(ref CGenericEventProvider genericEventProvider, CDomain domain)
        {
            m_genericEventProvider = genericEventProvider;
            m_domain = domain;
            m_Status = EServerStatus.Ready;
        }

        /// <summary>Starts the monitor's PBX links.</summary>
        public virtual bool Start(bool restore, string pbxLinkGuid = "")
        {
            foreach (CGenericProvider provider in genericProvider.Values.OfType<CGenericProvider>().ToArray())
            {
                StartOneProvider(provider);
            }

            m_Status = EServerStatus.Running;
            m_evtMonitorStarted.Set();
            return true;
        }

        public void StartOneProvider(CGenericProvider provider)
        {
            try
            {
                provider.Start();
            }
            catch (Exception ex)
            {
                TraceException(ex, "StartOneProvider(" + provider.m_Id + ")");
            }
        }

        /// <summary>Binds the device to the monitor's first PBX link (a monitor type chooses its links by its own rules).</summary>
        public string GetMyProvider(IGenericDevice genericDevice, bool bInit)
        {
            CGenericDevice device = (CGenericDevice)genericDevice;
            device.m_cpNumber = genericProvider.Keys.Cast<string>().FirstOrDefault();
            if (device.m_cpNumber == null)
            {
                device.m_LastError = EServerError.DESTINATION_UNKNOWN;
                return null;
            }

            CGenericProvider provider = (CGenericProvider)genericProvider[device.m_cpNumber];
            provider.AddDevice(device.m_Device);
            device.m_provider = provider;
            device.m_pbxType = provider.m_pbxType;
            device.m_PbxVersion = provider.m_PbxVersion;
            device.m_ProtocolSubType = provider.m_ProtocolSubType;
            return device.m_cpNumber;
        }

        #region request-response (a monitor type keeps its requests to the PBX)

        public virtual void addDeviceRequest(long requestId, CGenericDevice device)
        {
        }

        public virtual void addDeviceRequest(long requestId, CGenericDevice device, bool waitResponse)
        {
        }

        public virtual void addDeviceRequest(object request)
        {
        }

        public virtual void removeDeviceRequest(long requestId)
        {
        }

        /// <summary>A monitor that keeps no requests gets no response: ProviderResponseTimeout.</summary>
        public virtual EError waitResponseEvent(long requestId)
        {
            return EError.ProviderResponseTimeout;
        }

        #endregion

        #region virtual SIP phones

        /// <summary>Starts the thread that, every registration period (CGenericDevice.TimeoutSIPRegister), starts again the
        /// virtual SIP phone of each device of virtualSipDevice whose registration is lost, until the monitor is shut down
        /// (m_Status Disconnected). registerNow: the first pass runs at once, else after one period.</summary>
        public void StartVirtualSipRegisterThread(bool registerNow)
        {
            if (m_virtualSipRegisterThread != null && m_virtualSipRegisterThread.IsAlive)
            {
                return;
            }

            m_virtualSipRegisterThread = new Thread(() => VirtualSipRegisterLoop(registerNow)) { IsBackground = true, Name = "VirtualSipRegister " + m_domain?.Name };
            m_virtualSipRegisterThread.Start();
        }

        private void VirtualSipRegisterLoop(bool registerNow)
        {
            bool wait = !registerNow;
            while (m_Status != EServerStatus.Disconnected)
            {
                if (wait)
                {
                    DateTime until;
                    try
                    {
                        until = DateTime.Now.AddSeconds(CGenericDevice.TimeoutSIPRegister);
                    }
                    catch (Exception)
                    {
                        return; // the program stops: its database is closed
                    }
                    while (DateTime.Now < until && m_Status != EServerStatus.Disconnected)
                    {
                        Thread.Sleep(500);
                    }

                    if (m_Status == EServerStatus.Disconnected)
                    {
                        return;
                    }
                }

                wait = true;
                string[] numbers;
                lock (virtualSipDevice)
                {
                    numbers = virtualSipDevice.ToArray();
                }

                foreach (string number in numbers)
                {
                    try
                    {
                        IGenericDevice device = Devices?[number] as IGenericDevice;
                        if (device != null && ((CGenericDevice)device).m_LastError != EServerError.ServerErrorConnected)
                        {
                            CLogger.Info("({0})->VirtualSipRegister: {1} registered again", m_domain?.Name, number);
                            device.StartVirtualSipDevice(device);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.Error(ex, "VirtualSipRegister({0})", number);
                    }
                }
            }
        }

        #endregion

        #region PBX link events

        /// <summary>A PBX link asks to be restarted: restarted in the background.</summary>
        public void Restart(string providerId)
        {
            CLogger.Info("({0})->Restart({1})", m_domain?.Name, providerId);
            IGenericProvider provider = genericProvider[providerId] as IGenericProvider;
            if (provider != null)
            {
                new CRestartProvider(provider).Restart();
            }
        }

        /// <summary>A PBX link is back (the monitor restarted it): its devices are monitored again on it.</summary>
        private void onProviderRestarted(string providerId)
        {
            foreach (CGenericDevice device in Devices.Values.OfType<CGenericDevice>().Where(d => d.m_cpNumber == providerId).ToArray())
            {
                device.ChangeProviderMonitor();
            }
        }

        /// <summary>A PBX link is lost.</summary>
        public void Disconnected(string providerId)
        {
            CLogger.Warn("({0})->Disconnected({1})", m_domain?.Name, providerId);
        }

        #endregion
    }

    /// <summary>The cross reference ids (the PBX's monitor ids) that the monitor's devices hold.</summary>
    public class CAssocList
    {
        private readonly CGenericDeviceList m_devices;

        public CAssocList(CGenericDeviceList devices)
        {
            m_devices = devices;
        }

        public bool Has_Key(string crossRefId)
        {
            lock (m_devices.SyncRoot)
            {
                return m_devices.Values.OfType<CGenericDevice>().Any(device => device.m_CrossId == crossRefId);
            }
        }
    }
}
