namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>The handlers a host calls for its connections; a service overrides those it needs.</summary>
    public abstract class BaseSocketService
    {
        public virtual void OnConnected(ConnectionEventArgs e)
        {
        }

        public virtual void OnSent(MessageEventArgs e)
        {
        }

        public virtual void OnReceived(MessageEventArgs e)
        {
        }

        public virtual void OnDisconnected(ConnectionEventArgs e)
        {
        }

        public virtual void OnException(ExceptionEventArgs e)
        {
        }
    }
}
