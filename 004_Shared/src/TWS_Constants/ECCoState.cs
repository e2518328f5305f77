namespace TWS_Constants
{
    /// <summary>State of a call (CGenericCCo.m_ccoState).</summary>
    public enum ECCoState
    {
        Unknown = 0,
        Idle = 1,
    }
}
