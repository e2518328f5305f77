namespace TWS_Constants
{
    /// <summary>Direction of a connection; stored as int in CCall.IncomingCall, where 0 is the incoming side.</summary>
    public enum EConnectionDirection
    {
        Incoming = 0,
        Outgoing = 1,
        EConnectionDirection_UNKNOWN = 2,
    }
}
