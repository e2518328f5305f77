namespace Telvirex.TWS.GenericClass
{
    /// <summary>A CTI monitor as the devices of an application use it (CGenericApplication.m_genericMonitor).</summary>
    public interface IGenericMonitor
    {
    }
}
