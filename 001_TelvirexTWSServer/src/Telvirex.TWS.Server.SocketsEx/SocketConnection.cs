/*
 * Serves one socket with three kinds of background thread. Read pulls bytes and Frame cuts them
 * into messages at the host delimiter, queuing each complete message. Deliver hands queued
 * messages to OnReceived, one for each pending BeginReceive, and fires OnDisconnected once after
 * Close. BeginSend appends the delimiter when it is missing and queues the message for a single
 * SendQueued loop, which keeps sends in order. Close runs only once, whichever thread calls it
 * first.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>
    /// One open TCP connection: reads the stream, cuts it at the host's delimiter and hands the service one message per
    /// BeginReceive, in order; sends messages in order; tells the service once when it closes.
    /// </summary>
    internal class SocketConnection : ISocketConnection
    {
        private readonly Socket m_socket;
        /// <summary>
        /// The partial incoming message; only the Read thread touches it.
        /// </summary>
        private readonly List<byte> m_pending = new List<byte>();
        /// <summary>
        /// Locking this queue also guards m_receiveRequests, m_delivering and m_disconnectFired.
        /// </summary>
        private readonly Queue<byte[]> m_received = new Queue<byte[]>();
        private readonly Queue<byte[]> m_toSend = new Queue<byte[]>();
        /// <summary>
        /// Each BeginReceive allows exactly one more message through to OnReceived.
        /// </summary>
        private int m_receiveRequests;
        /// <summary>
        /// True while a Deliver loop runs; extra Deliver threads see it and return, so messages
        /// leave in arrival order.
        /// </summary>
        private bool m_delivering;
        private bool m_disconnectFired;
        private bool m_sending;
        /// <summary>
        /// True while the rest of an oversized message is skipped up to its delimiter.
        /// </summary>
        private bool m_discarding;
        /// <summary>
        /// 0 while open and 1 after Close; changed only through Interlocked.Exchange.
        /// </summary>
        private int m_closed;

        internal SocketConnection(BaseSocketConnectionHost host, BaseSocketConnectionCreator creator, Socket socket, long connectionId)
        {
            Host = host;
            Creator = creator;
            m_socket = socket;
            ConnectionId = connectionId;
            RemoteEndPoint = (IPEndPoint)socket.RemoteEndPoint;
            LastActivity = DateTime.UtcNow;
        }

        public long ConnectionId { get; }

        public IPEndPoint RemoteEndPoint { get; }

        public BaseSocketConnectionHost Host { get; }

        public BaseSocketConnectionCreator Creator { get; }

        internal DateTime LastActivity { get; private set; }

        private bool Closed => Volatile.Read(ref m_closed) == 1;

        public void BeginReceive()
        {
            lock (m_received)
            {
                m_receiveRequests++;
            }

            // If a Deliver loop is already running, this thread returns at once and the running
            // loop serves the new request.
            new Thread(Deliver) { IsBackground = true }.Start();
        }

        public void BeginSend(byte[] buffer)
        {
            byte[] delimiter = Host.Delimiter;
            byte[] message = buffer;
            // For example, a 5-byte buffer and a 2-byte delimiter become a 7-byte message; a
            // buffer already ending in the delimiter is sent as it is.
            if (!EndsWith(buffer, buffer.Length, delimiter))
            {
                message = new byte[buffer.Length + delimiter.Length];
                Buffer.BlockCopy(buffer, 0, message, 0, buffer.Length);
                Buffer.BlockCopy(delimiter, 0, message, buffer.Length, delimiter.Length);
            }

            lock (m_toSend)
            {
                // A message sent after the connection has closed is dropped without an error.
                if (Closed)
                {
                    return;
                }

                m_toSend.Enqueue(message);
                // A running SendQueued loop will pick up this message, so only one thread ever
                // writes to the socket.
                if (m_sending)
                {
                    return;
                }

                m_sending = true;
            }

            new Thread(SendQueued) { IsBackground = true }.Start();
        }

        public void BeginDisconnect()
        {
            Close();
        }

        internal void StartReading()
        {
            new Thread(Read) { IsBackground = true, Name = "SocketConnection " + ConnectionId }.Start();
        }

        private void Read()
        {
            // Sized to at least 1 byte, because Receive into an empty buffer returns 0 and would
            // look like the peer closing.
            var chunk = new byte[Math.Max(1, Host.SocketBufferSize)];
            try
            {
                int count;
                // Receive returns 0 when the peer shuts down in order; either way the loop ends
                // and Close follows.
                while ((count = m_socket.Receive(chunk)) > 0)
                {
                    LastActivity = DateTime.UtcNow;
                    Frame(chunk, count);
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                // the peer or this side closed the connection
            }

            Close();
        }

        /// <summary>Adds the bytes read to the message being received and queues each message the delimiter ends.</summary>
        private void Frame(byte[] chunk, int count)
        {
            byte[] delimiter = Host.Delimiter;
            // When DelimiterType is Bytes, the delimiter stays at the end of the message handed
            // on; otherwise it is cut off.
            bool keepDelimiter = Host.DelimiterType == DelimiterType.Bytes;
            for (int i = 0; i < count; i++)
            {
                m_pending.Add(chunk[i]);
                if (EndsWith(m_pending, delimiter))
                {
                    // For example, 12 pending bytes with a 2-byte delimiter give a 10-byte
                    // message; with MessageBufferSize 8 it is reported and dropped.
                    int length = m_pending.Count - delimiter.Length;
                    if (!m_discarding)
                    {
                        if (length > Host.MessageBufferSize)
                        {
                            Host.FireException(this, new MessageLengthException($"Message of {length} bytes is longer than {Host.MessageBufferSize}."));
                        }
                        else
                        {
                            lock (m_received)
                            {
                                m_received.Enqueue(m_pending.GetRange(0, keepDelimiter ? m_pending.Count : length).ToArray());
                            }

                            // Starts a Deliver thread for each message; it delivers only if a
                            // receive request is waiting.
                            new Thread(Deliver) { IsBackground = true }.Start();
                        }
                    }

                    // Reset after each delimiter, so the next message starts clean whether or not
                    // the last one was skipped.
                    m_discarding = false;
                    m_pending.Clear();
                }
                else if (m_pending.Count >= Host.MessageBufferSize + delimiter.Length)
                {
                    // This is reached when MessageBufferSize plus the delimiter length bytes hold
                    // no delimiter; the error is reported once per oversized message.
                    if (!m_discarding)
                    {
                        Host.FireException(this, new MessageLengthException($"Message longer than {Host.MessageBufferSize} bytes."));
                    }

                    // drop the message up to its delimiter, keeping what may be the delimiter's first bytes
                    m_discarding = true;
                    // For example, with a limit of 8 and a 2-byte delimiter, 10 bytes shrink to
                    // the last 1, so a delimiter split across reads is still found.
                    m_pending.RemoveRange(0, m_pending.Count - (delimiter.Length - 1));
                }
            }
        }

        /// <summary>Hands the queued messages to the service, one per receive request, then the close once nothing asked for is left.</summary>
        private void Deliver()
        {
            lock (m_received)
            {
                if (m_delivering)
                {
                    return;
                }

                m_delivering = true;
            }

            while (true)
            {
                byte[] message = null;
                bool disconnected = false;
                lock (m_received)
                {
                    // A message waits in the queue until a request exists, and a request waits
                    // until a message arrives.
                    if (m_receiveRequests > 0 && m_received.Count > 0)
                    {
                        m_receiveRequests--;
                        message = m_received.Dequeue();
                    }
                    else if (Closed && !m_disconnectFired)
                    {
                        // Once closed and nothing more can be delivered, the close is reported
                        // once and unrequested messages are thrown away.
                        m_disconnectFired = true;
                        m_received.Clear();
                        disconnected = true;
                    }
                    else
                    {
                        m_delivering = false;
                        return;
                    }
                }

                if (disconnected)
                {
                    // Handlers run outside the lock, so they can call BeginReceive or BeginSend
                    // without blocking this loop.
                    Host.Fire(this, () => Host.Service.OnDisconnected(new ConnectionEventArgs(this)));
                    // The creator hears of the close after the service's OnDisconnected has
                    // returned.
                    Creator.ConnectionClosed();
                }
                else
                {
                    Host.Fire(this, () => Host.Service.OnReceived(new MessageEventArgs(this, message)));
                }
            }
        }

        private void SendQueued()
        {
            while (true)
            {
                byte[] message;
                lock (m_toSend)
                {
                    // Messages still queued when the connection closes are never sent.
                    if (m_toSend.Count == 0 || Closed)
                    {
                        m_sending = false;
                        return;
                    }

                    message = m_toSend.Dequeue();
                }

                try
                {
                    m_socket.Send(message);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    lock (m_toSend)
                    {
                        // Cleared before Close so the flag does not stay set once the loop ends.
                        m_sending = false;
                    }

                    Close();
                    return;
                }

                // Only a completed send counts as activity; OnSent gets the message with its
                // delimiter.
                LastActivity = DateTime.UtcNow;
                Host.Fire(this, () => Host.Service.OnSent(new MessageEventArgs(this, message)));
            }
        }

        private void Close()
        {
            // Read, SendQueued, BeginDisconnect, Stop and the idle timer can all reach here; only
            // the first caller goes on.
            if (Interlocked.Exchange(ref m_closed, 1) == 1)
            {
                return;
            }

            try
            {
                m_socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                // already closed by the peer
            }

            // Closing the socket makes a blocking Receive in Read throw, which ends the reading
            // thread.
            m_socket.Close();
            Host.RemoveConnection(this);
            // Called so that OnDisconnected fires even when no receive request is pending; a loop
            // that is already running sees Closed instead.
            Deliver();
        }

        private static bool EndsWith(IList<byte> data, byte[] tail)
        {
            return EndsWith(data, data.Count, tail);
        }

        private static bool EndsWith(IList<byte> data, int count, byte[] tail)
        {
            // Checks only the first count bytes; for example, data whose first count bytes are
            // 1,2,3 with tail 2,3 returns true.
            if (count < tail.Length)
            {
                return false;
            }

            for (int i = 0; i < tail.Length; i++)
            {
                if (data[count - tail.Length + i] != tail[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
