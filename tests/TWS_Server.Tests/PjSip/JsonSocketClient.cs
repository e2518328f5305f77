/*
 * Connects to a local port and starts a background thread that splits the byte stream at each 0
 * byte, parsing every piece as a JSON object into a blocking queue. Send writes serialized objects
 * with the same terminator. Next takes from that queue with a 5 s timeout, and Dispose closes the
 * socket, which ends the reader.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TWS_Server.Tests
{
    /// <summary>A TCP client of the JSON sockets (PJSIP commands, events): messages are UTF-8 JSON ending with a 0 byte.</summary>
    public sealed class JsonSocketClient : IDisposable
    {
        private readonly TcpClient m_client;
        private readonly BlockingCollection<JObject> m_received = new BlockingCollection<JObject>();

        public JsonSocketClient(int port)
        {
            m_client = new TcpClient("127.0.0.1", port);
            // The thread is a background thread, so a client that is never disposed does not keep
            // the process alive.
            new Thread(Read) { IsBackground = true }.Start();
        }

        public void Send(object message)
        {
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message) + "\0");
            m_client.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>The next message received, within 5 s.</summary>
        public JObject Next()
        {
            Assert.True(m_received.TryTake(out var message, 5000), "no message within 5 s");
            return message;
        }

        /// <summary>The first message that matches, skipping the others, within 5 s (or the seconds given).</summary>
        public JObject Next(Func<JObject, bool> match, int seconds = 5)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // The wait is recomputed from one deadline and clamped at 0, so skipped messages do
            // not extend it. With 5 s, every non-matching message is taken and lost until one
            // matches or 5 s have passed in all.
            while (m_received.TryTake(out var message, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (match(message)) return message;
            }

            throw new Xunit.Sdk.XunitException($"no matching message within {seconds} s");
        }

        public void Dispose()
        {
            m_client.Close();
        }

        private void Read()
        {
            var message = new List<byte>();
            try
            {
                var stream = m_client.GetStream();
                int b;
                // ReadByte returns -1 when the server closes the connection, which ends the loop.
                while ((b = stream.ReadByte()) >= 0)
                {
                    if (b != 0) { message.Add((byte)b); continue; }
                    m_received.Add(JObject.Parse(Encoding.UTF8.GetString(message.ToArray())));
                    message.Clear();
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // closed
            }
        }
    }
}
