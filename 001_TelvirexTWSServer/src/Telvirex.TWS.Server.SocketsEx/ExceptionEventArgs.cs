using System;

namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>An error on a connection (Connection is null when a connector could not connect).</summary>
    public class ExceptionEventArgs : ConnectionEventArgs
    {
        public ExceptionEventArgs(ISocketConnection connection, Exception exception) : base(connection)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
