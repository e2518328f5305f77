namespace TWS_Constants
{
    /// <summary>State of a connection (CGenericConnection.m_currentState).</summary>
    public enum EConnectionState
    {
        Unknown = 0,
        Terminated = 1,
        EConnectionState_Terminated = Terminated,
        Disconnected = Terminated,
        EConnectionState_Disconnected = Terminated,
        eDisconnected = Terminated,
        Alerting = 2,
        Connected = 3,
        EConnectionState_Confirmed = Connected,
        Hold = 4,
        Failed = 5,
        /// <summary>The device is calling out, not answered yet.</summary>
        EConnectionState_Calling = 6,
    }
}
