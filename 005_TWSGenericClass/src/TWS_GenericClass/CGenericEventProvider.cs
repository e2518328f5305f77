using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Logger;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>The server's event hub: the services hand it their events (sendGenericEvent), and it sends each one as JSON,
    /// one message ending with the static delimiter, to every client connected to the event service's port (Ports "JSON").
    /// The clients send their own events the same way (CEventManager.SendGenericEvent): each message with an eventType from a client
    /// that announced a stored token goes on to every client; the others (a client's first message, which announces it) are logged.</summary>
    public class CGenericEventProvider : IGenericEventProvider
    {
        private readonly List<Socket> m_clients = new List<Socket>();
        private TcpListener m_listener;

        /// <summary>Raised with each event sent, for the server's own listeners (the toolkit's event clients).</summary>
        public event Action<CGenericEvent> GenericEventSent;

        public void Start()
        {
            int port = CContext.Ports[EPortsName.JSON.ToString()];
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            m_listener = listener;
            new Thread(() => Accept(listener)) { IsBackground = true, Name = "CGenericEventProvider" }.Start();
            CLogger.Info("CGenericEventProvider()->Start: event clients on port {0}", port);
        }

        public void Stop()
        {
            m_listener?.Stop();
            m_listener = null;
            lock (m_clients)
            {
                foreach (var client in m_clients)
                {
                    client.Close();
                }

                m_clients.Clear();
            }
        }

        /// <summary>The event is sent at once, as every event is.</summary>
        public void sendGenericEvent(CGenericEvent genericEvent, bool bSendNow)
        {
            sendGenericEvent(genericEvent);
        }

        public void sendGenericEvent(CGenericEvent genericEvent)
        {
            GenericEventSent?.Invoke(genericEvent);
            Send(JsonConvert.SerializeObject(genericEvent));
        }

        private void Send(string json)
        {
            byte[] message = Encoding.UTF8.GetBytes(json).Concat(CDelimiter.STATICDELIMITER).ToArray();
            Socket[] clients;
            lock (m_clients)
            {
                clients = m_clients.ToArray();
            }
            foreach (var client in clients)
            {
                try
                {
                    lock (client)
                    {
                        client.Send(message);
                    }
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    // the client has gone
                    client.Close();
                    lock (m_clients)
                    {
                        m_clients.Remove(client);
                    }
                }
            }
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    Socket client = listener.AcceptSocket();
                    lock (m_clients)
                    {
                        m_clients.Add(client);
                    }
                    new Thread(() => Receive(client)) { IsBackground = true, Name = "CGenericEventProvider client" }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // the provider was stopped
            }
        }

        private void Receive(Socket client)
        {
            var message = new List<byte>();
            var buffer = new byte[8192];
            bool announced = false;
            try
            {
                int read;
                while ((read = client.Receive(buffer)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        if (buffer[i] != CDelimiter.STATICDELIMITER[0])
                        {
                            message.Add(buffer[i]);
                            continue;
                        }
                        Relay(Encoding.UTF8.GetString(message.ToArray()), ref announced);
                        message.Clear();
                    }
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                // the client has gone
            }
        }

        private void Relay(string json, ref bool announced)
        {
            string eventType = null;
            string token = null;
            try
            {
                var message = Newtonsoft.Json.Linq.JObject.Parse(json);
                eventType = (string)message["eventType"];
                token = (string)message["token"];
            }
            catch (JsonException)
            {
            }

            if (eventType != null && announced)
                Send(json);
            else
            {
                announced = announced || (token != null && CContext.Database.Queryable<CToken>().Any(t => t.Guid == token));
                CLogger.Info("CGenericEventProvider: a client says {0}", json);
            }
        }
    }
}
