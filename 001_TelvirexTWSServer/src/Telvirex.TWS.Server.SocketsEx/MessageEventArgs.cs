namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>One message received or sent on a connection.</summary>
    public class MessageEventArgs : ConnectionEventArgs
    {
        public MessageEventArgs(ISocketConnection connection, byte[] buffer) : base(connection)
        {
            Buffer = buffer;
        }

        public byte[] Buffer { get; }
    }
}
