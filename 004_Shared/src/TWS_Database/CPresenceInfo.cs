namespace TWS_Database
{
    /// <summary>What identifies a presence among a contact's presences: its number (1: the user's main presence).</summary>
    public class CPresenceInfo
    {
        public int Number { get; set; }
    }
}
