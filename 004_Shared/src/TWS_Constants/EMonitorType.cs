namespace TWS_Constants
{
    /// <summary>Role of a monitor (CGenericMonitor.m_monitorType).</summary>
    public enum EMonitorType
    {
        /// <summary>The monitor of a domain's devices.</summary>
        EMonitorType_Primary,
        EMonitorType_Secondary = 1,
        E_Admin_Monitor = 2,
    }
}
