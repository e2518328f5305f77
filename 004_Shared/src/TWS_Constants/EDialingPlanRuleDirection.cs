namespace TWS_Constants
{
    /// <summary>The way a number goes through the dialing plan (CDialingPlanController.NormalizeNumber).</summary>
    public enum EDialingPlanRuleDirection
    {
        /// <summary>From the PBX to the server.</summary>
        eIn,
        /// <summary>From the server to the PBX (a number to dial).</summary>
        eOut,
    }
}
