using TWS_Constants;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>What the CTI monitor's clients ask of its devices with the CTI part's own types: a message to the device's client
    /// application, the device sets (the phones a user may use for the device); and the monitor's debug level.</summary>
    public partial class CGenericMonitor
    {
        public EDebugLevel m_eDebug;

        public virtual void WebClientSendUdpMessage(string szDevice, string szSender, string szMessage, string App)
        {
            CGenericDevice device = Devices?[szDevice] as CGenericDevice;
            device?.WebClientSendUdpMessage(szSender, szMessage, App);
        }

        public virtual CGenericDeviceSet[] getMyDeviceSetList(string szDevice)
        {
            return (Devices?[szDevice] as CGenericDevice)?.getMyDeviceSetList();
        }

        public virtual EError setMyActiveDeviceSet(string device, string szId)
        {
            return onDevice(device, d => d.setMyActiveDeviceSet(szId));
        }

        public virtual EError setMyActiveDeviceSetByName(string device, string szName)
        {
            return onDevice(device, d => d.setMyActiveDeviceSetByName(szName));
        }
    }

    public partial interface IGenericMonitor
    {
        void WebClientSendUdpMessage(string szDevice, string szSender, string szMessage, string App);
        CGenericDeviceSet[] getMyDeviceSetList(string szDevice);
        EError setMyActiveDeviceSet(string device, string szId);
        EError setMyActiveDeviceSetByName(string device, string szName);
    }
}
