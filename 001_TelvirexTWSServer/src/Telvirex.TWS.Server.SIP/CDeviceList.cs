using System;
using Telvirex.TWS.GenericClass;
using TWS_Database;

namespace Telvirex.TWS.Server.SIP
{
    /// <summary>The SIP monitor's devices by number (the CTI CDeviceList's twin): creates a device in each of its three forms
    /// (number, user's device, phone queue) and adds it.</summary>
    [Serializable]
    public class CDeviceList : CGenericDeviceList
    {
        public void Add(Device newDev)
        {
            this.Add((System.Object)newDev);
        }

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

        /// <summary>The phone queue's device, which starts the queue (CQueueManager).</summary>
        public IGenericDevice createDevice(CPhoneQueue phoneQueue, CDomain domain, ref CGenericApplication genericApplication)
        {
            Device newDev = new Device(phoneQueue, domain, ref genericApplication);
            this.Add((System.Object)newDev);
            return newDev;
        }
    }
}
