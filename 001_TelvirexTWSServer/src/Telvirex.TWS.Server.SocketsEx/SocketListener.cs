/*
 * Listens on one local end point from a background accept thread and passes each accepted socket
 * to the host on the thread pool. Stop stops the listener, which makes the blocking accept throw
 * and ends the thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>Accepts the connections of a server on one local end point.</summary>
    internal class SocketListener : BaseSocketConnectionCreator
    {
        private readonly IPEndPoint m_localEndPoint;
        private TcpListener m_listener;

        internal SocketListener(BaseSocketConnectionHost host, string name, IPEndPoint localEndPoint)
            : base(host, name, EncryptType.None, CompressionType.None)
        {
            m_localEndPoint = localEndPoint;
        }

        internal override void Start()
        {
            var listener = new TcpListener(m_localEndPoint);
            // a restarted server binds its port again while the last run's closed connections wait out TIME_WAIT
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            m_listener = listener;
            // The thread gets the local listener, not the field, so Stop clearing m_listener does
            // not disturb the loop; as a background thread it does not keep the process alive.
            new Thread(() => Accept(listener)) { IsBackground = true, Name = "SocketListener " + Name }.Start();
        }

        internal override void Stop()
        {
            m_listener?.Stop();
            m_listener = null;
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    Socket socket = listener.AcceptSocket();
                    // Handing off to the thread pool lets the loop go back to accepting while the
                    // host sets the connection up.
                    ThreadPool.QueueUserWorkItem(_ => Host.AddConnection(socket, this));
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // the listener was stopped
            }
        }
    }
}
