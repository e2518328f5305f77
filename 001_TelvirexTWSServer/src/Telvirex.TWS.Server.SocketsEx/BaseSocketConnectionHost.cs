/*
 * Runs the shared lifecycle of a TCP server or client. Creators (listeners or connectors) open
 * sockets and pass each one to AddConnection. That method registers a SocketConnection, fires the
 * service's OnConnected and starts the connection's reading thread. Start marks the host active,
 * starts an optional idle timer and starts each creator. Stop reverses this and disconnects every
 * open connection. Service handlers run through Fire, so an exception they throw goes to the
 * service's OnException and does not escape onto a socket thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>What a server and a client share: the service, the message framing, the creators and the open connections.</summary>
    public abstract class BaseSocketConnectionHost
    {
        /// <summary>
        /// Static, so connection ids are unique across all hosts in the process; the first
        /// connection gets 1.
        /// </summary>
        private static long s_lastConnectionId;

        private readonly List<BaseSocketConnectionCreator> m_creators = new List<BaseSocketConnectionCreator>();
        private readonly List<SocketConnection> m_connections = new List<SocketConnection>();
        private readonly int m_idleCheckInterval;
        private readonly int m_idleTimeOut;
        private Timer m_idleTimer;
        /// <summary>
        /// Volatile because creator threads and the idle timer read it while Start or Stop change
        /// it.
        /// </summary>
        private volatile bool m_active;

        protected BaseSocketConnectionHost(BaseSocketService socketService, DelimiterType delimiterType, byte[] delimiter, int socketBufferSize, int messageBufferSize, int idleCheckInterval, int idleTimeOut)
        {
            // An empty delimiter cannot be allowed: SocketConnection.EndsWith returns true for an
            // empty tail, so every single byte would end a message.
            if (delimiter == null || delimiter.Length == 0)
            {
                throw new BadDelimiterException("A socket host needs a delimiter of at least one byte.");
            }

            Service = socketService;
            DelimiterType = delimiterType;
            Delimiter = delimiter;
            SocketBufferSize = socketBufferSize;
            MessageBufferSize = messageBufferSize;
            m_idleCheckInterval = idleCheckInterval;
            m_idleTimeOut = idleTimeOut;
        }

        public abstract HostType HostType { get; }

        internal BaseSocketService Service { get; }

        internal DelimiterType DelimiterType { get; }

        internal byte[] Delimiter { get; }

        internal int SocketBufferSize { get; }

        internal int MessageBufferSize { get; }

        internal bool Active => m_active;

        public void Start()
        {
            m_active = true;
            // The idle check runs only when both values are positive; the first check comes one
            // interval after Start.
            if (m_idleTimeOut > 0 && m_idleCheckInterval > 0)
            {
                m_idleTimer = new Timer(CheckIdle, null, m_idleCheckInterval, m_idleCheckInterval);
            }

            // Held while starting so that an AddCreator running at the same time either joins this
            // loop or starts its creator itself.
            lock (m_creators)
            {
                foreach (var creator in m_creators)
                {
                    creator.Start();
                }
            }
        }

        public void Stop()
        {
            // Cleared first, so a socket that a creator hands over while stopping is closed by
            // AddConnection.
            m_active = false;
            m_idleTimer?.Dispose();
            lock (m_creators)
            {
                foreach (var creator in m_creators)
                {
                    creator.Stop();
                }
            }

            // Works on a copy, because each disconnect calls RemoveConnection and changes the
            // list.
            foreach (var connection in Snapshot())
            {
                connection.BeginDisconnect();
            }
        }

        protected void AddCreator(BaseSocketConnectionCreator creator)
        {
            lock (m_creators)
            {
                m_creators.Add(creator);
                // A creator added before Start waits for Start; one added after Start begins at
                // once.
                if (m_active)
                {
                    creator.Start();
                }
            }
        }

        internal void AddConnection(Socket socket, BaseSocketConnectionCreator creator)
        {
            // Once the host is inactive, new sockets are closed with no connection object and no
            // events.
            if (!m_active)
            {
                socket.Close();
                return;
            }

            var connection = new SocketConnection(this, creator, socket, Interlocked.Increment(ref s_lastConnectionId));
            lock (m_connections)
            {
                m_connections.Add(connection);
            }

            // OnConnected comes before reading starts. Even so, no message reaches OnReceived
            // until the service calls BeginReceive.
            Fire(connection, () => Service.OnConnected(new ConnectionEventArgs(connection)));
            connection.StartReading();
        }

        internal void RemoveConnection(SocketConnection connection)
        {
            lock (m_connections)
            {
                m_connections.Remove(connection);
            }
        }

        /// <summary>Runs a service handler; what it throws goes to the service's OnException.</summary>
        internal void Fire(ISocketConnection connection, Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                FireException(connection, ex);
            }
        }

        internal void FireException(ISocketConnection connection, Exception exception)
        {
            try
            {
                // A failure inside OnException is swallowed; rethrowing would end the calling
                // socket or timer thread.
                Service.OnException(new ExceptionEventArgs(connection, exception));
            }
            catch (Exception)
            {
                // the service's own error handler failed: nothing is left to report to
            }
        }

        private SocketConnection[] Snapshot()
        {
            lock (m_connections)
            {
                return m_connections.ToArray();
            }
        }

        private void CheckIdle(object state)
        {
            // With a 60000 ms timeout, any connection whose last successful receive or send is
            // more than 60 s old gets disconnected.
            var limit = DateTime.UtcNow.AddMilliseconds(-m_idleTimeOut);
            foreach (var connection in Snapshot().Where(c => c.LastActivity < limit))
            {
                connection.BeginDisconnect();
            }
        }
    }
}
