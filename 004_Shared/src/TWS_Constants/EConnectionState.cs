namespace TWS_Constants
{
    /// <summary>State of a connection (CGenericConnection.m_currentState).</summary>
    public enum EConnectionState
    {
        Unknown = 0,
        Terminated = 1,
        EConnectionState_Terminated = Terminated,
    }
}
