using System;

namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>A received message grew past the host's message buffer size; it is dropped and the connection goes on.</summary>
    public class MessageLengthException : Exception
    {
        public MessageLengthException(string message) : base(message)
        {
        }
    }
}
