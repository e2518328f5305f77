namespace TWS_Constants
{
    /// <summary>The protocol variant a PBX link speaks (IGenericProvider.m_ProtocolSubType); the CTI links name theirs.</summary>
    public enum EProcoleSubType
    {
    }
}
