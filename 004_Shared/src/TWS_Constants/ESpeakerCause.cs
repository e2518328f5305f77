namespace TWS_Constants
{
    /// <summary>Role of a speaker in a call (CSpeaker.Cause).</summary>
    public enum ESpeakerCause
    {
        Calling = 0,
        Called = 1,
        RedirectedDestination = 2,
    }
}
