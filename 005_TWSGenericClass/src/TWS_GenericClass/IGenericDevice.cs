namespace Telvirex.TWS.GenericClass
{
    /// <summary>A monitored device as the monitors and device lists handle it.</summary>
    public interface IGenericDevice
    {
        void getMyProperties();
        bool StartVirtualSipDevice(object obj);
        void StopVirtualSipDevice(object obj);
    }
}
