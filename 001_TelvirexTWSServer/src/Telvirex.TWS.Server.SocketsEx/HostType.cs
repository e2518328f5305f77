namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>Which side a connection's host is: a server that accepts or a client that connects.</summary>
    public enum HostType
    {
        Server,
        Client
    }
}
