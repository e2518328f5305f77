namespace TWS_Constants
{
    /// <summary>What the monitor traces besides its log (CGenericMonitor.m_eDebug).</summary>
    public enum EDebugLevel
    {
        /// <summary>Trace the cross-reference ids of the monitor-start results.</summary>
        DebugCross = 1,
    }
}
