namespace TWS_Constants
{
    /// <summary>A feature of a device (CGenericDevice.SetForward's feature).</summary>
    public enum EProductFeatures
    {
        PfImmediateForward,
    }
}
