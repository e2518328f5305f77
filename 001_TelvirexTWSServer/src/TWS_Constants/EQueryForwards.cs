namespace TWS_Constants
{
    /// <summary>Which forwardings a device query asks for (CGenericDevice.QueryDevice).</summary>
    public enum EQueryForwards
    {
        QfImmediate,
        QfBusy,
        QfNoAnswer,
    }
}
