namespace TWS_Constants
{
    /// <summary>Special forward targets written as a rule's ForwardNumber (compared by name, so each keeps its own value).</summary>
    public enum ETWSGlobalName
    {
        EndUser,
        Voicemail,
        ASTERISK_VOICEMAIL,
    }
}
