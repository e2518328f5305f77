namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>Compression of a connection's messages.</summary>
    public enum CompressionType
    {
        None
    }
}
