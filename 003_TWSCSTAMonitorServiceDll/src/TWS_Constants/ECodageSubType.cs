namespace TWS_Constants
{
    /// <summary>Audio codec of a gateway's RTP stream, as VTI voice orders number them (RTP payload types).</summary>
    public enum ECodageSubType
    {
        _G711U = 0,
        _G711A = 8,
    }
}
