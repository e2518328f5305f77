using System;
using TWS_Constants;

namespace TWS_Database
{
    /// <summary>A presence as the CTI devices report it: its kind, when it began, its number among the contact's presences and, for a
    /// phone, whether the line is busy (or the agent's state).</summary>
    public class CPresenceInfo
    {
        /// <summary>
        /// The kind of presence; for a phone, StatusBusy adds the line state.
        /// </summary>
        public EPresenceType Type { get; set; }
        /// <summary>The user's line state as text (EConnectionState name, "CONNECTED" when on a call), or an ACD agent's state.</summary>
        public string StatusBusy { get; set; }
        /// <summary>
        /// When the presence began, as the CTI device reported it.
        /// </summary>
        public DateTime Start { get; set; }
        /// <summary>Its number among the contact's presences (1: the main phone).</summary>
        public int Number { get; set; }
    }
}
