namespace TWS_Constants
{
    /// <summary>Kind of a text event to the clients (CGenericEvent.eventType is its name).</summary>
    public enum EEventType
    {
        /// <summary>A device's voice mail changed (message waiting on or off).</summary>
        voicemailUpdated,
    }
}
