/*
 * Binds a domain's PBX links to providers, starts SIP and softphone devices for the domain's
 * users, tracks pending requests by invoke id, and routes decoded CSTA events and responses to the
 * device found by its number. Init must run first: it builds the per-monitor provider table
 * (genericProvider) and the static sipIPProviders map shared by all monitors, and wires each
 * provider's events to ReceiveAlarm, Restart and Disconnected. Start then runs the virtual SIP
 * register thread, the unsupervised softphones and the PJSIP accounts. Provider events enter
 * through ReceiveAlarm. Response PDUs update device state and then signal the request entry that
 * waitResponseEvent blocks on. GetMyProvider attaches each device to one provider from the table.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Threading;
using System.Diagnostics;
using ProvidersConstant;
using Telvirex.TWS.Server.SIP;
using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;
using CSTAp3XMLEd3;
using CSTAp3XMLEd3.PDUS;
using TWS_Logger;
using TWS_Constants;
using Telvirex.TWS.GenericClass;
using CSTAp3XMLEd3.Ed3;
using System.Linq;
using TWS_Context;

namespace Telvirex.TWS.Server.SIP
{
    public partial class CMonitor : CGenericMonitor, IMonitor
    {
        private ExtendedXerDecoder cstap3Xmldec = null;

        /// <summary>
        /// Starts the virtual SIP device for a known number once, holding the monitor lock that
        /// ReceiveAlarm and WebUnRegisterVirtualSip also take. A repeat call for a number already
        /// in virtualSipDevice only logs. An unknown number also only logs and still returns
        /// NoError. Only an exception gives Error. szApp appears only in traces.
        /// </summary>
        public EError WebRegisterVirtualSip(string szApp, string szDevice)
        {
            lock (this)
            {
                try
                {
                    ClTrace.WriteLine("({0})->WebRegisterVirtualSip({1}-{2})", m_domain.Name, szApp, szDevice);
                    Device device = Devices[szDevice] as Device;
                    if (device != null)
                    {
                        if (!virtualSipDevice.Contains(szDevice))
                        {
                            device.StartVirtualSipDevice(device);
                            // Pauses half a second after the start while still holding the monitor
                            // lock, so ReceiveAlarm and the other locked web calls wait for it as
                            // well.
                            Thread.Sleep(500);
                            // The number is recorded whatever StartVirtualSipDevice returned,
                            // unlike AutoStartSIPMonitor, which records it only on success.
                            virtualSipDevice.Add(szDevice);
                        }
                        else
                        {
                            CLogger.Debug("Device in virtalSipList {0}->({1}-{2})", m_domain.Name, szApp, szDevice);
                        }
                    }
                    else
                    {
                        CLogger.Debug("Device not in list {0}->({1}-{2})", m_domain.Name, szApp, szDevice);
                    }
                }
                catch (Exception ex)
                {
                    writeException(ex, "WebRegisterVirtualSip()");
                    return EError.Error;
                }
            }
            return EError.NoError;
        }

        /// <summary>
        /// Removes the number from virtualSipDevice before stopping the device, so a later
        /// WebRegisterVirtualSip starts it again. An unknown number is still taken off the list,
        /// and the null-conditional call skips the stop. It returns NoError in both cases, and
        /// Error only on an exception.
        /// </summary>
        public EError WebUnRegisterVirtualSip(string szApp, string szDevice)
        {
            lock (this)
            {
                try
                {
                    ClTrace.WriteLine("CGenericMonitor({0})->WebUnRegisterVirtualSip({1}-{2})", m_domain.Name, szApp, szDevice);
                    if (virtualSipDevice != null && virtualSipDevice.Contains(szDevice))
                    {
                        virtualSipDevice.Remove(szDevice);
                    }
                    Device device = Devices[szDevice] as Device;
                    device?.StopVirtualSipDevice(device);
                }
                catch (Exception ex)
                {
                    writeException(ex, "WebUnRegisterVirtualSip()");
                    return EError.Error;
                }
            }
            return EError.NoError;
        }

        /// <summary>
        /// Loads the domain's users and starts a virtual SIP device for each unsupervised softphone
        /// whose number is not yet in virtualSipDevice. With userGuid empty, every matching user is
        /// handled. With a guid, other users are skipped and the method returns true once that user
        /// has been processed, and also returns true when no user matches. Any exception returns
        /// false, and users started before it stay started.
        /// </summary>
        public bool AutoStartSIPMonitor(string userGuid = "")
        {
            CLogger.Info("");
            try
            {
                // Only the first device of each user is tested, and it must be a DT_SOFTIP device
                // on PROTOCOL_EXTERN_SERCTI for the user to be picked.
                var users = TWS_Context.CContext.Database
                    .Queryable<TWS_Database.CContact>()
                    .Where(c => c.IsUser && c.DomainGuid == this.m_domain.Guid &&
                                c.Devices != null && c.Devices[0].Type == EServiceDeviceType.DT_SOFTIP &&
                                c.Devices[0].Protocole == EProtocol.PROTOCOL_EXTERN_SERCTI)
                    .ToList();

                foreach (var user in users)
                {
                    if (!String.IsNullOrEmpty(userGuid) && user.Guid != userGuid)
                        continue;

                    TWS_Database.CDevice dbDevice = user.Devices[0];

                    // Only softphones flagged IsSoftphoneNotSupervised get a virtual SIP device;
                    // other users pass straight to the guid check below.
                    if (dbDevice != null && dbDevice.IsSoftphoneNotSupervised)
                    {
                        if (!virtualSipDevice.Contains(dbDevice.Number))
                        {
                            // A number without a device gets a new DT_HARDIP device, with a fresh
                            // generic application bound to this monitor and its event provider. An
                            // existing device reloads its properties before the start. Shutdown
                            // later stops only DT_HARDIP devices.
                            Device device = Devices[dbDevice.Number] as Device;

                            if (device == null)
                            {
                                CGenericApplication appGeneric = new CGenericApplication(this, m_genericEventProvider);
                                device = Devices.createDevice(dbDevice.Number, m_domain, EServiceDeviceType.DT_HARDIP, ref appGeneric) as Device;
                            }
                            else
                            {
                                device.getMyProperties();
                            }
                            bool status = device.StartVirtualSipDevice(device);
                            // Half-second pause after each start, so N softphones take at least
                            // N/2 seconds. For example, 6 softphones take at least 3 s.
                            Thread.Sleep(500);

                            // The number is recorded only when the start succeeded, so a failed
                            // softphone is tried again on the next call.
                            if (status)
                            {
                                virtualSipDevice.Add(dbDevice.Number);
                            }
                        }
                    }

                    if (!String.IsNullOrEmpty(userGuid) && user.Guid == userGuid)
                        return true;
                }
            }
            catch (Exception ex)
            {
                writeException(ex, "start");
                return false;
            }
            return true;
        }

        /// <summary>The domain's users' devices on the server's SIP stack (protocol PJSIP): each gets its device, bound to its SIP
        /// provider, and a PJSIP account of the monitor, registered, whose calls come back as CSTA events through that provider.</summary>
        private void StartPJSIPMonitor()
        {
            // Same user filter as AutoStartSIPMonitor without the softphone test. Here every
            // device of a user with protocol PJSIP is set up, not only the first device.
            var users = CContext.Database.Queryable<TWS_Database.CContact>()
                .Where(c => c.IsUser && c.DomainGuid == this.m_domain.Guid && c.Devices != null).ToList();
            foreach (var user in users)
            {
                foreach (TWS_Database.CDevice dbDevice in user.Devices.Where(d => d != null && d.Protocole == EProtocol.PJSIP))
                {
                    CGenericApplication appGeneric = new CGenericApplication(this, m_genericEventProvider);
                    Device device = Devices.createDevice(user, dbDevice, m_domain, ref appGeneric) as Device;
                    // The account is named and authenticated by the device number. Proxy and
                    // password come from the device's SipConfiguration, and the null-conditional
                    // passes null when it is absent. The password is passed through CHelps.Uncrypt
                    // before use.
                    device.initAccount = new PlugIn.InitAccount
                    {
                        AccountId = dbDevice.Number,
                        userGuid = user.Guid,
                        UserName = dbDevice.Number,
                        Proxy = dbDevice.SipConfiguration?.Proxy,
                        Password = CHelps.Uncrypt(dbDevice.SipConfiguration?.Password),
                    };
                    // The account is initialised with this device's CProvider first, so that calls
                    // on it come back through that provider. The register request that follows
                    // names the same AccountId.
                    PJSIPService.Instance.OnInitAccountForMonitorService(device.initAccount, device.m_provider as CProvider);
                    PJSIPService.Instance.OnRegister(null, new PlugIn.Register { AccountId = dbDevice.Number });
                }
            }
        }

        /// <summary>
        /// Looks for a device owned by the user and stops its virtual SIP device. It removes the
        /// number from virtualSipDevice and, unless update is set, from Devices. Because of the
        /// break, at most one device per call is stopped. With update, it then waits 2 s and reruns
        /// AutoStartSIPMonitor for that user, so the softphone is restarted from the current
        /// database rows.
        /// </summary>
        public EError StopUserSIPMonitor(string szUserGuid, bool update = false)
        {
            EError res = EError.NoError;
            try
            {
                ClTrace.WriteLine("StopUserSIPMonitor({0})", szUserGuid);
                lock (this.Devices)
                {
                    // Walks from the end so that removing the entry at index i cannot shift
                    // entries not yet visited.
                    for (int i = this.Devices.Count - 1; i >= 0; i--)
                    {
                        Device device = this.Devices.GetByIndex(i) as Device;
                        if (device.m_UserGuid == szUserGuid)
                        {
                            device.StopVirtualSipDevice(device);
                            if (!update)
                            {
                                this.Devices.Remove(device.m_Device);
                            }
                            virtualSipDevice.Remove(device.m_Device);
                            break;
                        }
                    }

                    if (update)
                    {
                        // The pause and the restart run while Devices is still locked, so other
                        // code locking Devices waits at least 2 s.
                        Thread.Sleep(2000);
                        AutoStartSIPMonitor(szUserGuid);
                    }
                }
            }
            catch (Exception ex)
            {
                writeException(ex, "StopUserSIPMonitor()");
                return EError.Error;
            }
            return res;
        }

        #region constructor/init/shutdown************************

        //Constructeur
        public CMonitor(EMonitorType monitorType) : base(monitorType)
        {
            // Each monitor has its own device list and request maps. The two static provider maps
            // are shared by all monitors and are created only if they do not exist yet.
            this.Devices = new CDeviceList();
            this.astRequests = new ConcurrentDictionary<long, CRequestQueue>();
            this.astResponses = new ConcurrentDictionary<long, CRequestQueue>();
            if (sipIPProviders == null)
            {
                sipIPProviders = new ConcurrentDictionary<string, CSIPProvider>();
            }
            if (sipMonitorProviders == null)
            {
                sipMonitorProviders = new ConcurrentDictionary<string, CSIPProvider>();
            }
        }

        /// <summary>
        /// Stores the domain and runs the base init. For each PBX link it then builds a CProvider
        /// and shares one CSIPProvider per trimmed PbxDomain across all monitors. It returns the
        /// number of links: 0 when there are none, and 0 when the outer block throws. A link whose
        /// setup throws is logged and left out of genericProvider but is still counted in the
        /// return value. Example: links with PbxDomain "x " and "x" both trim to "x", so the second
        /// link reuses the CSIPProvider made for the first.
        /// </summary>
        public int Init(ref CGenericEventProvider genericEventProvider, TWS_Database.CDomain domain, TWS_Database.CPbxLink[] pbxLinks)
        {
            m_domain = domain;
            CLogger.Info("({0} - {1})", m_domain.Guid, m_domain.Name);
            try
            {
                base.Init(ref genericEventProvider, m_domain);
                m_ProviderLength = pbxLinks != null ? pbxLinks.Length : 0;

                // Récupération de toutes les adresse domain IP pour passerelles
                if (m_ProviderLength > 0)
                {
                    genericProvider = new Hashtable();
                    CProvider provider = null;
                    CSIPProvider ipSipProvider = null;
                    // Inside this branch the length is at least one, so Ready is set here.
                    m_Status = ((pbxLinks.Length == 0) ? EServerStatus.Inhibited : EServerStatus.Ready);

                    for (int i = 0; i < pbxLinks.Length; i++)
                    {
                        try
                        {
                            CLogger.Info("id: {0} - IP: {1} - Port: {2} - Event from {3} - Audit: {4}", pbxLinks[i].Guid, pbxLinks[i].Ip, pbxLinks[i].Port, pbxLinks[i].PbxDomain, m_AuditTimer);
                            // The lock makes the check and the add on the static map one step, so
                            // two monitors initialising the same PbxDomain at once do not create
                            // two CSIPProviders.
                            lock (sipIPProviders)
                            {
                                // A link without PbxDomain is keyed by its own Guid, so it gets a
                                // CSIPProvider of its own. The caller's link object is changed in
                                // place.
                                if (pbxLinks[i].PbxDomain == null)
                                {
                                    pbxLinks[i].PbxDomain = pbxLinks[i].Guid;
                                }
                                if (!sipIPProviders.ContainsKey(pbxLinks[i].PbxDomain.Trim()))
                                {
                                    ipSipProvider = new CSIPProvider(pbxLinks[i].Guid, pbxLinks[i]);
                                    sipIPProviders.TryAdd(pbxLinks[i].PbxDomain.Trim(), ipSipProvider);
                                }
                                else
                                {
                                    ipSipProvider = sipIPProviders[pbxLinks[i].PbxDomain.Trim()];
                                }
                                provider = new CProvider(pbxLinks[i].Guid, pbxLinks[i], m_domain);
                                if (provider != null)
                                {
                                    // Resets the audit counters of the new provider and gives it
                                    // this monitor's auditLost setting.
                                    provider.m_SendAudit = 0;
                                    provider.m_RecvAudit = 0;
                                    provider.m_AuditLost = auditLost;

                                    // ProviderEvent feeds ReceiveAlarm, which decodes the
                                    // provider's events. Restart and disconnection are reported to
                                    // this monitor's Restart and Disconnected handlers.
                                    provider.ProviderEvent += new ProviderEventHandler(ReceiveAlarm);
                                    provider.m_RestartEvent += new RestartEvent(Restart);
                                    provider.m_DisconnectedEvent += new DisconnectedEvent(Disconnected);

                                    provider.m_sipProvider = ipSipProvider;
                                    // The CSIPProvider keeps its CProviders keyed by domain Guid,
                                    // and each provider keeps a back reference in m_sipProvider.
                                    ipSipProvider.providers.TryAdd(provider.m_domain.Guid, provider);
                                }
                            }
                            if (provider != null)
                            {
                                // The table is keyed by link Guid. GetMyProvider later indexes it
                                // with the m_Id returned by the lookup methods.
                                genericProvider.Add(pbxLinks[i].Guid, provider);
                            }
                        }
                        catch (Exception ex0)
                        {
                            CLogger.Error(ex0, true);
                        }
                    }
                }
                else
                {
                    return m_ProviderLength;
                }
            }
            catch (Exception ex1)
            {
                CLogger.Error(ex1, true);
                return 0;
            }
            return m_ProviderLength;
        }

        /// <summary>
        /// Runs in a fixed order: the virtual SIP register thread first, then the unsupervised
        /// softphones, then the PJSIP accounts. The status becomes Running only when Init put at
        /// least one provider in the table, and Inhibited otherwise. RestoreMonitor is only logged.
        /// Any exception returns false, and the steps already done stay in effect.
        /// </summary>
        public override bool Start(bool RestoreMonitor, string pbxLinkGuid = "")
        {
            CLogger.Info("(restore: {0})", RestoreMonitor);
            try
            {
                base.StartVirtualSipRegisterThread(false);
                AutoStartSIPMonitor();
                StartPJSIPMonitor();
                m_Status = ((genericProvider.Count > 0) ? EServerStatus.Running : EServerStatus.Inhibited);
            }
            catch (Exception ex)
            {
                writeException(ex, "start");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null for an unknown number, and also for an entry that is not a Device, because
        /// of the as cast.
        /// </summary>
        public Device GetDevice(string szDevice)
        {
            return Devices[szDevice] as Device;
        }

        /// <summary>
        /// Under the Devices sync root, each DT_HARDIP device is marked MONITOR_DISABLED. Those
        /// whose last error was DEVICE_ALREADY_MONITORED have their virtual SIP device stopped
        /// first. Other device types are left unchanged, and virtualSipDevice is not emptied. The
        /// status becomes Disconnected in the finally block, even when the loop throws.
        /// </summary>
        public void Shutdown()
        {
            ClTrace.WriteLine("CMonitor->Shutdown()");
            try
            {
                lock (Devices.SyncRoot)
                {
                    foreach (DictionaryEntry deviceEntry in Devices)
                    {
                        if (((Device)deviceEntry.Value).m_DeviceType == EServiceDeviceType.DT_HARDIP)
                        {
                            if (((Device)deviceEntry.Value).m_LastError == EServerError.DEVICE_ALREADY_MONITORED)
                            {
                                ((Device)deviceEntry.Value).StopVirtualSipDevice((Device)deviceEntry.Value);
                            }
                            ((Device)deviceEntry.Value).m_LastError = EServerError.MONITOR_DISABLED;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex, true);
            }
            finally
            {
                m_Status = EServerStatus.Disconnected;
            }
        }

        private void StartAuditThread()
        {
        }

        #endregion constructor/init/shutdown************************

        #region PBX CALLBACKS************************

        /// <summary>
        /// Logs each exception twice: once as is, and once in the error log with the source label
        /// and message.
        /// </summary>
        private void writeException(Exception ex, string source)
        {
            CLogger.Error(ex);
            CLogger.ErrorLog(String.Empty, ex, "Exception - {0} -> {1}", true, source, ex.Message);
        }

        /// <summary>
        /// Handler for ProviderEvent. It waits up to one second for the monitor lock shared with
        /// the web register calls. If the lock is not obtained, it logs this and decodes the event
        /// anyway without the lock. Only a lock actually taken is released in finally. Objects that
        /// are not an EventPDU are ignored. The event's device number selects the target device.
        /// </summary>
        private void ReceiveAlarm(object sender, ProviderEventArgs e)
        {
            bool monitored = Monitor.TryEnter(this, 1000);
            if (!monitored)
            {
                CLogger.Info("({0})->TryEnter: {1}", m_domain.Name, monitored);
            }
            try
            {
                if (e.objPDU is EventPDU)
                {
                    EventPDU pdu = e.objPDU as EventPDU;
                    DecodeCSTAp3Ed3XmlInvoke(e.Id, e.Device, ref pdu);
                }
            }
            catch (Exception ex)
            {
                writeException(ex, "decode");
            }
            finally
            {
                if (monitored)
                {
                    Monitor.Exit(this);
                }
            }
        }

        #endregion PBX CALLBACKS************************

        #region request-response************************

        /// <summary>
        /// Pending requests keyed by invoke id. Each entry holds the device, an event that
        /// waitResponseEvent waits on, an optional response, and the waitResponse flag that decides
        /// whether signalling also removes it.
        /// </summary>
        private ConcurrentDictionary<long, CRequestQueue> astRequests;
        private ConcurrentDictionary<long, CRequestQueue> astResponses;

        /// <summary>
        /// The first registration of an id wins; a second call with the same id keeps the existing
        /// entry. Without waitResponse, the entry is removed as soon as a response signals it.
        /// </summary>
        public override void addDeviceRequest(long requestId, CGenericDevice device)
        {
            CLogger.Info("({0})->addDeviceRequest()->Id {1} - Count: {2}",  m_domain.Name, requestId, astRequests.Count);
            if (!astRequests.ContainsKey(requestId))
            {
                CRequestQueue requestQueue = new CRequestQueue(requestId, device, null);
                astRequests.TryAdd(requestId, requestQueue);
            }
        }

        /// <summary>
        /// With waitResponse true, the entry stays after being signalled, so the waiter can still
        /// find it and read its response.
        /// </summary>
        public override void addDeviceRequest(long requestId, CGenericDevice device, bool waitResponse)
        {
            CLogger.Info("({0})->addDeviceRequest()->Id {1} - Count: {2}", m_domain.Name, requestId, astRequests.Count);
            if (!astRequests.ContainsKey(requestId))
            {
                CRequestQueue requestQueue = new CRequestQueue(requestId, device, null, waitResponse);
                astRequests.TryAdd(requestId, requestQueue);
            }
        }

        /// <summary>
        /// The argument must be a CRequestQueue; its own id becomes the key, and an id already
        /// present keeps the older entry.
        /// </summary>
        public override void addDeviceRequest(object _rq)
        {
            CRequestQueue rq = _rq as CRequestQueue;
            CLogger.Info("({0})->addDeviceRequest()->Id {1} - Count: {2}", m_domain.Name, rq.id, astRequests.Count);
            if (!astRequests.ContainsKey(rq.id))
            {
                astRequests.TryAdd(rq.id, rq);
            }
        }

        /// <summary>
        /// For a known id, sets the entry's event to wake the waiter. It then removes the entry
        /// unless waitResponse is set. An unknown id does nothing. DecodeCSTAp3Ed3XmlreturnResult
        /// calls this for every response it handles.
        /// </summary>
        public override void removeDeviceRequest(long requestId)
        {
            if (astRequests.ContainsKey(requestId))
            {
                CRequestQueue requestQueue = astRequests[requestId];
                if (requestQueue.evt != null)
                    requestQueue.evt.Set();

                if (!requestQueue.waitResponse)
                    astRequests.TryRemove(requestId, out requestQueue);
            }
        }

        /// <summary>
        /// Entries without waitResponse are removed and then signalled. Entries with waitResponse
        /// first get the response stored and are then signalled, so the woken waiter already sees
        /// the response. An unknown id does nothing.
        /// </summary>
        public void removeDeviceRequest(long requestId, object response)
        {
            if (astRequests.ContainsKey(requestId))
            {
                CRequestQueue requestQueue = astRequests[requestId];
                if (!requestQueue.waitResponse)
                {
                    astRequests.TryRemove(requestId, out requestQueue);
                }
                else
                {
                    requestQueue.response = response;
                }

                if (requestQueue.evt != null)
                    requestQueue.evt.Set();
            }
        }

        /// <summary>
        /// Returns the entry for the id, or null when none is registered.
        /// </summary>
        public CRequestQueue findDeviceRequest(long requestId)
        {
            CRequestQueue requestQueue = null;
            if (astRequests.ContainsKey(requestId))
            {
                requestQueue = astRequests[requestId];
            }
            return requestQueue;
        }

        public object findDeviceRequestObject(long requestId)
        {
            CRequestQueue requestQueue = null;
            if (astRequests.ContainsKey(requestId))
            {
                requestQueue = astRequests[requestId] as CRequestQueue;
            }
            return requestQueue;
        }
        /// <summary>
        /// Blocks the caller for up to 5000 ms on the entry's event. It returns NoError when
        /// signalled, ProviderResponseTimeout on expiry, and Error on an exception. An entry
        /// without waitResponse is removed when signalled, so a wait that begins after its response
        /// finds no key and reports ProviderResponseTimeout at once. The entry is not removed here.
        /// </summary>
        public override EError waitResponseEvent(long requestId)
        {
            EError err = EError.NoError;
            try
            {
                CLogger.Info("({0})->waitResponseEvent()->Id {1}", m_domain.Name, requestId);
                if (astRequests.ContainsKey(requestId))
                {
                    CRequestQueue requestQueue = astRequests[requestId];
                    if (!requestQueue.evt.WaitOne(5000, false))
                    {
                        err = EError.ProviderResponseTimeout;
                    }
                    else
                    {
                        CLogger.Info("({0})->waitResponseEvent()->Return()->Id {1}", m_domain.Name, requestId);
                    }
                }
                else
                {
                    CLogger.Info("({0})->waitResponseEvent()->providerResponseTimeout()->Id {1}", m_domain.Name, requestId);
                    err = EError.ProviderResponseTimeout;
                }
            }
            catch (Exception ex)
            {
                writeException(ex, "waitResponseEvent");
                err = EError.Error;
            }
            return err;
        }

        #endregion request-response************************

        #region decode************************

        /// <summary>
        /// Tests the event kinds one after another and returns the MonitorCrossRefID of the first
        /// matching kind. Kinds not listed give null.
        /// </summary>
        public string getCrossRefId(ref EventPDU m_pdu)
        {
            if (m_pdu.IsBackInServiceEvent())
            {
                return ((BackInServiceEvent)m_pdu.BackInServiceEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsServiceInitiatedEvent())
            {
                return ((ServiceInitiatedEvent)m_pdu.ServiceInitiatedEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsOriginatedEvent())
            {
                return ((OriginatedEvent)m_pdu.OriginatedEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsDeliveredEvent())
            {
                return ((DeliveredEvent)m_pdu.DeliveredEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsEstablishedEvent())
            {
                return ((EstablishedEvent)m_pdu.EstablishedEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsCallClearedEvent())
            {
                return ((CallClearedEvent)m_pdu.CallClearedEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsConnectionClearedEvent())
            {
                return ((ConnectionClearedEvent)m_pdu.ConnectionClearedEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsHeldEvent())
            {
                return ((HeldEvent)m_pdu.HeldEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsConferencedEvent())
            {
                return ((ConferencedEvent)m_pdu.ConferencedEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsDivertedEvent())
            {
                return ((DivertedEvent)m_pdu.DivertedEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsFailedEvent())
            {
                return ((FailedEvent)m_pdu.FailedEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsOfferedEvent())
            {
                return ((OfferedEvent)m_pdu.OfferedEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsOutOfServiceEvent())
            {
                return ((OutOfServiceEvent)m_pdu.OutOfServiceEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsQueuedEvent())
            {
                return ((QueuedEvent)m_pdu.QueuedEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsRetrievedEvent())
            {
                return ((RetrievedEvent)m_pdu.RetrievedEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsTransferedEvent())
            {
                return ((TransferedEvent)m_pdu.TransferedEvent).MonitorCrossRefID;
            }
            else if (m_pdu.IsForwardingEvent())
            {
                return ((ForwardingEvent)m_pdu.ForwardingEvent).MonitorCrossRefID;
            }

            return null;
        }

        /// <summary>
        /// Sends responses to DecodeCSTAp3Ed3XmlreturnResult with the invoke id and events to
        /// DecodeCSTAp3Ed3XmlEvent. A PDU that is neither returns null.
        /// </summary>
        public Device DecodeCSTAp3Ed3Xml(string providerId, string device, long invokeId, ref PDU m_pdu)
        {
            if (m_pdu.IsResponse())
            {
                ServiceResponsePDU m_response = (ServiceResponsePDU)m_pdu.Response;
                return DecodeCSTAp3Ed3XmlreturnResult(providerId, device, invokeId, ref m_response);
            }
            else if (m_pdu.IsEvent())
            {
                EventPDU m_event = (EventPDU)m_pdu.Event;
                return DecodeCSTAp3Ed3XmlEvent(providerId, device, ref m_event);
            }
            return null;
        }

        /// <summary>
        /// ReceiveAlarm uses this method. It looks up the device by number and hands it the event
        /// PDU. An unknown number returns null without logging. An exception in the handler is
        /// written to the event log with the domain name and stack, and the device found, if any,
        /// is still returned.
        /// </summary>
        public Device DecodeCSTAp3Ed3XmlInvoke(string providerId, string device, ref EventPDU m_pdu)
        {
            Device _device = null;

            try
            {
                _device = Devices[device] as Device;
                if (_device != null)
                {
                    if (_device != null)
                    {
                        _device.onCSTAp3Ed3XmlEventReportArgument(m_pdu);
                    }
                }
            }
            catch (Exception ex)
            {
                ClTraceEvt.WriteEvt("Exception({0}) : {1}\n{2}\n{3}", EventLogEntryType.Error, m_domain.Name, ex.Message, ex.Source, ex.StackTrace);
            }

            return _device;
        }

        /// <summary>
        /// Same steps as DecodeCSTAp3Ed3XmlInvoke; this one is reached through DecodeCSTAp3Ed3Xml
        /// for event PDUs.
        /// </summary>
        public Device DecodeCSTAp3Ed3XmlEvent(string providerId, string device, ref EventPDU m_pdu)
        {
            Device _device = null;

            try
            {
                _device = Devices[device] as Device;
                if (_device != null)
                {
                    if (_device != null)
                    {
                        _device.onCSTAp3Ed3XmlEventReportArgument(m_pdu);
                    }
                }
            }
            catch (Exception ex)
            {
                ClTraceEvt.WriteEvt("Exception({0}) : {1}\n{2}\n{3}", EventLogEntryType.Error, m_domain.Name, ex.Message, ex.Source, ex.StackTrace);
            }

            return _device;
        }

        /// <summary>
        /// Applies a response to device state. A monitor start response sets m_evtServiceCx. A
        /// monitor stop response clears the device's cross ref id. Set and get forwarding responses
        /// rebuild the device's forwarding info. The other kinds only look up the device. Every
        /// handled kind ends in removeDeviceRequest(invokeId), which wakes the waiter. If an
        /// exception is thrown before that point, the waiter is not woken and times out after 5 s.
        /// </summary>
        public Device DecodeCSTAp3Ed3XmlreturnResult(string providerId, string device, long invokeId, ref ServiceResponsePDU m_pdu)
        {
            Device _device = null;

            try
            {
                if (m_pdu.IsCSTAErrorCode())
                {
                    ErrorCode errorCode = m_pdu.CSTAErrorCode;
                    _device = Devices[device] as Device;
                    if (_device != null)
                    {
                    }
                }
                else if (m_pdu.IsMonitorStartResponse())
                {
                    MonitorStartResponse response = (MonitorStartResponse)m_pdu.MonitorStartResponse;
                    // The cross ref id is read as the printable value of the ASN.1 field.
                    String crossRefId = ((Asn1Type)((MonitorStartResponse)response).monitorCrossRefID()).PrintableValue;
                    _device = Devices[device] as Device;
                    if (_device != null)
                    {
                        if (_device.m_CrossId != null)
                        {
                            if (_device.m_CrossId != crossRefId)
                            {
                            }
                        }
                    }
                    // Set whether or not the device was found, so whoever waits on m_evtServiceCx
                    // is released by any monitor start response.
                    m_evtServiceCx.Set();
                }
                else if (m_pdu.IsMonitorStopResponse())
                {
                    MonitorStopResponse response = (MonitorStopResponse)m_pdu.MonitorStopResponse;
                    _device = Devices[device] as Device;
                    if (_device != null)
                    {
                        // Clearing the cross ref id marks the device as no longer monitored by
                        // this cross reference.
                        _device.m_CrossId = null;
                    }
                }
                else if (m_pdu.IsRequestSystemStatusResponse())
                {
                    RequestSystemStatusResponse response = (RequestSystemStatusResponse)m_pdu.RequestSystemStatusResponse;
                    _device = Devices[device] as Device;
                    if (_device != null)
                    {
                    }
                }
                else if (m_pdu.IsMakeCallResponse())
                {
                    MakeCallResponse response = (MakeCallResponse)m_pdu.MakeCallResponse;
                    _device = Devices[device] as Device;
                    if (_device != null)
                    {
                    }
                }
                else if (m_pdu.IsConsultationCallResponse())
                {
                }
                else if (m_pdu.IsSetForwardingResponse())
                {
                    // The set forwarding response is read through the same GetForwardingResponse
                    // shape, so both forwarding branches walk the same list layout.
                    GetForwardingResponse response = m_pdu.SetForwardingResponse;
                    _device = Devices[device] as Device;
                    // Built fresh for each response and stored on the device only if the device
                    // exists, so values missing from the response are dropped. Count is the full
                    // list length, but only items with ForwardStatus true fill a field. If a type
                    // occurs twice, the later item wins, and unknown types are ignored. Example:
                    // items (SCFW_ALL, active, "200") and (SCFW_DND, inactive, "300") give Count
                    // 2, Imm "200" and Busy unset.
                    TWS_Database.CForwardInfo forwardInfo = new TWS_Database.CForwardInfo();
                    if (_device != null)
                    {
                        int j = ((ForwardList)response.ForwardingList).Length;
                        forwardInfo.Count = ((ForwardList)response.ForwardingList).ForwardListItem_list.Count;
                        for (int i = 0; i < forwardInfo.Count; i++)
                        {
                            if (((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardStatus)
                            {
                                switch (((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardingType)
                                {
                                    case (long)ESCFW.SCFW_AAR:
                                        forwardInfo.NoAns = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_AALL_EXT:
                                        forwardInfo.NoAnsExt = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_AALL_INT:
                                        forwardInfo.NoAnsInt = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_DND:
                                        forwardInfo.Busy = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_DDNDI_EXT:
                                        forwardInfo.BusyExt = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_DDNDI_INT:
                                        forwardInfo.BusyInt = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_ALL:
                                        forwardInfo.Imm = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_ALL_EXT:
                                        forwardInfo.ImmExt = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_ALL_INT:
                                        forwardInfo.ImmInt = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    if (_device != null)
                    {
                        _device.m_forwardInfo = forwardInfo;
                    }
                }
                else if (m_pdu.IsGetForwardingResponse())
                {
                    GetForwardingResponse response = m_pdu.GetForwardingResponse;
                    _device = Devices[device] as Device;
                    // Same mapping as the set forwarding branch: one field per forwarding type,
                    // filled from active items only, replacing the device's previous forwarding
                    // info.
                    TWS_Database.CForwardInfo forwardInfo = new TWS_Database.CForwardInfo();
                    if (_device != null)
                    {
                        int j = ((ForwardList)response.ForwardingList).Length;
                        forwardInfo.Count = ((ForwardList)response.ForwardingList).ForwardListItem_list.Count;
                        for (int i = 0; i < forwardInfo.Count; i++)
                        {
                            if (((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardStatus)
                            {
                                switch (((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardingType)
                                {
                                    case (long)ESCFW.SCFW_AAR:
                                        forwardInfo.NoAns = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_AALL_EXT:
                                        forwardInfo.NoAnsExt = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_AALL_INT:
                                        forwardInfo.NoAnsInt = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_DND:
                                        forwardInfo.Busy = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_DDNDI_EXT:
                                        forwardInfo.BusyExt = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_DDNDI_INT:
                                        forwardInfo.BusyInt = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_ALL:
                                        forwardInfo.Imm = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_ALL_EXT:
                                        forwardInfo.ImmExt = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    case (long)ESCFW.SCFW_ALL_INT:
                                        forwardInfo.ImmInt = ((ForwardListItem)((ForwardList)response.ForwardingList).ForwardListItem_list[i]).ForwardDN.Number;
                                        break;

                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    if (_device != null)
                    {
                        _device.m_forwardInfo = forwardInfo;
                    }
                }
                // Reached after every response kind, including error codes and kinds with no
                // handling here, so the request is always signalled.
                removeDeviceRequest(invokeId);
            }
            catch (Exception ex)
            {
                ClTraceEvt.WriteEvt("Exception({0}) : {1}\n{2}\n{3}", EventLogEntryType.Error, m_domain.Name, ex.Message, ex.Source, ex.StackTrace);
            }

            return _device;
        }

        #endregion decode************************

        #region provider management************************

        /// <summary>
        /// With no protocol given, returns the id of the first provider whose type is
        /// PROTOCOL_EXTERN_SERCTI or PROTOCOL_EXTERN_CLIENTCTI; all other types are skipped. With a
        /// protocol name, returns the first provider whose type name equals it. Hashtable
        /// enumeration order is not insertion order, so "first" is whatever the table yields. Null
        /// when nothing matches.
        /// </summary>
        private string GetFreeProvider(string deviceProtocole = "")
        {
            string guid = null;
            if (genericProvider != null)
            {
                foreach (CGenericProvider genericProvider0 in genericProvider.Values)
                {
                    if (!String.IsNullOrEmpty(deviceProtocole) || (genericProvider0.m_ProtocolType != EProtocol.PROTOCOL_EXTERN_SERCTI && genericProvider0.m_ProtocolType != EProtocol.PROTOCOL_EXTERN_CLIENTCTI))
                    {
                        if (String.IsNullOrEmpty(deviceProtocole))
                        {
                            continue;
                        }
                        if (deviceProtocole != genericProvider0.m_ProtocolType.ToString())
                        {
                            continue;
                        }
                    }
                    guid = genericProvider0.m_Id;
                    break;
                }
            }
            return guid;
        }

        /// <summary>
        /// Finds a provider by the Guid of its PBX link, or returns null.
        /// </summary>
        private CGenericProvider GetProviderByGuid(string providerGuid)
        {
            CGenericProvider provider = null;
            if (genericProvider != null)
            {
                foreach (CGenericProvider genericProvider0 in genericProvider.Values)
                {
                    if (genericProvider0.m_pbxLink.Guid == providerGuid)
                    {
                        provider = genericProvider0;
                        break;
                    }
                }
            }
            return provider;
        }

        /// <summary>
        /// A provider matches when the ip equals its link Ip, remoteIp or endpoint address, and the
        /// port equals its link port, remotePort or endpoint port. The ip and the port are checked
        /// separately, so the ip can match one source while the port matches another. The first
        /// match in enumeration order wins, and none gives null.
        /// </summary>
        private string GetProviderByRef(string ip, int port)
        {
            string guid = null;
            if (genericProvider != null)
            {
                if (genericProvider.Values?.Count > 0)
                {
                    foreach (CGenericProvider genericProvider0 in genericProvider.Values)
                    {
                        if (genericProvider0 != null)
                        {
                            if ((genericProvider0.m_pbxLink?.Ip == ip || genericProvider0.remoteIp == ip || genericProvider0.endPoint.Address.ToString() == ip))
                            {
                                if (genericProvider0.m_pbxLink?.Port == port || genericProvider0.remotePort == port || genericProvider0.endPoint.Port == port)
                                {
                                    guid = genericProvider0.m_Id;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return guid;
        }

        /// <summary>
        /// A PROTOCOL_EXTERN_CLIENTCTI device takes the first CLIENTCTI provider. Any other device
        /// is matched by its SIP proxy host and port, and gets null without a SipConfiguration.
        /// Either way, a miss falls back to GetFreeProvider with no argument. If there is still no
        /// provider, the device gets DESTINATION_UNKNOWN and null is returned. Otherwise the device
        /// number is added to the provider, and the device takes the provider's PBX type, version
        /// and protocol subtype.
        /// </summary>
        public string GetMyProvider(IGenericDevice genericDevice, bool bInit)
        {
            Device device = genericDevice as Device;

            if (device.m_CDevice.Protocole == EProtocol.PROTOCOL_EXTERN_CLIENTCTI)
            {
                device.m_cpNumber = GetFreeProvider(EProtocol.PROTOCOL_EXTERN_CLIENTCTI.ToString());
            }
            else
            {
                device.m_cpNumber = device.m_CDevice.SipConfiguration == null ? null : GetProviderByRef(device.m_CDevice.SipConfiguration.Proxy, device.m_CDevice.SipConfiguration.ProxyPort);
            }
            
            device.m_cpNumber = device.m_cpNumber == null ? GetFreeProvider() : device.m_cpNumber;
            CLogger.Info("connection: {0}-{1}", device.m_Device, device.m_cpNumber);
            if (device.m_cpNumber == null)
            {
                device.m_LastError = EServerError.DESTINATION_UNKNOWN;
                return device.m_cpNumber;
            }
            (genericProvider[device.m_cpNumber] as CGenericProvider).AddDevice(device.m_Device);
            device.m_provider = (IGenericProvider)(genericProvider[device.m_cpNumber] as IProvider);
            device.m_pbxType = device.m_provider.m_pbxType;
            device.m_PbxVersion = device.m_provider.m_PbxVersion;
            device.m_ProtocolSubType = device.m_provider.m_ProtocolSubType;
            return device.m_cpNumber;
        }

        /// <summary>
        /// Shared by every monitor in the process. sipIPProviders maps a trimmed PbxDomain to its
        /// CSIPProvider. Both maps are created in the constructor of the first CMonitor.
        /// </summary>
        private static ConcurrentDictionary<string, CSIPProvider> sipIPProviders;
        private static ConcurrentDictionary<string, CSIPProvider> sipMonitorProviders;

        #endregion provider management************************
    }
}
