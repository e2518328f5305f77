using System.Net;

namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>A TCP client: its connectors open connections whose messages end with the client's delimiter.</summary>
    public class SocketClient : BaseSocketConnectionHost
    {
        /// <param name="socketBufferSize">bytes read from a socket at once</param>
        /// <param name="messageBufferSize">the longest message accepted</param>
        /// <param name="idleCheckInterval">milliseconds between two looks for idle connections</param>
        /// <param name="idleTimeOutValue">milliseconds without traffic after which a connection is closed; 0 or less: never</param>
        public SocketClient(BaseSocketService socketService, DelimiterType delimiterType, byte[] delimiter, int socketBufferSize, int messageBufferSize, int idleCheckInterval, int idleTimeOutValue)
            : base(socketService, delimiterType, delimiter, socketBufferSize, messageBufferSize, idleCheckInterval, idleTimeOutValue)
        {
        }

        public override HostType HostType => HostType.Client;

        /// <param name="localEndPoint">the local end point to connect from, or null for any</param>
        /// <param name="reconnectAttempts">how many times a failed or closed connection is opened again</param>
        /// <param name="reconnectAttemptInterval">milliseconds before each new attempt</param>
        public void AddConnector(string name, IPEndPoint remoteEndPoint, EncryptType encryptType, CompressionType compressionType, IPEndPoint localEndPoint, int reconnectAttempts, int reconnectAttemptInterval)
        {
            AddCreator(new SocketConnector(this, name, remoteEndPoint, encryptType, compressionType, localEndPoint, reconnectAttempts, reconnectAttemptInterval));
        }
    }
}
