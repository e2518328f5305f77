namespace TWS_Constants
{
    /// <summary>Kind of a call (CGenericCCo.m_ccoType).</summary>
    public enum ECCoType
    {
        Inbound = 0,
        ECCoType_OutBound = 1,
    }
}
