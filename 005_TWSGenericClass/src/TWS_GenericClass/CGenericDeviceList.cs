using System;
using System.Collections;
using TWS_Database;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>A monitor's devices by number (this[number], GetByIndex, Remove(number), DictionaryEntry enumeration).</summary>
    [Serializable]
    public class CGenericDeviceList : SortedList
    {
        /// <summary>Adds a device under its number (CGenericDevice.m_Device); a device of that number already there is replaced.</summary>
        public void Add(object newDevice)
        {
            CGenericDevice device = (CGenericDevice)newDevice;
            lock (SyncRoot)
            {
                this[device.m_Device] = device;
            }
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
