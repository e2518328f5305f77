using System;

namespace TWS_Database
{
    /// <summary>A line of the presence history: when a user connected.</summary>
    public class CPresenceHistory
    {
        public string Guid { get; set; }
        public DateTime ConnectedTime { get; set; }
    }
}
