namespace TWS_Constants
{
    /// <summary>Type of a user's device (CDevice.Type).</summary>
    public enum EDeviceType
    {
        Sip = 0,
    }
}
