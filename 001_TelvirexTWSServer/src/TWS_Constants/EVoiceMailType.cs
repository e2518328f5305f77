namespace TWS_Constants
{
    /// <summary>Kind of voice mail a user's calls are forwarded to (the routing script's VOICEMAILTYPE).</summary>
    public enum EVoiceMailType
    {
    }
}
