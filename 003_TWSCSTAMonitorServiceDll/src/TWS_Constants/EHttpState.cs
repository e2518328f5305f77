namespace TWS_Constants
{
    /// <summary>State of a call on a phone that reports its calls by HTTP (Yealink, Aastra action URIs).</summary>
    public enum EHttpState
    {
        idle,
        incomming,
        outgoing,
        established,
        hold,
        cleared,
    }
}
