namespace TWS_Constants
{
    /// <summary>Short form of a rule's forward: SIPSHORT_SIP when the call is answered on the SIP side to play the rule's sound.</summary>
    public enum EForwardTypeShort
    {
        NONE = 0,
        SIPSHORT_SIP,
    }
}
