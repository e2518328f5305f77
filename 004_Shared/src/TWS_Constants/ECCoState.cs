namespace TWS_Constants
{
    /// <summary>State of a call (CGenericCCo.m_ccoState).</summary>
    public enum ECCoState
    {
        Unknown = 0,
        Idle = 1,
        /// <summary>The call is going on (ringing or connected).</summary>
        Active = 2,
        ECCoState_Active = Active,
        /// <summary>The call is over.</summary>
        ECCoState_Destroyed = 3,
        /// <summary>An outgoing call is being set up.</summary>
        ECCoState_Initiated = 4,
        /// <summary>An incoming call rings at the device.</summary>
        CCoAlerting = 5,
        DELIVERED = CCoAlerting,
        CCoActive = Active,
        CS_ACTIVE = Active,
        /// <summary>The call is connected (the SIP service keeps such calls Active).</summary>
        ESTABLISHED = Active,
        /// <summary>The call is held.</summary>
        CCoHold = 6,
        CCoTerminated = ECCoState_Destroyed,
        CS_NULL = ECCoState_Destroyed,
        /// <summary>The call was cleared or failed (the routing script's "connection cleared").</summary>
        FAILED = ECCoState_Destroyed,
        /// <summary>A call entered a phone queue (queue event).</summary>
        ucdRandomCco = 7,
        /// <summary>A queued call left the queue unanswered or ended (queue event).</summary>
        ucdAbortedCco = 8,
        ACTIVE = Active,
        cctConnected = Active,
        eccAppel = Active,
        ALERTING = CCoAlerting,
        CCO_STATE_ALERTING = CCoAlerting,
        eccSonnerie = CCoAlerting,
        cctHeld = CCoHold,
        eccMisEnAttente = CCoHold,
        CCO_STATE_FAILED = ECCoState_Destroyed,
        CallNull = ECCoState_Destroyed,
        Terminate = ECCoState_Destroyed,
        cctReleased = ECCoState_Destroyed,
        eccLibre = Idle,
        NOT_ACTIVE = Idle,
        CallInactive = Idle,
    }
}
