namespace TWS_Constants
{
    /// <summary>The event that put a connection in its state (CGenericConnection.m_eventReason).</summary>
    public enum EEventReason
    {
        ERUnknown = 0,
        /// <summary>The call was answered.</summary>
        EREstablished,
        NEW_CALL = 2,
        settingup = 3,
    }
}
