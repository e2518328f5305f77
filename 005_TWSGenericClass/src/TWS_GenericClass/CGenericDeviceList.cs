using System;
using System.Collections;
using TWS_Database;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>A monitor's devices by number (this[number], GetByIndex, Remove(number), DictionaryEntry enumeration).</summary>
    [Serializable]
    public class CGenericDeviceList : SortedList, IGenericDeviceList
    {
        /// <summary>The clients (application, address, port, alert type) that supervise a device, by device number.</summary>
        private readonly Hashtable m_supervisors = new Hashtable();

        /// <summary>Adds a device under its number (CGenericDevice.m_Device); a device of that number already there is replaced.</summary>
        public void Add(object newDevice)
        {
            CGenericDevice device = (CGenericDevice)newDevice;
            lock (SyncRoot)
            {
                this[device.m_Device] = device;
            }
        }

        /// <summary>A client supervises the device (it is told of its calls): false when the list has no device of that number.</summary>
        public bool AddSupervisor(string szApp, string szDevice, string szIpClient, int iPort, int iAlertType)
        {
            lock (SyncRoot)
            {
                if (!ContainsKey(szDevice))
                {
                    return false;
                }

                var supervisors = (ArrayList)(m_supervisors[szDevice] ?? (m_supervisors[szDevice] = new ArrayList()));
                supervisors.Add(new object[] { szApp, szIpClient, iPort, iAlertType });
                return true;
            }
        }

        /// <summary>The device monitored under that cross reference id on that PBX link.</summary>
        public virtual IGenericDevice GetByCrossId(string providerid, string szCrossId)
        {
            lock (SyncRoot)
            {
                foreach (CGenericDevice device in Values)
                {
                    if (device.m_CrossId == szCrossId && (device.m_provider == null || device.m_provider.m_Id == providerid))
                    {
                        return device;
                    }
                }
            }

            return null;
        }

        /// <summary>The device that waits for the answer to that invoke id (a monitor type's list knows its devices' requests).</summary>
        public virtual IGenericDevice GetByInvIdProviderId(long invId, string providerId)
        {
            return null;
        }

        public virtual IGenericDevice GetByInvId(long invId)
        {
            return GetByInvIdProviderId(invId, "");
        }

        /// <summary>Creates the device of that number in the domain and adds it (a monitor type's list creates its own device type).</summary>
        public virtual IGenericDevice createDevice(string szDevice, CDomain domain, EServiceDeviceType deviceType, ref CGenericApplication genericApplication)
        {
            CGenericDevice newDev = new CGenericDevice(szDevice, domain, deviceType, ref genericApplication);
            this.Add((object)newDev);
            return newDev;
        }

        /// <summary>Creates the user's device and adds it.</summary>
        public virtual IGenericDevice createDevice(CContact user, CDevice device, CDomain domain, ref CGenericApplication genericApplication)
        {
            CGenericDevice newDev = new CGenericDevice(user, device, domain, ref genericApplication);
            this.Add((object)newDev);
            return newDev;
        }
    }
}
