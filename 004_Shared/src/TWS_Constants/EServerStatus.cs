namespace TWS_Constants
{
    /// <summary>State of a monitor (CGenericMonitor.m_Status).</summary>
    public enum EServerStatus
    {
        /// <summary>No PBX link to serve.</summary>
        Inhibited,
        /// <summary>Initialised, not started.</summary>
        Ready,
        Running,
        /// <summary>Shut down.</summary>
        Disconnected,
        Starting = 4,
        StopPending = 5,
        Started = Running,
        SSStop = Disconnected,
        E_CLOSING = StopPending,
    }
}
