namespace Telvirex.TWS.GenericClass
{
    /// <summary>Base of the monitored devices (Device).</summary>
    public class CGenericDevice
    {
    }
}
