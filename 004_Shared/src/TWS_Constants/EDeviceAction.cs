namespace TWS_Constants
{
    /// <summary>The action a request to a monitored device is for (CRequestQueue.action).</summary>
    public enum EDeviceAction
    {
    }
}
