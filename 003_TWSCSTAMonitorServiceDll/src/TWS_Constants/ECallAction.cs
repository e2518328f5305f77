namespace TWS_Constants
{
    /// <summary>The next action planned on a call (its name is kept in CGenericConnection.m_NextActionCall).</summary>
    public enum ECallAction
    {
        E_NONE,
        /// <summary>A simulated call is complete.</summary>
        SimComplete,
    }
}
