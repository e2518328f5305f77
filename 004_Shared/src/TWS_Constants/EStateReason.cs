/*
 * Lists why a connection is in its state: general reasons numbered 0 to 9, CTI reasons numbered 10
 * to 27, then aliases that reuse earlier values.
 */
namespace TWS_Constants
{
    /// <summary>Why a connection is in its state (CGenericConnection.m_currentReason).</summary>
    public enum EStateReason
    {
        /// <summary>
        /// The general reasons count up from 0, so CrInvalidDestination is 9 and the explicit 10
        /// after it leaves no gap and no overlap.
        /// </summary>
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
        // The CTI part's reasons
        ESR_Accepted = 10,
        ESR_Adjusted = 11,
        ESR_Executed = 12,
        ESR_Hooked = 13,
        ESR_Overflowed = 14,
        ESR_Parked = 15,
        ESR_Picked = 16,
        ESR_Rejected = 17,
        ESR_Reported = 18,
        STATE_REASON_TRANSFERRING = 19,
        STATE_REASON_SINGLE_STEP_TRANSFER = 20,
        srConsultation = 21,
        srHeldNormal = 22,
        srHeldRemote = 23,
        ConferenceHeld = 24,
        REDIRECTED = 25,
        RingNumberStartedRinging = 26,
        NetworkNotObtainable = 27,
        /// <summary>
        /// From here on each name is an alias for an earlier value, for example INVALID_NUMBER is 9
        /// and srCallPickup is 16, so a switch cannot list an alias and its target as two cases.
        /// </summary>
        ESR_Unknown = CrUnknown,
        srNone = CrUnknown,
        INVALID_NUMBER = CrInvalidDestination,
        UNAVAILABLE = CrResourcesNotAvailable,
        CONFERENCED = CrJoinCall,
        srCallPickup = ESR_Picked,
    }
}
