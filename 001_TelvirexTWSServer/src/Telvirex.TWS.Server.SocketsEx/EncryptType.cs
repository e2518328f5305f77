namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>Encryption of a connection's messages.</summary>
    public enum EncryptType
    {
        None
    }
}
