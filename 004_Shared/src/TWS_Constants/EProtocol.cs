namespace TWS_Constants
{
    /// <summary>Protocol of a device.</summary>
    public enum EProtocol
    {
        PJSIP = 1,
        /// <summary>A device reached directly (no PBX link of its own: the domain's links serve it).</summary>
        DIRECT,
    }
}
