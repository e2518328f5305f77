namespace TWS_Constants
{
    /// <summary>State of a monitored device or of a monitor as the server reports it (CGenericDevice.m_LastError).</summary>
    public enum EServerError
    {
        /// <summary>The device is not connected (not registered, link lost).</summary>
        ServerErrorDisConnected = 0,
        /// <summary>The device is connected: its monitoring (or its virtual SIP phone's registration) is up.</summary>
        ServerErrorConnected,
        /// <summary>Set for a device whose monitoring is up; read by the SIP monitor's Shutdown to stop its virtual SIP phone.</summary>
        DEVICE_ALREADY_MONITORED = ServerErrorConnected,
        /// <summary>The monitor was shut down.</summary>
        MONITOR_DISABLED,
        /// <summary>No PBX link serves the device.</summary>
        DESTINATION_UNKNOWN,
        errConfigError = 4,
        SERVER_MAX_DEVICE_REACH = 5,
        EOK = ServerErrorConnected,
        E_OK = ServerErrorConnected,
        Active = ServerErrorConnected,
        SERVER_READY = ServerErrorConnected,
        NORMAL = ServerErrorConnected,
    }
}
