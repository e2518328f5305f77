namespace TWS_Database
{
    /// <summary>A phone queue: a number whose calls the server queues; it has forwarding rules and profiles like a user.</summary>
    public class CPhoneQueue
    {
        public string Guid { get; set; }
    }
}
