namespace TWS_Constants
{
    /// <summary>State of a PBX link (CGenericProvider.m_Status); the CTI devices send requests only while it is Running.</summary>
    public enum EProviderStatus
    {
        /// <summary>The link is stopped (its receive loops end).</summary>
        Stopped = 0,
        /// <summary>The phone HTTP provider is set up, not yet serving.</summary>
        PROVIDER_STATUS_INITIALIZED = 1,
        /// <summary>The link is connecting to the PBX.</summary>
        Starting = 2,
        /// <summary>The link logs in (uaCSTA REGISTER, ACSE association).</summary>
        Login = 3,
        /// <summary>The link is up: devices may start their monitors and send requests.</summary>
        Running = 4,
        eStopped = Stopped,
        PROVIDER_STATUS_NOT_CONFIGURED = Stopped,
        eConnecting = Starting,
        eRunning = Running,
        provStatusUp = Running,
        MONITOR_START = Running,
    }
}
