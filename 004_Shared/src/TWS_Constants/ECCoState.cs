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
    }
}
