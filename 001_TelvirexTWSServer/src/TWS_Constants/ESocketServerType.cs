namespace TWS_Constants
{
    /// <summary>What a socket service serves (SocketServiceEvent).</summary>
    public enum ESocketServerType
    {
        /// <summary>A listener exchanging data messages with its clients.</summary>
        IPSocketDataListener,
    }
}
