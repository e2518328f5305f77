namespace TWS_Constants
{
    /// <summary>What a dialing plan rule applies to (CDialingPlanController.NormalizeNumber).</summary>
    public enum EDialingPlanRuleType
    {
        /// <summary>The numbers of a connection (a call).</summary>
        eConnection,
    }
}
