using TWS_Constants;

namespace TWS_Database
{
    /// <summary>A presence of a contact (CContact.Presences): its kind and, for the connection, whether the user is on a call.</summary>
    public class CPresence
    {
        public EPresenceType Type { get; set; }
        /// <summary>The user's line state as text (EConnectionState name, "CONNECTED" when on a call).</summary>
        public string StatusBusy { get; set; }
    }
}
