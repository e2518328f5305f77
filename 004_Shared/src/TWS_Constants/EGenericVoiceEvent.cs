namespace TWS_Constants
{
    /// <summary>Voice file event of a media driver.</summary>
    public enum EGenericVoiceEvent
    {
        Unknown = 0,
    }
}
