/*
 * Builds one provider per PBX link, gives each the decoder that matches its PBX type, and routes
 * provider events back into the monitor. The monitor also starts, restarts, stops, adds and
 * removes those providers. The constructor runs its setup only once, guarded by m_Init: it reads
 * parameters and creates the decoders and the device list. Init must then set m_domain and fill
 * genericProvider, keyed by link Guid, before Start or the one-provider methods look providers up
 * there. Start, StartOneProvider and Restart send a type-specific association request and block
 * for up to ten seconds on the shared m_evtProviderStarted event. Configuration-change handlers
 * are chosen by the name of the changed file.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using TWS_Database;
using TWS_Constants;
using TWS_Context;
using TWS_Logger;
using TWS_Interfaces;
using Telvirex.TWS.GenericClass;

using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;

namespace Telvirex.TWS.Server.CTI
{
    public partial class CMonitor : CGenericMonitor, IMonitor, IGenericMonitor
    {
        /// <summary>
        /// Created once in the constructor and handed to every CProvider whose PBX type maps to
        /// this group, so all providers of one group share a single decoder instance.
        /// </summary>
        IDecoder m_ctiDecoderCSTAp1;
        IDecoder m_ctiDecoderCSTAp2;
        IDecoder m_ctiDecoderCSTAp3;
        /// <summary>
        /// The constructor sets two properties on this XML decoder and makes it ignore namespaces.
        /// </summary>
        ExtendedXerDecoder m_ctiDecoderCSTAp3XMLEd4;
        /// <summary>
        /// A second XML decoder created separately from the one above; the constructor sets no
        /// properties on it.
        /// </summary>
        ExtendedXerDecoder m_ctiDecoderCSTAp3XMLEd4InterlocutorsLoger;
        private Hashtable m_table1;
        private Hashtable m_table2;
        public ProviderEventHandler lcsDispatchEvent;
        /// <summary>
        /// Backing field of facilityBypassForward. The constructor reads it from the parameters,
        /// with an empty string as the default.
        /// </summary>
        private string iconnParams;
        /// <summary>
        /// Read once in the constructor (default false). When true, Start and StartOneProvider call
        /// AutoStartAllDevices, and Start skips the restore-monitored-devices path.
        /// </summary>
        private bool m_autoStartAllDevices;
        /// <summary>
        /// Read once in the constructor (default true). It only has an effect when a provider of
        /// the intercom PBX type is being started.
        /// </summary>
        private bool m_autoStartIntercomGroup;
        private static object eventLock;

        #region Events sur ConfigurationChanged
        /// <summary>
        /// Compares fileName with four configuration names using ordinal, case-sensitive string
        /// equality, and runs at most one handler. Names that match none are ignored. It passes
        /// true to OnAutoStartDevicesChanged to mark the call as event-driven, which makes that
        /// handler return while the monitor is still Starting.
        /// </summary>
        public void DoOnConfigChange(String fileName)
        {
            ClTrace.WriteLine("TWS_CSTACGMonitorDLL.DoOnConfigChange Debut : ", fileName);

            if (fileName == EncodedStrings.Get(60924))
            {
                OnConfigChanged();
            }
            else if (fileName == EncodedStrings.Get(60968))
            {
                OnKeyChanged();
            }
            else if (fileName == EncodedStrings.Get(61008))
            {
                OnGroupIntercomChanged();
            }
            else if (fileName == EncodedStrings.Get(61080))
            {
               OnAutoStartDevicesChanged(true);
            }
        }

        /// <summary>
        /// Returns at once unless m_Status is Started, so changes that arrive while the monitor is
        /// starting, stopping or paused are dropped rather than queued.
        /// </summary>
        public void OnConfigChanged()
        {
            Thread.Sleep(250);

            ClTrace.WriteLine("TWS_CSTACGMonitorDLL.OnConfigChanged Debut (", m_domain.Name);

            //Tester si le monitor est en fonctionement où en pause
            if (m_Status != EServerStatus.Started) return;

            // Exceptions are logged through CLogger.Error and swallowed, so a failure never
            // reaches the caller of DoOnConfigChange.
            try
            {
                // Walks the device list from the last index down to zero. m_Status is re-read
                // before each device, so a stop request that arrives mid-walk ends it early.
                for (int i = Devices.Count - 1; i >= 0; i--)
                {
                    if (m_Status == EServerStatus.StopPending) return;
                    Device device = (Device)Devices.GetByIndex(i);
                }
            }
            catch (Exception err)
            {
                CLogger.Error(err, true);
            }
        }

        public void OnKeyChanged()
        {
            // Only delays and traces; no state is read or changed here.
            Thread.Sleep(250);
            ClTrace.WriteLine("TWS_CSTACGMonitorDLL.OnKeyChanged Debut (", m_domain.Name);
        }

        /// <summary>
        /// Unlike OnConfigChanged, this handler has no Started check and no try/catch. It walks the
        /// devices in forward order and stops only when m_Status becomes StopPending.
        /// </summary>
        public void OnGroupIntercomChanged()
        {
            Thread.Sleep(250);
            ClTrace.WriteLine("TWS_CSTACGMonitorDLL.OnGroupIntercomChanged Debut  (", m_domain.Name);

            for (int i = 0; i < Devices.Count; i++)
            {
                if (m_Status == EServerStatus.StopPending) return;
                Device device = (Device)Devices.GetByIndex(i);
            }
        }

        /// <summary>
        /// Worked cases: from DoOnConfigChange (byEvent true) while Starting, it returns at the
        /// first check. From Start (byEvent false) while Starting, it passes both checks. In any
        /// status other than Started or Starting, it returns at the second check. A call that gets
        /// through waits 500 ms plus 250 ms in total.
        /// </summary>
        public void OnAutoStartDevicesChanged(bool byEvent)
        {
            Thread.Sleep(500);
            ClTrace.WriteLine("TWS_CSTACGMonitorDLL.OnAutoStartDevicesChanged Debut  (", m_domain.Name);

            if (m_Status == EServerStatus.Starting && byEvent) return;
            if (m_Status != EServerStatus.Started && m_Status != EServerStatus.Starting) return;

            Thread.Sleep(250);
        }
        #endregion


        /// <summary>
        /// Looks the device up in Devices by its number and returns it untyped, so callers must
        /// cast the result to Device.
        /// </summary>
        public override object getDeviceByNumber(string deviceNumber)
        {
            return Devices[deviceNumber];
        }


        /// <summary>
        /// Returns null when GetDevice finds no device for the number; otherwise returns that
        /// device's active call object.
        /// </summary>
        public CGenericCCo GetActiveCCo(String szDevice)
        {
            Device device = GetDevice(szDevice);
            if (device != null) return device.getGenericActiveCco();
            return null;
        }

        /// <summary>
        /// Same lookup as GetActiveCCo, but returns the device's active connection, or null when
        /// the device is unknown.
        /// </summary>
        public CGenericConnection GetActiveConnection(String szDevice)
        {
            Device device = GetDevice(szDevice);
            if (device != null) return device.getGenericActiveConnection();
            return null;
        }

        /// <summary>
        /// Reset all connections for all devices
        /// </summary>
        public void ResetAllConnections()
        {
            try
            {
                ClTrace.WriteLine("TWS_CSTACGMonitorDLL.ResetAllConnections : Begin");

                // Holds the list's SyncRoot for the whole walk, then locks each device while it
                // resets. Code that needs both locks should take them in this same order, list
                // first and device second.
                lock (Devices.SyncRoot)
                {
                    foreach (DictionaryEntry item in Devices)
                    {
                        lock (((Device)item.Value))
                        {
                            ((Device)item.Value).ResetConnections();
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Any exception ends the walk, so devices after the failing one keep their
                // connections. The error is written to both the event log and the trace.
                ClTraceEvt.WriteEvt("TWS_CSTACGMonitorDLL.ResetAllConnections", EventLogEntryType.Error, new object[] { err.Message, err.Source, err.StackTrace });
                ClTrace.WriteLine("TWS_CSTACGMonitorDLL.ResetAllConnections", new object[] { err.Message });
            }
        }

        /// <summary>
        /// Retourne la liste des appels générique d'un device
        /// </summary>
        public CGenericCCo[] QueryGenericCCosByDevice(String szDevice)
        {
            // Locks on the monitor instance rather than Devices.SyncRoot. It returns null both
            // when the number is unknown and when the lookup throws.
            lock (this)
            {
                try
                {
                    Device device = (Device)Devices[szDevice];
                    if (device != null) return device.genericCCos;
                }
                catch (Exception err)
                {
                    CLogger.Error(err, true);
                }
            }

            return null;
        }

        /// <summary>
        /// Read/write access to iconnParams. No validation is done, and the constructor's value
        /// remains until someone assigns a new one.
        /// </summary>
        public string facilityBypassForward
        {
            get { return iconnParams; }
            set { iconnParams = value; }
        }
        /// <summary>
        /// Constructor 
        /// </summary>
        public CMonitor(EMonitorType monitorType) : base(monitorType)
        {
            // Set before the m_Init check. If the parameter read on the next lines throws,
            // auditLost keeps 2 instead of the parameter default of 15.
            auditLost = 2;
            // m_Init is set to true even when the try block fails. A failed setup is therefore
            // never retried, and every field after the failing statement keeps its previous value.
            if (!m_Init)
            {
                ClTrace.WriteLine("CTuta...I : Init");
                try
                {
                    // Each GetValue supplies a fallback default: 15 for auditLost, false for the
                    // GUID generator flag, 60000 for m_AuditTimer and an empty string for
                    // iconnParams.
                    auditLost = CContext.Controllers.Parameters.GetValue<int>(EncodedStrings.Get(61712), 15, null, null);
                    m_bCallGuidGenerator = CContext.Controllers.Parameters.GetValue<bool>(EncodedStrings.Get(61752), false, null, null);
                    m_AuditTimer = CContext.Controllers.Parameters.GetValue<int>(EncodedStrings.Get(61808), 60000, null, null);
                    iconnParams = CContext.Controllers.Parameters.GetValue<string>(EncodedStrings.Get(61840), "", null, null);

                    m_autoStartAllDevices = CContext.Controllers.Parameters.GetValue<bool>(EncodedStrings.Get(61902), false, null, null);
                    m_autoStartIntercomGroup = CContext.Controllers.Parameters.GetValue<bool>(EncodedStrings.Get(61956), true, null, null);
                    m_autoResetConnection = CContext.Controllers.Parameters.GetValue<bool>(EncodedStrings.Get(62032), false, null, null);
                    m_restoreMonitoredDevice = CContext.Controllers.Parameters.GetValue<bool>(EncodedStrings.Get(62092), true, null, null);

                    ClTrace.WriteLine("TWS_CSTACGMonitorDLL.Init: Audit=", auditLost, "Guid=", m_bCallGuidGenerator, "AuditTimer=", m_AuditTimer);

                    // Devices is created only after all the parameter reads succeed, so a failed
                    // read leaves the device list as it was.
                    Devices = new CDeviceList();
                    m_ctiDecoderCSTAp1 = CSTAp1V3.CSTAp1Factory.CreateDecoder();
                    m_ctiDecoderCSTAp2 = CSTAp2V3.CSTAp2Factory.CreateDecoder();
                    m_ctiDecoderCSTAp3 = CSTAp3V3.CSTAp3Factory.CreateDecoder();
                    m_ctiDecoderCSTAp3XMLEd4 = CSTAp3XMLEd4.CSTAp3XMLEd4Factory.CreateDecoder() as ExtendedXerDecoder;
                    m_ctiDecoderCSTAp3XMLEd4InterlocutorsLoger = CSTAp3XMLEd4.CSTAp3XMLEd4Factory.CreateDecoder() as ExtendedXerDecoder;
                    m_ctiDecoderCSTAp3XMLEd4.SetProperty(EncodedStrings.Get(62312), EncodedStrings.Get(39752));
                    m_ctiDecoderCSTAp3XMLEd4.SetProperty(EncodedStrings.Get(62344), EncodedStrings.Get(39752));
                    // Namespace ignoring is enabled only on m_ctiDecoderCSTAp3XMLEd4, not on the
                    // interlocutors decoder.
                    m_ctiDecoderCSTAp3XMLEd4.IsIgnoringNamespace = true;
                    m_table1 = new Hashtable();
                    m_table2 = new Hashtable();
                }
                catch (Exception err)
                {
                    ClTrace.WriteLine("CTuta...I : Erreur", err.Message);
                    ClTraceEvt.WriteEvt("TWS_CSTACGMonitorDLL.Init", EventLogEntryType.Error, new object[] { err.Message, err.Source, err.StackTrace });
                }

                m_Init = true;
            }
        }

        public int Init(ref CGenericEventProvider genericEventProvider, CDomain domain, CPbxLink[] pbxLinks)
        {
            // m_domain is assigned before the try block, so it is set even if base.Init later
            // throws.
            m_domain = domain; ClTrace.WriteLine("CTuta...I : Init des liens pour domaine", m_domain.Guid, m_domain.Name);
            try
            {
                base.Init(ref genericEventProvider, m_domain);

                // The serialization file path combines the application base directory with the
                // domain's Name and Guid, so each domain gets its own file.
                m_SerFileName = AppDomain.CurrentDomain.BaseDirectory + EncodedStrings.Get(62624) + m_domain.Name + EncodedStrings.Get(1888) + m_domain.Guid + EncodedStrings.Get(62662);

                m_ProviderLength = pbxLinks.Length;
                // With an empty link array, the method returns 0 before genericProvider is
                // rebuilt, so any table from an earlier Init is kept.
                if (m_ProviderLength == 0) return m_ProviderLength;

                // A fresh table replaces any previous one on every non-empty Init. Providers from
                // an earlier call are no longer reachable through genericProvider.
                genericProvider = new Hashtable();
                CGenericProvider provider = null;
                for (int i = 0; i < pbxLinks.Length; i++)
                {
                    // Each link has its own try block, so one failing link is logged and skipped
                    // while the remaining links are still processed.
                    try
                    {
                        ClTrace.WriteLine("CTuta...I : Provider['", pbxLinks[i].Ip, ",", pbxLinks[i].Port, "'],timeAudit", m_AuditTimer);

                        // Unlisted types go through default into the first group. For example, an
                        // intercom, SIP or Panasonic link receives m_ctiDecoderCSTAp1.
                        switch (pbxLinks[i].PbxType)
                        {
                            default:
                            case EPbxType.EPbxType_Avaya:
                            case EPbxType.EPbxType_Aastra:
                            case EPbxType.EPbxType_Mitel:
                                provider = new CProvider(pbxLinks[i].Guid, m_ctiDecoderCSTAp1, pbxLinks[i], m_domain);
                                break;
                            case EPbxType.EPbxType_Siemens:
                            case EPbxType.EPbxType_Alcatel4400:
                            case EPbxType.EPbxType_Alcatelo:
                                provider = new CProvider(pbxLinks[i].Guid, m_ctiDecoderCSTAp2, pbxLinks[i], m_domain);
                                break;
                            case EPbxType.EPbxType_Ericsson:
                                provider = new CProvider(pbxLinks[i].Guid, m_ctiDecoderCSTAp3, pbxLinks[i], m_domain);
                                break;
                        }

                        if (provider != null)
                        {
                            // New providers start with both audit counters at zero and a
                            // lost-audit limit taken from auditLost.
                            provider.m_SendAudit = 0;
                            provider.m_RecvAudit = 0;
                            provider.m_AuditLost = auditLost;
                            // Hashtable.Add throws on a duplicate Guid. The per-link catch then
                            // logs it, and that provider is not subscribed to this monitor's
                            // handlers.
                            genericProvider.Add(pbxLinks[i].Guid, provider);
                            CLogger.Debug("TWS_CSTACGMonitorDLL.CGenericMonitor.Init(provider,server) ", pbxLinks[i].Guid, provider.m_szId);

                            // Provider events, restart requests and disconnections from the
                            // provider are routed back into this monitor's OnProviderEvent,
                            // Restart and Disconnected.
                            provider.ProviderEvent += OnProviderEvent;
                            provider.m_RestartEvent += Restart;
                            provider.m_DisconnectedEvent += Disconnected;
                        }
                    }
                    catch (Exception err)
                    {
                        ClTrace.WriteLine("CTuta...I : Erreur", err.Message);
                        ClTraceEvt.WriteEvt("TWS_CSTACGMonitorDLL.Init", EventLogEntryType.Error, new object[] { err.Message, err.Source, err.StackTrace });
                    }
                }
            }
            catch (Exception err)
            {
                ClTrace.WriteLine("CTuta...I : Erreur", err.Message);
                ClTraceEvt.WriteEvt("TWS_CSTACGMonitorDLL.Init", EventLogEntryType.Error, new object[] { err.Message, err.Source, err.StackTrace });
                // Only reached on failures outside the per-link loop, such as base.Init throwing.
                return 0;
            }

            // Returns the number of links given, not the number of providers added. For example,
            // three links with one duplicate Guid return 3, but only 2 providers end up in the
            // table.
            return m_ProviderLength;
        }

        /// <summary>
        /// Uses the same type-to-decoder mapping as Init. The provider is built with m_domain; the
        /// domain argument is used only in the trace.
        /// </summary>
        public int InitOneProvider(CDomain domain, CPbxLink pbxLink)
        {
            ClTrace.WriteLine("TWS_CSTACGMonitorDLL.InitOneProvider debut : ", domain.Guid, domain.Name);

            try
            {
                CGenericProvider provider;
                switch (pbxLink.PbxType)
                {
                    default:
                    case EPbxType.EPbxType_Avaya:
                    case EPbxType.EPbxType_Aastra:
                    case EPbxType.EPbxType_Mitel:
                        provider = new CProvider(pbxLink.Guid, m_ctiDecoderCSTAp1, pbxLink, m_domain);
                        break;
                    case EPbxType.EPbxType_Siemens:
                    case EPbxType.EPbxType_Alcatel4400:
                    case EPbxType.EPbxType_Alcatelo:
                        provider = new CProvider(pbxLink.Guid, m_ctiDecoderCSTAp2, pbxLink, m_domain);
                        break;
                    case EPbxType.EPbxType_Ericsson:
                        provider = new CProvider(pbxLink.Guid, m_ctiDecoderCSTAp3, pbxLink, m_domain);
                        break;
                }

                provider.m_SendAudit = 0;
                provider.m_RecvAudit = 0;
                provider.m_AuditLost = auditLost;
                // A duplicate Guid makes Add throw. The catch below logs it, and the event
                // handlers that follow are not subscribed.
                genericProvider.Add(pbxLink.Guid, provider);
                CLogger.Debug("TWS_CSTACGMonitorDLL.CGenericMonitor.InitOneProvider(provider,server) ", pbxLink.Guid, provider.m_szId);

                provider.ProviderEvent += new ProviderEventHandler(OnProviderEvent);
                provider.m_RestartEvent += new RestartEvent(Restart);
                provider.m_DisconnectedEvent += new DisconnectedEvent(Disconnected);
            }
            catch (Exception err)
            {
                ClTrace.WriteLine("TWS_CSTACGMonitorDLL.InitOneProvider", err.Message);
                ClTraceEvt.WriteEvt("TWS_CSTACGMonitorDLL.InitOneProvider", EventLogEntryType.Error, new object[] { err.Message, err.Source, err.StackTrace });
            }

            // Returns 1 whether or not the provider was added, since failures are only logged.
            return 1;
        }

        public override object InitializeLifetimeService()
        {
            // A null lease in .NET remoting keeps the remoted object alive indefinitely instead of
            // letting its lease expire.
            return null;
        }

        public override bool Start(bool RestoreMonitor, string pbxLinkGuid = "")
        {
            ClTrace.WriteLine("TWS_CSTACGMonitorDLL.Start ", RestoreMonitor);
            CProvider provider;

            bool bIntercomAuto = false;
            try
            {
                // The pbxLinkGuid argument is not forwarded; the base start always receives an
                // empty string.
                base.Start(RestoreMonitor, "");

                foreach (CGenericProvider item in genericProvider.Values)
                {
                    provider = (CProvider)item;
                    // Providers with m_maxDevices of zero get no association request and cannot
                    // set the intercom flag.
                    if (provider.m_maxDevices != 0)
                    {
                        if (provider.m_pbxType == EPbxType.EPbxType_Aastra)
                        {
                            // The shared event is reset before each request, so the wait only ends
                            // on a signal given after this send. The WaitOne result is ignored, so
                            // a timeout just moves on to the next provider after ten seconds.
                            m_evtProviderStarted.Reset();
                            SendACSEA800CSTAp3(item.m_Id);
                            m_evtProviderStarted.WaitOne(10000);
                        }
                        else if (provider.m_pbxType == EPbxType.EPbxType_Panasonic)
                        {
                            m_evtProviderStarted.Reset();
                            SendACSEPANASONICCSTAp3(item.m_Id);
                            m_evtProviderStarted.WaitOne(10000);
                        }
                        else if (provider.m_pbxType == EPbxType.EPbxType_Alcatel4400)
                        {
                            m_evtProviderStarted.Reset();
                            SendACSEALCATEL4400(item.m_Id);
                            m_evtProviderStarted.WaitOne(10000);
                        }
                        else if (provider.m_pbxType == EPbxType.EPbxType_Alcatelo)
                        {
                            m_evtProviderStarted.Reset();
                            SendACSEALCATELOXO(item.m_Id);
                        }
                        else if (provider.m_pbxType == EPbxType.EPbxType_Siemens)
                        {
                            m_evtProviderStarted.Reset();
                            SendACSESIEMENSCSTAp3(item.m_Id);
                            m_evtProviderStarted.WaitOne(10000);
                        }
                        else if (provider.m_pbxType == EPbxType.EPbxType_Intercom)
                        {
                            // Intercom providers send no request; they only turn on the intercom
                            // auto-start further down.
                            bIntercomAuto = true;
                        }
                    }
                }

                startCallLogThread();
                startSpeakerUpdateThread();

                ClTrace.WriteLine("TWS_CSTACGMonitorDLL.StartAuditThread()");
                StartAuditThread();

                // Restore runs only when restore is requested, auto-start-all is off and
                // m_restoreMonitoredDevice is on. It first waits ten seconds, then passes false so
                // OnAutoStartDevicesChanged does not return early while the status is still
                // Starting.
                if (RestoreMonitor && !m_autoStartAllDevices && m_restoreMonitoredDevice)
                {
                    Thread.Sleep(10000);
                    RestoreMonitoredDevice();
                    OnAutoStartDevicesChanged(false);
                }

                if (m_autoStartIntercomGroup)
                {
                    if (bIntercomAuto) AutoStartDevicesForIntercomGroup(); 
                }

                if (m_autoStartAllDevices)
                {
                    AutoStartAllDevices("");
                }

                StartReconnectThread();
                StartVirtualSipRegisterThread(true);
                StartWatchDogCallThread();

                // Status becomes Started only when every step above succeeds. After an exception,
                // the status is left unchanged, yet the method still returns true.
                m_Status = EServerStatus.Started;
            }
            catch (Exception err)
            {
                ClTrace.WriteLine("TWS_CSTACGMonitorDLL.Start", err.Message);
                ClTraceEvt.WriteEvt("TWS_CSTACGMonitorDLL.Start", EventLogEntryType.Error, new object[] { err.Message, err.Source });
            }
            return true;
        }

        public bool StartOneProvider(string id)
        {
            ClTrace.WriteLine("TWS_CSTACGMonitorDLL.StartOneProvider ", id);
            CProvider provider;
            bool bIntercomAuto = false;

            try
            {
                provider = (CProvider)genericProvider[id];
                base.StartOneProvider(provider);

                // Returns before sending any request and before either auto-start step when the
                // provider allows zero devices.
                if (provider.m_maxDevices == 0) return true;

                if (provider.m_pbxType == EPbxType.EPbxType_Aastra)
                {
                    m_evtProviderStarted.Reset();
                    SendACSEA800CSTAp3(provider.m_Id);
                    m_evtProviderStarted.WaitOne(10000);
                }
                else if (provider.m_pbxType == EPbxType.EPbxType_Panasonic)
                {
                    m_evtProviderStarted.Reset();
                    SendACSEPANASONICCSTAp3(provider.m_Id);
                    m_evtProviderStarted.WaitOne(10000);
                }
                else if (provider.m_pbxType == EPbxType.EPbxType_Alcatel4400)
                {
                    m_evtProviderStarted.Reset();
                    SendACSEALCATEL4400(provider.m_Id);
                    m_evtProviderStarted.WaitOne(10000);
                }
                else if (provider.m_pbxType == EPbxType.EPbxType_Alcatelo)
                {
                    m_evtProviderStarted.Reset();
                    SendACSEALCATELOXO(provider.m_Id);
                    m_evtProviderStarted.WaitOne(10000);
                }
                else if (provider.m_pbxType == EPbxType.EPbxType_Siemens)
                {
                    m_evtProviderStarted.Reset();
                    SendACSESIEMENSCSTAp3(provider.m_Id);
                    m_evtProviderStarted.WaitOne(10000);
                }
                else if (provider.m_pbxType == EPbxType.EPbxType_Intercom)
                {
                    bIntercomAuto = true;
                }

                // Unlike Start, this path has no restore step; only the intercom and
                // auto-start-all options apply.
                if (m_autoStartIntercomGroup)
                {
                    if (bIntercomAuto)
                        AutoStartDevicesForIntercomGroup();
                }

                if (m_autoStartAllDevices)
                {
                    AutoStartAllDevices("");
                }
            }
            catch (Exception err)
            {
                ClTrace.WriteLine("TWS_CSTACGMonitorDLL.Start", err.Message);
                ClTraceEvt.WriteEvt("TWS_CSTACGMonitorDLL.Start", EventLogEntryType.Error, new object[] { err.Message, err.Source });
            }
            // Returns true even when the lookup or start failed, since errors are only logged.
            return true;
        }

        public void StopOneProvider(string id)
        {
            ClTrace.WriteLine("TWS_CSTACGMonitorDLL.StopOneProvider ", id);
            try
            {
                // Disconnected runs before Shutdown, so disconnection handling happens while the
                // provider is still up. If Disconnected throws, Shutdown is skipped.
                Disconnected(id);
                ((CProvider)genericProvider[id]).Shutdown();
            }
            catch (Exception err)
            {
                ClTrace.WriteLine("TWS_CSTACGMonitorDLL.Start", err.Message);
                ClTraceEvt.WriteEvt("TWS_CSTACGMonitorDLL.Start", EventLogEntryType.Error, new object[] { err.Message, err.Source });
            }
        }

        public void RemoveOneProvider(string id)
        {
            ClTrace.WriteLine("TWS_CSTACGMonitorDLL.RemoveOneProvider ", id);
            try
            {
                // StopOneProvider swallows its own errors, so the entry is removed from the table
                // even when shutdown failed. Removing an unknown id does nothing.
                StopOneProvider(id);
                genericProvider.Remove(id);
            }
            catch (Exception err)
            {
                ClTrace.WriteLine("TWS_CSTACGMonitorDLL.Start", err.Message);
                ClTraceEvt.WriteEvt("TWS_CSTACGMonitorDLL.Start", EventLogEntryType.Error, new object[] { err.Message, err.Source });
            }
        }

        public void AddOneProvider(CDomain domain, CPbxLink pbxLink)
        {
            ClTrace.WriteLine("TWS_CSTACGMonitorDLL.AddOneProvider ", pbxLink.Guid);
            try
            {
                // InitOneProvider catches its own errors and returns 1, so StartOneProvider runs
                // even when the provider was not added to the table.
                InitOneProvider(domain, pbxLink);
                StartOneProvider(pbxLink.Guid);
            }
            catch (Exception err)
            {
                ClTrace.WriteLine("TWS_CSTACGMonitorDLL.Start", err.Message);
                ClTraceEvt.WriteEvt("TWS_CSTACGMonitorDLL.Start", EventLogEntryType.Error, new object[] { err.Message, err.Source });
            }
        }


        /// <summary>
        /// Called through each provider's m_RestartEvent. It clears the provider's m_restarter,
        /// resends the association request for its type, marks the monitor Started and then raises
        /// this monitor's own m_RestartEvent with the same id.
        /// </summary>
        public void Restart(string id)
        {
            ClTrace.WriteLine("TWS_CSTACGMonitorDLL.RestartProvider ", id);
            // A secondary monitor first waits up to ten seconds for m_evtMonitorStarted before
            // restarting the provider.
            if (m_monitorType == EMonitorType.EMonitorType_Secondary)
            {
                ClTrace.WriteLine("TWS_CSTACGMonitorDLL.RestartProvider  A faire pour BackUp : Attente evt");
                m_evtMonitorStarted.WaitOne(10000);
                ClTrace.WriteLine("TWS_CSTACGMonitorDLL.RestartProvider  A faire pour BackUp : Evt sur");
            }
            CProvider provider = (CProvider)genericProvider[id];
            if (provider != null)
            {
                if (provider.m_restarter != null)
                {
                    provider.m_restarter = null;
                }
            }
            if (provider.m_pbxType == EPbxType.EPbxType_Aastra)
            {
                m_evtProviderStarted.Reset();
                SendACSEA800CSTAp3(provider.m_Id);
                m_evtProviderStarted.WaitOne(10000);
            }
            else if (provider.m_pbxType == EPbxType.EPbxType_Panasonic)
            {
                m_evtProviderStarted.Reset();
                SendACSEPANASONICCSTAp3(provider.m_Id);
                m_evtProviderStarted.WaitOne(10000);
            }
            else if (provider.m_pbxType == EPbxType.EPbxType_Alcatel4400)
            {
                m_evtProviderStarted.Reset();
                SendACSEALCATEL4400(provider.m_Id);
                m_evtProviderStarted.WaitOne(10000);
            }
            else if (provider.m_pbxType == EPbxType.EPbxType_Alcatelo)
            {
                m_evtProviderStarted.Reset(); 
                SendACSEALCATELOXO(provider.m_Id);
                m_evtProviderStarted.WaitOne(10000);
            }
            else if (provider.m_pbxType == EPbxType.EPbxType_Siemens)
            {
                m_evtProviderStarted.Reset();
                SendACSESIEMENSCSTAp3(provider.m_Id);
                m_evtProviderStarted.WaitOne(10000);
                // The Siemens branch adds an extra 500 ms after the wait.
                Thread.Sleep(500);
            }
            else if (provider.m_pbxType == EPbxType.EPbxType_Sip)
            {
                // For SIP providers, nothing is sent and the event is not reset; the method only
                // waits for a signal already pending or arriving within ten seconds.
                m_evtProviderStarted.WaitOne(10000);
            }
            // Set for every provider type, including types that got no request or wait, such as
            // intercom.
            m_Status = EServerStatus.Started;

            // Subscribers of this monitor's restart event are notified only after the status has
            // been set to Started.
            if (m_RestartEvent != null)
                m_RestartEvent(id);
        }
    }
}
