/*
 * Restores device monitoring for one domain and provides call-control and trace entry points that
 * work on the shared Devices list. RestoreMonitoredDevice_000 rebuilds Devices from a
 * binary-serialized file, drops entries that do not fit this domain or protocol set, and resets
 * each device's per-call state. It then starts an admin monitor on each remaining device.
 * RestoreMonitoredDevice and AutoStartAllDevices instead build the device list from contact
 * records in the database. Every start loop waits on m_evtServiceCx for up to two seconds after
 * each successful start, and returns early once m_Status becomes closing.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

using System.Threading;
using System.Diagnostics;

using System.IO;

using System.Runtime.Serialization.Formatters.Binary;

using TWS_Logger;

using Telvirex.TWS.GenericClass;

using TWS_Constants;

using TWS_Database;

namespace Telvirex.TWS.Server.CTI
{
    public partial class CMonitor : CGenericMonitor, IMonitor, IGenericMonitor
    {
        /// <summary>
        /// Restores Devices from the file at m_SerFileName, filters and resets the entries, then
        /// starts an admin monitor on each device that remains.
        /// </summary>
        public void RestoreMonitoredDevice_000()
        {
            string szFileName = m_SerFileName;

            Device theDevice;

            // isLastOut becomes true when the domain has at least one CSTA PBX link. It is used
            // only to drop generic fax devices from the restored list.
            bool isLastOut = false;

            if (TWS_Context.CContext.Controllers.Admin.GetPbxLinksByProtocol(m_domain.Guid, EProtocol.E_CSTA).Length > 0)
            {
                isLastOut = true;
            }

            TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(72422),
                szFileName, m_domain.Name);

            // When the file is missing, deserialization is skipped, and monitors are started on
            // whatever Devices already holds.
            if (System.IO.File.Exists(szFileName) == true)
            {
                System.IO.Stream theReadFileStream = new System.IO.FileStream(szFileName,
                FileMode.Open, FileAccess.Read);

                try
                {
                    TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(72508),
                        szFileName, m_domain.Name);


                    int nCount;

                    // Devices is replaced as a whole while the monitor is locked, so other code
                    // that locks this instance never sees a half-read list.
                    lock (this)
                    {
                        System.Runtime.Serialization.IFormatter theReadFormatter = new BinaryFormatter();

                        // The deserialized list replaces the previous Devices object outright. If
                        // Deserialize throws, the catch below runs and Devices keeps its earlier
                        // value.
                        Devices = (CDeviceList)theReadFormatter.Deserialize(theReadFileStream);

                        theReadFileStream.Close();
                    }
                    TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(72584),
                        szFileName, m_domain.Name);

                    TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(72658),
                        szFileName, m_domain.Name);

                    // The index runs backwards because Remove shrinks the list. For example, with
                    // Count 5, removing the entry at index 4 leaves indices 0 to 3 unchanged for
                    // the next steps.
                    for (nCount = Devices.Count - 1; nCount >= 0; nCount--)
                    {
                        theDevice = (Device)Devices.GetByIndex(nCount);

                        // getMyProperties below needs the device guid, so entries with a blank
                        // guid are removed before any lookup is tried.
                        if (string.IsNullOrWhiteSpace(theDevice.m_DeviceGuid))
                        {
                            Devices.Remove(theDevice.m_Device);
                            continue;
                        }
                        try
                        {
                            // Each restored device gets a fresh CGenericApplication bound to this
                            // monitor and its event provider, then reloads its properties by guid.
                            theDevice.m_genericApplication = new CGenericApplication(this, m_genericEventProvider);

                            theDevice.getMyProperties(theDevice.m_DeviceGuid);
                        }
                        catch(Exception ex)
                        {
                            // A device whose property load throws is removed. The catch has no
                            // continue, so the domain and type checks below still run on it.
                            Devices.Remove(theDevice.m_Device);

                            TraceException(ex, wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(72736));
                        }
                        
                        // Only devices whose domain guid matches this monitor's domain are kept.
                        if (theDevice.m_domainGuid != m_domain.Guid)
                        {
                            Devices.Remove(theDevice.m_Device);
                            continue;
                        }

                        if (theDevice.m_CDevice == null)
                        {
                            Devices.Remove(theDevice.m_Device);
                            continue;
                        }

                        // Only SIP and generic devices are kept. A generic fax device is also
                        // removed when the domain has a CSTA link, as set in isLastOut.
                        if (theDevice.m_ProtocolType != EProtocol.E_SIP && theDevice.m_ProtocolType != EProtocol.E_GENERIC)
                        {
                            Devices.Remove(theDevice.m_Device);
                            continue;
                        }
                        else
                        {
                            if (theDevice.m_ProtocolType == EProtocol.E_GENERIC)
                            {
                                if (theDevice.m_DeviceType == EServiceDeviceType.E_FAX)
                                {
                                    if (isLastOut == true)
                                    {
                                        Devices.Remove(theDevice.m_Device);
                                        continue;
                                    }
                                }
                            }
                        }
                        
                    }

                    TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(72784),
                        szFileName, m_domain.Name);

                    TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(72860),
                        szFileName, m_domain.Name);

                    // Survivors get empty delivered, held and intercom collections, new CSTA PDU
                    // objects and an OK last error. This way no connection state carries over from
                    // the file.
                    foreach (DictionaryEntry theDevEntry in Devices)
                    {
                        theDevice = (Device)theDevEntry.Value;

                        theDevice.m_Delivered = new List<CGenericConnection>();
                        theDevice.m_Held = new List<CGenericConnection>();
                        theDevice.m_Intercoms = new Hashtable();

                        theDevice.m_CSTAConnectionIDs = new Hashtable();

                        theDevice.m_cstap1pdu = new CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS();

                        theDevice.m_cstap2pdu = new CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS();

                        theDevice.m_cstap3pdu = new CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS();

                        theDevice.m_LastError = EServerError.E_OK;
                    }
                    TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(72938),
                        szFileName, m_domain.Name);
                }
                catch (Exception ex)
                {
                    // Restore errors are logged and swallowed, so the monitor-start step below
                    // still runs.
                    TWS_Logger.CLogger.Error(ex, true);

                    TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(73014),
                        ex.Message);
                }
                finally
                {
                    theReadFileStream.Close();
                }
            }
            try
            {
                // nComCount paces the starts. Each successful start raises it to 1, which triggers
                // a wait of up to 2000 ms on m_evtServiceCx and drops it back to 0. Failed starts
                // do not wait.
                int nComCount = 0;
                TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(73130),
                    szFileName, m_domain.Name);


                foreach (DictionaryEntry theDevEntry in Devices)
                {
                    Device theOtherDevice = (Device)theDevEntry.Value;
                    // When the service is closing, the method returns at once, without the final
                    // trace line.
                    if (m_Status == EServerStatus.E_CLOSING)
                    {
                        return;
                    }

                    if (StartAdminMonitor(theOtherDevice, "") == EError.EN_OK)
                    {
                        nComCount += 1;
                    };

                    if (nComCount >= 1)
                    {
                        m_evtServiceCx.WaitOne(2000, false);
                        nComCount--;
                    }
                }

                TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(73230),
                    szFileName, m_domain.Name);

            }
            catch (Exception ex)
            {
                TWS_Logger.CLogger.Error(ex, true);

                TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(73328),
                    ex.Message);
            }
        }

        public void haveComaptibleProvider(CPbxLink[] pbxLinks, EProtocol p)
        {

        }
        /// <summary>
        /// Starts CTI monitoring from database contacts rather than from the file. For each enabled
        /// user it monitors SIP devices, and also generic devices when softphone login is enabled
        /// on every SIP or CSTA link.
        /// </summary>
        public void RestoreMonitoredDevice()
        {          
            try { 
                EError lReturn;

                int nComCount = 0;

                TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(73444),
                    m_domain.Name);

                // Contacts are read for this domain. A null or empty result skips the user loop,
                // and only the closing trace is written.
                CContact[] aContact = TWS_Context.CContext.Controllers.Contacts.GetByDomain(m_domain.Guid, true);

                // for the moment we support only one PBX
                EPbxType pbxType = EPbxType.EPbxType_TAG_ALCATEL_OMEV6;
                // Only the first provider's PBX type is read. With no providers, the declared
                // default is kept.
                foreach (string key in base.genericProvider.Keys) {
                    pbxType = (base.genericProvider[key] as CProvider).m_pbxType;
                    break;
                }
                TWS_Logger.CLogger.Debug(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(73538), pbxType.ToString());

                if (aContact != null && aContact.Length > 0)
                {
                    foreach (CContact theUser in aContact)
                    {
                        if (m_Status == EServerStatus.E_CLOSING)
                        {
                            return;
                        }

                        if (theUser.UserInfos.Enabled == false) continue;

                        // hasImaUser is true when a phone queue in this domain has a device whose
                        // number equals the user's first device number.
                        bool hasImaUser = false;
                        if (theUser.Devices != null && theUser.Devices.Count > 0 && theUser.Devices[0] != null)
                        {
                            if (TWS_Context.CContext.Database.Queryable<CPhoneQueue>().Where(d => d.DomainGuid == m_domain.Guid && d.Device != null && d.Device.Number == theUser.Devices[0].Number).FirstOrDefault() != null)
                                hasImaUser = true;
                        }

                        var CSTAConsoleEnabled = CHelp.shouldStartThisUser(theUser.Guid, false);

                        // A user with no presences is skipped unless shouldStartThisUser allows a
                        // start without them.
                        if (theUser.Presences == null && !CSTAConsoleEnabled) continue;
                        if (theUser.Devices == null) continue;

                        CPresenceInfo presenceInfo = null;

                        if (theUser.Presences != null)
                        {
                            // Only the presence numbered 1 counts. A user needs either that
                            // presence or queue membership to be monitored.
                            presenceInfo = theUser.Presences.Where(d => d.Number == 1).FirstOrDefault();
                        }

                        if (presenceInfo == null && hasImaUser == false) continue;

                        // The link query runs again for every user, so link changes made during
                        // the loop are picked up.
                        var dbPbxLinks = TWS_Context.CContext.Database.Queryable<CPbxLink>().Where(d => d.DomainGuid == m_domain.Guid && ((EProtocol)d.Protocol == EProtocol.E_SIP || (EProtocol)d.Protocol == EProtocol.E_CSTA)).ToList();
                        bool loginSoftphoneEnabled = false;
                        if (dbPbxLinks != null && dbPbxLinks.Count > 0)
                        {
                            // The flag is true only when the list is non-empty and every link has
                            // LoginSoftPhoneEnabled. For example, links with true and true give
                            // true, links with true and false give false, and no links give false.
                            loginSoftphoneEnabled = dbPbxLinks.Any(link => link.LoginSoftPhoneEnabled) && !dbPbxLinks.Any(link => link.LoginSoftPhoneEnabled == false);
                        }

                        foreach (CDevice theOtherDevice in theUser.Devices)
                        {
                            if (theOtherDevice.Protocole == EProtocol.E_SIP || (theOtherDevice.Protocole == EProtocol.E_GENERIC && loginSoftphoneEnabled == true))
                            {
                                // Softphones marked as not supervised are never monitored, even
                                // when their protocol qualifies.
                                if (theOtherDevice.IsSoftphoneNotSupervised == true) continue;

                                lReturn = base.WebStartCTIMonitorUserOneDevice(theUser, theOtherDevice);
                                TWS_Logger.CLogger.Debug(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(73604), theUser.UserInfos?.Username ?? "", theOtherDevice.Number, lReturn.ToString());

                                if (lReturn == EError.EN_OK)
                                {
                                    nComCount++;
                                }

                                // Same pacing as in the file-based restore. After each successful
                                // start, two of the PBX types, including unknown, add a further
                                // fixed 1500 ms sleep.
                                if (nComCount >= 1)
                                {
                                    m_evtServiceCx.WaitOne(2000, false);
                                    nComCount--;
                                    if (pbxType == EPbxType.EPbxType_TAG_ALCATEL_CR1_V4 || pbxType == EPbxType.EPbxType_TAG_UNKNOWN)
                                        Thread.Sleep(1500);
                                }
                            }
                        }
                    }
                }

                TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(73718),
                    m_domain.Name);
            }
            catch (Exception ex)
            {
                TWS_Logger.CLogger.Error(ex, true);
                TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(73328),
                    ex.Message);
            }
        }


        public void SaveMonitoredDevice()
        {
            string szFileName = m_SerFileName;

        }

        /// <summary>
        /// Starts admin monitoring for every user in the domain whose first device is SIP. It
        /// reuses that device's entry in Devices or creates a new one. pbxLinkGuid is passed
        /// unchanged to StartAdminMonitor.
        /// </summary>
        public void AutoStartAllDevices(string pbxLinkGuid = "")
        {
            IGenericDevice theGenDevice;
            int nComCount = 0;

            // A monitor of the admin type returns without starting anything.
            if (EMonitorType.E_Admin_Monitor == m_monitorType) return;

            foreach (CContact theUser in TWS_Context.CContext.Database.Queryable<CContact>().Where(d => d.IsUser && d.DomainGuid == m_domain.Guid && d.Devices != null && d.Devices.Count > 0).ToArray())
            {
                var CSTAConsoleEnabled = CHelp.shouldStartThisUser(theUser.Guid, true);
                // A user is skipped when they have no presences and shouldStartThisUser, called
                // here with true, does not allow the start.
                if (theUser.Presences == null && !CSTAConsoleEnabled) continue;

                // Only the user's first device is considered. Any other devices of that user are
                // not started here.
                CDevice deviceFromArray = theUser.Devices[0];
                if (deviceFromArray != null && deviceFromArray.Protocole == EProtocol.E_SIP)
                {
                    // The lookup is by device number. A null result means the device is not yet in
                    // the list and must be created.
                    theGenDevice = (IGenericDevice)Devices[deviceFromArray.Number];

                    if (theGenDevice == null)
                    {
                        CGenericApplication appWinema = new CGenericApplication(this, m_genericEventProvider);
                        // The media protocol picks the device type. E_NONE creates a plain agent,
                        // and any other value creates an agent with video.
                        if(deviceFromArray.MediaProtocole == EMediaProtocol.E_NONE)
                            theGenDevice = Devices.createDevice(deviceFromArray.Number, m_domain, EServiceDeviceType.E_AGENT, ref appWinema); //user corresponding to extension found 
                        else
                            theGenDevice = Devices.createDevice(deviceFromArray.Number, m_domain, EServiceDeviceType.E_AGENT_WITH_VIDEO, ref appWinema); //user corresponding to extension found 
                    }
                    else
                    {
                        // An existing entry is kept, but its properties are reloaded before the
                        // monitor is started.
                        theGenDevice.getMyProperties();
                    }
                    if (StartAdminMonitor(theGenDevice, pbxLinkGuid) == EError.EN_OK)
                    {
                        nComCount += 1;
                    }

                    if (nComCount >= 1)
                    {
                        m_evtServiceCx.WaitOne(2000, false);
                        nComCount--;
                    }
                }
            }
        }

        public void TWS_StartPduTrace()
        {
            bPduTrace = true;

            m_pduDeviceToTrace = null;
        }
        /// <summary>
        /// Both null and an empty string leave m_pduDeviceToTrace null, the same result as the
        /// parameterless overload. Any other value names the single device to trace.
        /// </summary>
        public void TWS_StartPduTrace(string device)
        {
            bPduTrace = true;

            if(device != null && device == string.Empty)
            {
                m_pduDeviceToTrace = null;
            }
            else
            {
                m_pduDeviceToTrace = device;
            }
        }
        public void TWS_StopPduTrace()
        {
            bPduTrace = false;
        }

        public void TWS_StartRawPduTrace()
        {
            bRawPduTrace = true;
        }
        public void TWS_StopRawPduTrace()
        {
            bRawPduTrace = false;
        }

        public void StartSysLog(String Ip)
        {
            ClTrace.StartSysLog(Ip, wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(73814));
        }
        public void StopSysLog()
        {
            ClTrace.StopSysLog();
        }

        /// <summary>
        /// Returns true only when the extension is in Devices and its intercom table holds the
        /// given intercom device as a key.
        /// </summary>
        bool IsIntercomExist(string szIntercomDevice, string szExtensionDevice)
        {
            Device theDevice = (Device)Devices[szExtensionDevice];

            if (theDevice != null && theDevice.m_Intercoms.ContainsKey(szIntercomDevice))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The result is cast straight from the list lookup and may be null, which the other
        /// lookups in this class check for.
        /// </summary>
        public Device GetDevice(string szDevice)
        {
            return (Device)Devices[szDevice];
        }

        /// <summary>
        /// Returns 0 after handing the two numbers to a CCallback for a two-call transfer. Returns
        /// -1 when the device is not in Devices.
        /// </summary>
        public int Make2CallTransfer(string device, string num1, string num2)
        {
            Device d = (Device)Devices[device];
            CCallback b;

            if (d != null)
            {

                b = new CCallback(d, num1, num2);

                b.Make2CallTransfer();

                return 0;
            }

            return -1;
        }

        /// <summary>
        /// Places a call from device to szTo. A null or empty destination, or one longer than 20
        /// characters, returns EN_WRONG_CALL_ID; for example, a 21-digit number is rejected before
        /// any lookup.
        /// </summary>
        public override EError OpenMakeCall(string device, string szTo)
        {
            TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(73848), device);
            Device clsDev;

            if (String.IsNullOrEmpty(szTo))
                return EError.EN_WRONG_CALL_ID;

            if (szTo.Length > 20)
            {
                TWS_Logger.ClTrace.WriteLine(wt7OF71Ow5hnh6mdUK.I4R3e6uKdjL0Sk7TDQ.kHSvAkR9WQ(73910), device);
                return EError.EN_WRONG_CALL_ID;
            }

            clsDev = (Device)Devices[device];

            // A device already in the list dials directly, without a PBX-type check.
            if (clsDev != null)
            {
                clsDev.MakeCall(szTo);
            }
            else
            {
                CGenericApplication app = new CGenericApplication(this, m_genericEventProvider);

                // An unknown device is created with type E_NONE. Its PBX type then picks between
                // dialling directly and running a COpenCall over the device list.
                clsDev = (Device)Devices.createDevice(device, m_domain, EServiceDeviceType.E_NONE, ref app);

                switch (clsDev.m_pbxType)
                {
                    case EPbxType.EPbxType_TAG_UNKNOWN:
                    case EPbxType.EPbxType_TAG_ALCATEL_OMEV6:
                    case EPbxType.EPbxType_TAG_ALCATEL_OMEV6_1:
                    case EPbxType.EPbxType_TAG_ASTERISK:
                    case EPbxType.EPbxType_TAG_SWYXWARE:
                        clsDev.MakeCall(szTo);
                        break;

                    case EPbxType.EPbxType_TAG_ALCATEL_OMEV7:
                    case EPbxType.EPbxType_TAG_ALCATEL_OXE_R11:
                    case EPbxType.EPbxType_TAG_ALCATEL_OMEV10:
                    case EPbxType.EPbxType_TAG_AVAYA_CM:
                    case EPbxType.EPbxType_TAG_SAMSUNG:
                    case EPbxType.EPbxType_TAG_ALCATEL_CR1_V4:
                    case EPbxType.EPbxType_TAG_ALCATEL_OXE_R12:
                    case EPbxType.PBX_AASTRA:
                        // COpenCall receives the whole device list as well as the new device, and
                        // Start launches the call from there.
                        COpenCall clsOpenCall = new COpenCall(Devices, (Device)clsDev, szTo);
                        clsOpenCall.Start();
                        break;
                }
            }
            // EN_OK is returned for every path that passed validation, including PBX types not
            // listed in the switch, where no call is placed.
            return EError.EN_OK;
        }

        /// <summary>
        /// The explicit IGenericMonitor members below forward their arguments unchanged to the base
        /// monitor and return its result.
        /// </summary>
        EError GenericClass.IGenericMonitor.AlternateCall(string szActiveCall, string szActiveDev, string szHeldCall, string szHeldDev)
        {
            return base.AlternateCall(szActiveCall, szActiveDev, szHeldCall, szHeldDev);
        }
        EError GenericClass.IGenericMonitor.AlternateCallActive(string szDevice)
        {
            return base.AlternateCallActive(szDevice);
        }
        EError GenericClass.IGenericMonitor.AcceptOfferingCall(string szCall, string szDevice)
        {
            return base.AcceptOfferingCall(szCall, szDevice);
        }
        EError GenericClass.IGenericMonitor.AcceptOfferingCallWithForwardInfo(string szCall, string szDevice, string szForwardNumber, int delay)
        {
            return base.AcceptOfferingCallWithForwardInfo(szCall, szDevice, szForwardNumber, delay);
        }

    }
}
