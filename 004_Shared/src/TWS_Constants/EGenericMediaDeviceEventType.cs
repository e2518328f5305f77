namespace TWS_Constants
{
    /// <summary>Kind of event a media driver reports (CGenericMediaDeviceEvent).</summary>
    public enum EGenericMediaDeviceEventType
    {
        Unknown = 0,
        DTMF = 1,
        Voice = 2,
        Conference = 3,
        UpdateInfos = 4,
        GenericEvent = 5,
    }
}
