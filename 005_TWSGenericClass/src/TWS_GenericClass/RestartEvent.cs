namespace Telvirex.TWS.GenericClass
{
    /// <summary>A PBX link asks its monitor to restart it (CGenericProvider.m_RestartEvent).</summary>
    public delegate void RestartEvent(string providerId);
}
