namespace TWS_Constants
{
    /// <summary>Direction of the call a rule is looked for (CRules.FindTheRule).</summary>
    public enum ECallDirectionType
    {
        IN,
    }
}
