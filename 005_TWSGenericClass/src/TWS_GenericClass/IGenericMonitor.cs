namespace Telvirex.TWS.GenericClass
{
    /// <summary>A CTI monitor as the devices of an application use it (CGenericApplication.m_genericMonitor).</summary>
    public interface IGenericMonitor
    {
        /// <summary>Binds the device to the monitor's PBX link that serves it (m_provider); returns the link's guid, null when none does.</summary>
        string GetMyProvider(IGenericDevice genericDevice, bool bInit);
    }
}
