/*
 * Opens a TCP connection, optionally wrapped in TLS, and sends a JSON hello. A background thread
 * then reads the byte stream, splits it at each delimiter byte and raises each completed message
 * as a UTF-8 string. Init must run before Connect, which uses its host, port and hello. Connect
 * must run before SendJsonMesage, since m_stream is null until then. The stream is shared by the
 * senders and the reader thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using TWS_Constants;
using TWS_Logger;
using TWS_Models;

namespace TWS_Manager
{
    /// <summary>The TCP client of the server's event service (CGenericEventProvider on Port.JSON): each message either way is UTF-8
    /// JSON ending with CDelimiter.STATICDELIMITER (a 0 byte). Connect announces the client (its token, application, message, version
    /// and environment) in a first message; each message received is raised by OnEvent.</summary>
    public class CEventController
    {
        private string m_host;
        private int m_port;
        private object m_hello;
        private TcpClient m_client;
        private Stream m_stream;

        public bool IsTls { get; set; }
        public event Action<string> OnEvent;
        public bool TcpIsConnected => m_client?.Connected == true;
        public string LocalIp => (m_client?.Client.LocalEndPoint as IPEndPoint)?.Address.ToString();

        public void Init(string host, int port, EApplication application, string connectionMessage, string appVersion, CAppEnvironment environment)
        {
            m_host = host;
            m_port = port;
            // The hello is kept as an anonymous object and nested under "hello" in the first
            // message, so its property names become the JSON keys.
            m_hello = new { application, connectionMessage, appVersion, environment };
        }

        public void Connect(string token)
        {
            m_client = new TcpClient(m_host, m_port);
            m_stream = m_client.GetStream();
            // From here on every write and the reader thread use the SslStream, and the server
            // certificate is checked against the host name.
            if (IsTls)
            {
                var ssl = new SslStream(m_stream);
                ssl.AuthenticateAsClient(m_host);
                m_stream = ssl;
            }
            SendJsonMesage(JsonConvert.SerializeObject(new { token, hello = m_hello }));
            new Thread(Read) { IsBackground = true, Name = "CEventController" }.Start();
        }

        public void SendJsonMesage(string json)
        {
            byte[] data = Encoding.UTF8.GetBytes(json);
            // The lock keeps each message and its delimiter together when several threads send at
            // once.
            lock (m_stream)
            {
                m_stream.Write(data, 0, data.Length);
                m_stream.Write(CDelimiter.STATICDELIMITER, 0, CDelimiter.STATICDELIMITER.Length);
            }
        }

        private void Read()
        {
            var message = new List<byte>();
            var buffer = new byte[8192];
            try
            {
                int read;
                while ((read = m_stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        // Only the first delimiter byte is tested, so the delimiter is treated as
                        // one byte. A message may span several reads and is gathered in message
                        // until its delimiter arrives.
                        if (buffer[i] != CDelimiter.STATICDELIMITER[0])
                        {
                            message.Add(buffer[i]);
                            continue;
                        }
                        // Handlers run on this reader thread. Two delimiters in a row raise an
                        // empty string.
                        OnEvent?.Invoke(Encoding.UTF8.GetString(message.ToArray()));
                        message.Clear();
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // Only I/O and disposed-stream errors end the thread with a log line; any other
                // exception, including one thrown by an OnEvent handler, is not caught here.
                CLogger.Info("CEventController: the event service closed the connection ({0})", ex.Message);
            }
        }
    }
}
