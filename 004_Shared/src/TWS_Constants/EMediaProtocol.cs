namespace TWS_Constants
{
    /// <summary>Protocol of a device's media (CDevice.MediaProtocole).</summary>
    public enum EMediaProtocol
    {
        E_NONE = 0,
    }
}
