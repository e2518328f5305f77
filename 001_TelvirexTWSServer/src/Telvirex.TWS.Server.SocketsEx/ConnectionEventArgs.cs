/*
 * Base event data naming the connection affected; the message and exception event arguments extend
 * it.
 */
using System;

namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>The connection an event is about.</summary>
    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionEventArgs(ISocketConnection connection)
        {
            Connection = connection;
        }

        public ISocketConnection Connection { get; }
    }
}
