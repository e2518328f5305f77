using System;
using System.Collections;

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
    }
}
