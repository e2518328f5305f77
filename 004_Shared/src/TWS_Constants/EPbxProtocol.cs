namespace TWS_Constants
{
    /// <summary>Protocol of a PBX link.</summary>
    public enum EPbxProtocol
    {
        PJSIP = 1,
    }
}
