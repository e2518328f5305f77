namespace Telvirex.TWS.GenericClass
{
    /// <summary>A monitor's devices as the call helpers use them: add, remove by number, and the clients that supervise a device.</summary>
    public interface IGenericDeviceList
    {
        void Add(object newDev);
        void Remove(object key);
        bool AddSupervisor(string szApp, string szDevice, string szIpClient, int iPort, int iAlertType);
    }
}
