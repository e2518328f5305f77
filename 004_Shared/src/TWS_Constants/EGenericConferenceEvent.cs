namespace TWS_Constants
{
    /// <summary>Conference event of a media driver.</summary>
    public enum EGenericConferenceEvent
    {
        TalkingStart = 1,
        ShowedUp = 2,
    }
}
