namespace TWS_Constants
{
    /// <summary>How a rule forwards a call: NONE (no forward), to the voicemail (VM), or under the conditions the rules script plays (TYPE_*).</summary>
    public enum EForwardType
    {
        NONE = 0,
        VM,
        TYPE_UNCONDITIONAL,
        TYPE_IFBUSY,
        TYPE_D,
        TYPE_IFNOANSWER,
        TYPE_IFNOANSWER_TEP,
        TYPE_BNE,
        TYPE_dPCV,
        TYPE_dPCS,
        TYPE_dPCI,
    }
}
