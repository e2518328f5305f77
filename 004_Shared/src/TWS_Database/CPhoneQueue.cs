namespace TWS_Database
{
    /// <summary>A phone queue: a number whose calls the server queues; it has forwarding rules and profiles like a user.</summary>
    public class CPhoneQueue
    {
        /// <summary>
        /// The queue's own id; UserGuid names the owning user, a different record.
        /// </summary>
        public string Guid { get; set; }
        /// <summary>The user the queue belongs to.</summary>
        public string UserGuid { get; set; }
        public string DomainGuid { get; set; }
        /// <summary>The queue's number and its SIP account.</summary>
        public CDevice Device { get; set; }
    }
}
