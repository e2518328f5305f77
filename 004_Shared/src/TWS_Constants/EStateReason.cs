namespace TWS_Constants
{
    /// <summary>Why a connection is in its state (CGenericConnection.m_currentReason).</summary>
    public enum EStateReason
    {
        CrUnknown = 0,
        CrNormal,
        CrNewCall,
        CrBusy,
        CrForwardBusy,
        CrCleared,
        CrResourcesNotAvailable,
        CrJoinCall,
        CrCallNotAnswered,
        CrInvalidDestination,
    }
}
