using System.Net;

namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>A TCP server: its listeners accept connections whose messages end with the server's delimiter.</summary>
    public class SocketServer : BaseSocketConnectionHost
    {
        /// <param name="socketBufferSize">bytes read from a socket at once, and the longest message accepted</param>
        public SocketServer(BaseSocketService socketService, DelimiterType delimiterType, byte[] delimiter, int socketBufferSize)
            : base(socketService, delimiterType, delimiter, socketBufferSize, socketBufferSize, 0, 0)
        {
        }

        public override HostType HostType => HostType.Server;

        public void AddListener(string name, IPEndPoint localEndPoint)
        {
            AddCreator(new SocketListener(this, name, localEndPoint));
        }
    }
}
