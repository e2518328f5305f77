using System.Net;

namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>One TCP connection of a host.</summary>
    public interface ISocketConnection
    {
        long ConnectionId { get; }

        IPEndPoint RemoteEndPoint { get; }

        BaseSocketConnectionHost Host { get; }

        BaseSocketConnectionCreator Creator { get; }

        /// <summary>Asks for the next whole message: the host calls the service's OnReceived once with it.</summary>
        void BeginReceive();

        /// <summary>Sends one message; the delimiter is added when the buffer does not already end with it.</summary>
        void BeginSend(byte[] buffer);

        void BeginDisconnect();
    }
}
