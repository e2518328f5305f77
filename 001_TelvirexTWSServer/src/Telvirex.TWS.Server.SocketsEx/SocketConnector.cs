/*
 * Connects one client socket to a fixed remote end point and hands the connected socket to the
 * host. A failed connect or a closed connection schedules another try on a one-shot timer. Start
 * resets the attempt count and runs the first Connect on the thread pool, so Start returns without
 * waiting on the blocking connect. Stop sets a flag that each later Connect and Reconnect checks.
 * m_attempts counts retries since the last success, so a connection that works and then closes
 * gets the full retry budget again.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>Opens a client's connection to one remote end point, and opens it again after a failure or a close.</summary>
    internal class SocketConnector : BaseSocketConnectionCreator
    {
        private readonly IPEndPoint m_remoteEndPoint;
        private readonly IPEndPoint m_localEndPoint;
        private readonly int m_reconnectAttempts;
        private readonly int m_reconnectAttemptInterval;
        private int m_attempts;
        private volatile bool m_stopped;
        private Timer m_reconnectTimer;

        internal SocketConnector(BaseSocketConnectionHost host, string name, IPEndPoint remoteEndPoint, EncryptType encryptType, CompressionType compressionType, IPEndPoint localEndPoint, int reconnectAttempts, int reconnectAttemptInterval)
            : base(host, name, encryptType, compressionType)
        {
            m_remoteEndPoint = remoteEndPoint;
            m_localEndPoint = localEndPoint;
            m_reconnectAttempts = reconnectAttempts;
            m_reconnectAttemptInterval = reconnectAttemptInterval;
        }

        internal override void Start()
        {
            m_stopped = false;
            m_attempts = 0;
            ThreadPool.QueueUserWorkItem(_ => Connect());
        }

        internal override void Stop()
        {
            m_stopped = true;
            m_reconnectTimer?.Dispose();
        }

        internal override void ConnectionClosed()
        {
            Reconnect();
        }

        private void Connect()
        {
            if (m_stopped)
            {
                return;
            }

            var socket = new Socket(m_remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                if (m_localEndPoint != null)
                {
                    socket.Bind(m_localEndPoint);
                }

                socket.Connect(m_remoteEndPoint);
            }
            catch (Exception ex)
            {
                socket.Close();
                Host.FireException(null, ex);
                Reconnect();
                return;
            }

            m_attempts = 0;
            Host.AddConnection(socket, this);
        }

        private void Reconnect()
        {
            // The count only grows while the host is active and the connector is not stopped. With
            // m_reconnectAttempts 3, the checks see 0, 1 and 2 and schedule three retries, and the
            // fourth failure ends the retries; 0 allows no retry at all.
            if (!m_stopped && Host.Active && m_attempts++ < m_reconnectAttempts)
            {
                m_reconnectTimer?.Dispose();
                // Timeout.Infinite makes the timer fire once, and a negative interval is clamped
                // to an immediate try.
                m_reconnectTimer = new Timer(_ => Connect(), null, Math.Max(0, m_reconnectAttemptInterval), Timeout.Infinite);
            }
        }
    }
}
