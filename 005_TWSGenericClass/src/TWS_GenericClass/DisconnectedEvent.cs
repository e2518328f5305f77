namespace Telvirex.TWS.GenericClass
{
    /// <summary>A PBX link tells its monitor it is lost (CGenericProvider.m_DisconnectedEvent).</summary>
    public delegate void DisconnectedEvent(string providerId);
}
