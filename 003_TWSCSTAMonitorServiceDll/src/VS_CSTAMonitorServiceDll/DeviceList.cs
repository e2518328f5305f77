/*
 * Holds the monitor's devices and finds them by cross-reference id, by invoke id or by number. The
 * createDevice overloads build a Device and add it to the base collection; the invoke-id and
 * number lookups cast every stored value to Device while scanning. A separate per-provider table
 * maps cross-reference ids to device strings. updateMyCrossId writes that table, and GetByCrossId
 * reads it and then resolves the string through the base collection's indexer. Each of these
 * lookups and updates locks on the list itself.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;

using Telvirex.TWS.GenericClass;
using TWS_Database;
using TWS_Constants;
using TWS_Logger;

namespace Telvirex.TWS.Server.CTI
{
    [Serializable]
    public class CDeviceList : CGenericDeviceList, IGenericDeviceList
    {
        /// <summary>
        /// Maps a provider id to a table of cross-reference id to device string. Because it is
        /// excluded from serialization, only the constructor sets it.
        /// </summary>
        [NonSerialized]
        private ConcurrentDictionary<string, Hashtable> providersCrossIds;


        public CDeviceList()
            : base()
        {
            providersCrossIds = new ConcurrentDictionary<string, Hashtable>();
        }


        public void Add(Device newDev)
        {
            this.Add((System.Object)newDev);
        }

        /// <summary>
        /// Each createDevice overload builds a Device from its inputs, adds it to this list and
        /// returns it, so the caller must not add it again.
        /// </summary>
        public override IGenericDevice createDevice(string szDevice, CDomain domain, EServiceDeviceType deviceType, ref CGenericApplication genericApplication)
        {
            Device newDev = new Device(szDevice, domain, deviceType, ref genericApplication);

            this.Add((System.Object)newDev);

            return newDev;
        }

        public override IGenericDevice createDevice(CContact user, CDevice device, CDomain domain, ref CGenericApplication genericApplication)
        {
            Device newDev = new Device(user, device, domain, ref genericApplication);

            this.Add((System.Object)newDev);

            return newDev;
        }

        public IGenericDevice createDevice(CPhoneQueue phoneQueue, CDomain domain, ref CGenericApplication genericApplication)
        {
            Device newDev = new Device(phoneQueue, domain, ref genericApplication);

            this.Add((System.Object)newDev);

            return newDev;
        }

        /// <summary>
        /// Performs a two-level lookup: the provider's table, then the cross-reference id, then the
        /// stored device string through the base indexer. Returns null when the provider or the id
        /// is unknown.
        /// </summary>
        public override IGenericDevice GetByCrossId(string providerid, string szCrossId)
        {
            IGenericDevice device = null;
            Hashtable providerCrossIds = null;

            lock (this)
            {
                if (this.providersCrossIds.ContainsKey(providerid))
                {
                    providerCrossIds = this.providersCrossIds[providerid];
                    if (providerCrossIds.ContainsKey(szCrossId))
                    {
                        String number = (String)providerCrossIds[szCrossId];
                        device = this[number] as IGenericDevice;
                    }
                }
            }

            return device;
        }

        /// <summary>
        /// Scans linearly for the device whose current invoke id matches a reply. A null or empty
        /// provider id matches any provider, and the first match in enumeration order wins. When
        /// none matches, it logs the id as an old PDU and returns null, for example once the device
        /// has sent another request and m_currentInvId has moved on.
        /// </summary>
        public override IGenericDevice GetByInvIdProviderId(long invId, string providerId)
        {
            lock (this)
            {
                foreach (DictionaryEntry myDE in this)
                {
                    Device device = (Device)myDE.Value;
                    if (device.m_currentInvId == invId)
                    {
                        if (string.IsNullOrEmpty(providerId) || device.m_provider.m_Id == providerId)
                        {
                            CLogger.Info("InvokeId={0} Provider={1} OK!!!", invId, providerId);
                            return device;
                        }
                    }
                }
            }
            CLogger.Info("old pdu InvokeId={0}, Provider={1}", invId, providerId);
            return null;
        }

        public override IGenericDevice GetByInvId(long invId)
        {
            return GetByInvIdProviderId(invId, "");
        }

        /// <summary>
        /// Records which device a cross-reference id belongs to, creating the provider's table on
        /// first use. With a blank old id the new id is simply added. Otherwise the old id is
        /// removed when it differs from the new one, and then the new id is added. An id that is
        /// already present keeps its existing device. Example: old "A" and new "B" removes "A" and
        /// maps "B"; old "B" and new "B" leaves the table as it is.
        /// </summary>
        public void updateMyCrossId(string providerid, string device, string szCrossId, string szOldCrossId)
        {
            Hashtable providerCrossIds = null;

            lock (this)
            {
            if (!this.providersCrossIds.ContainsKey(providerid))
            {
                providerCrossIds = new Hashtable();
                this.providersCrossIds.TryAdd(providerid, providerCrossIds);
            }

            providerCrossIds = this.providersCrossIds[providerid];

            if (string.IsNullOrWhiteSpace(szOldCrossId))
            {
                if (!providerCrossIds.ContainsKey(szCrossId))
                {
                    providerCrossIds.Add(szCrossId, device);
                }
            }
            else
            {
                if ((szOldCrossId != null) && (szCrossId != szOldCrossId))
                {
                    if (providerCrossIds.ContainsKey(szOldCrossId))
                    {
                        providerCrossIds.Remove(szOldCrossId);
                    }
                }
                if (!providerCrossIds.ContainsKey(szCrossId))
                {
                    providerCrossIds.Add(szCrossId, device);
                }
            }
            }
        }

        /// <summary>
        /// Scans every device for an exact number match. When several match, the last one
        /// enumerated is returned; when none does, the result is null.
        /// </summary>
        public IGenericDevice GetByDeviceNumber(string deviceNumber)
        {
            IGenericDevice device = null;

            lock (this)
            {
                foreach (DictionaryEntry myDE in this)
                {
                    if (((Device)myDE.Value).m_Device == deviceNumber)
                    {
                        device = ((Device)myDE.Value);
                    }
                }
            }

            return device;
        }


        #region IGenericDeviceList Members
        void IGenericDeviceList.Add(Object newDev)
        {
            this.Add(newDev);
        }

        bool IGenericDeviceList.AddSupervisor(string szApp, string szDevice, string szIpClient, int iPort, int iAlertType)
        {
            return AddSupervisor(szApp, szDevice, szIpClient, iPort, iAlertType);
        }
        #endregion
    }

    /// <summary>
    /// Pairs a Device with a CGenericCCo object and has no behaviour of its own.
    /// </summary>
    public class AutoAnswerInfo
    {
        public Device device;
        public CGenericCCo cco;
    }

}
