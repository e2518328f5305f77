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
using TWS_Logger;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>The server's event hub: the services hand it their events (sendGenericEvent), and it sends each one as JSON,
    /// one message ending with the static delimiter, to every client connected to the event service's port (Ports "JSON").</summary>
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
            byte[] message = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(genericEvent)).Concat(CDelimiter.STATICDELIMITER).ToArray();
            lock (m_clients)
            {
                foreach (var client in m_clients.ToArray())
                {
                    try
                    {
                        client.Send(message);
                    }
                    catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                    {
                        // the client has gone
                        client.Close();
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
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // the provider was stopped
            }
        }
    }
}
