namespace TWS_Constants
{
    /// <summary>Kind of a user's presence (CPresence.Type).</summary>
    public enum EPresenceType
    {
        /// <summary>The user's connection to the server (StatusBusy tells whether the user is on a call).</summary>
        Connection,
        /// <summary>The user works from home, reached by a VoIP client.</summary>
        Telecommuting,
        PhoneAvailability = 2,
    }
}
