// Stand-in for the SIPSorcery library (namespace SIPSorcery.SIP): the SIP transport layer. It opens its UDP channel
// when it is created (all local addresses, a port the system picks) and sends and receives SIP text over it.
// Responses go to the request that waits for them (matched by Via branch and CSeq method); an ACK or CANCEL for an
// INVITE being answered, and a repeated INVITE, go to that INVITE's transaction; every other request is handed to
// SIPTransportRequestReceived on a pool thread. The trace events see every message in and out.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SIPSorcery.SIP
{
    public class SIPTransport
    {
        private readonly Socket m_socket;
        private readonly int m_port;
        private readonly ConcurrentDictionary<IPAddress, IPAddress> m_localAddresses = new ConcurrentDictionary<IPAddress, IPAddress>();
        private readonly ConcurrentDictionary<string, PendingRequest> m_pending = new ConcurrentDictionary<string, PendingRequest>();
        internal readonly ConcurrentDictionary<string, UASInviteTransaction> m_inviteTransactions = new ConcurrentDictionary<string, UASInviteTransaction>();

        public SIPTransport()
        {
            m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            m_port = ((IPEndPoint)m_socket.LocalEndPoint).Port;
            new Thread(Receive) { IsBackground = true, Name = "SIP transport udp:" + m_port }.Start();
        }

        public event Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task> SIPTransportRequestReceived;

        public event Action<SIPEndPoint, SIPEndPoint, SIPRequest> SIPRequestInTraceEvent;

        public event Action<SIPEndPoint, SIPEndPoint, SIPRequest> SIPRequestOutTraceEvent;

        public event Action<SIPEndPoint, SIPEndPoint, SIPResponse> SIPResponseInTraceEvent;

        public event Action<SIPEndPoint, SIPEndPoint, SIPResponse> SIPResponseOutTraceEvent;

        /// <summary>Sends the response to where its request came from.</summary>
        public Task SendResponseAsync(SIPResponse sipResponse)
        {
            IPEndPoint local = GetLocalEndPoint(sipResponse.RemoteEndPoint.Address);
            FillLocalAddress(sipResponse.Header, local, false);
            SIPResponseOutTraceEvent?.Invoke(new SIPEndPoint(local), new SIPEndPoint(sipResponse.RemoteEndPoint), sipResponse);
            return Send(sipResponse.ToString(), sipResponse.RemoteEndPoint);
        }

        /// <summary>Sends a request (to its RemoteEndPoint, else to its Request-URI's host) without waiting for an answer.</summary>
        internal Task SendRequest(SIPRequest request)
        {
            IPEndPoint remote = request.RemoteEndPoint ?? request.URI.ToEndPoint();
            request.RemoteEndPoint = remote;
            IPEndPoint local = GetLocalEndPoint(remote.Address);
            FillLocalAddress(request.Header, local, true);
            SIPRequestOutTraceEvent?.Invoke(new SIPEndPoint(local), new SIPEndPoint(remote), request);
            return Send(request.ToString(), remote);
        }

        /// <summary>Sends a request and waits for its final response: null when none came within the timeout or the wait
        /// was cancelled. Provisional responses go to onProvisional.</summary>
        internal async Task<SIPResponse> SendRequestAsync(SIPRequest request, TimeSpan timeout, CancellationToken ct, Action<SIPResponse> onProvisional)
        {
            string key = request.Header.Branch + " " + request.Header.CSeqMethod;
            var pending = new PendingRequest(onProvisional);
            m_pending[key] = pending;
            try
            {
                await SendRequest(request).ConfigureAwait(false);
                Task done = await Task.WhenAny(pending.Response.Task, Task.Delay(timeout, ct)).ConfigureAwait(false);
                return done == pending.Response.Task ? pending.Response.Task.Result : null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            finally
            {
                m_pending.TryRemove(key, out _);
            }
        }

        /// <summary>This transport's address as seen from the given remote address, with the transport's port.</summary>
        internal IPEndPoint GetLocalEndPoint(IPAddress remote)
        {
            IPAddress local = m_localAddresses.GetOrAdd(remote, r =>
            {
                try
                {
                    using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        probe.Connect(new IPEndPoint(r, 9));
                        return ((IPEndPoint)probe.LocalEndPoint).Address;
                    }
                }
                catch (SocketException)
                {
                    return IPAddress.Loopback;
                }
            });
            return new IPEndPoint(local, m_port);
        }

        /// <summary>Puts the local address into a request's top Via and into contacts that have none yet (host 0.0.0.0).</summary>
        private static void FillLocalAddress(SIPHeader header, IPEndPoint local, bool isRequest)
        {
            if (isRequest && header.Vias.Count > 0)
            {
                header.Vias[0] = header.Vias[0].Replace(SIPContactHeader.UnknownHost, local.ToString());
            }

            for (int i = 0; i < header.Contact.Count; i++)
            {
                SIPURI uri = header.Contact[i].ContactURI;
                if (uri != null && (uri.Host == SIPContactHeader.UnknownHost || uri.Host == "0.0.0.0"))
                {
                    header.Contact[i] = new SIPContactHeader(new SIPURI(uri.Scheme, uri.User, local.ToString(), uri.Parameters), header.Contact[i].Parameters);
                }
            }
        }

        private Task Send(string text, IPEndPoint remote)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            m_socket.SendTo(bytes, remote);
            return Task.FromResult(0);
        }

        private void Receive()
        {
            var buffer = new byte[65535];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int count;
                try
                {
                    count = m_socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                var remote = (IPEndPoint)from;
                object message;
                try
                {
                    message = SIPMessageParser.Parse(Encoding.UTF8.GetString(buffer, 0, count), remote);
                }
                catch (Exception)
                {
                    message = null;
                }

                var local = new SIPEndPoint(GetLocalEndPoint(remote.Address));
                if (message is SIPResponse response)
                {
                    SIPResponseInTraceEvent?.Invoke(local, new SIPEndPoint(remote), response);
                    if (m_pending.TryGetValue(response.Header.Branch + " " + response.Header.CSeqMethod, out PendingRequest pending))
                    {
                        if (response.IsFinal)
                        {
                            pending.Response.TrySetResult(response);
                        }
                        else if (pending.OnProvisional != null)
                        {
                            Task.Run(() => pending.OnProvisional(response));
                        }
                    }
                }
                else if (message is SIPRequest request)
                {
                    SIPRequestInTraceEvent?.Invoke(local, new SIPEndPoint(remote), request);
                    if (request.Method == SIPMethodsEnum.ACK || request.Method == SIPMethodsEnum.CANCEL || request.Method == SIPMethodsEnum.INVITE)
                    {
                        if (m_inviteTransactions.TryGetValue(request.Header.Branch, out UASInviteTransaction transaction))
                        {
                            Task.Run(() => transaction.OnRequest(request));
                            continue;
                        }
                    }

                    Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task> handler = SIPTransportRequestReceived;
                    if (handler != null)
                    {
                        Task.Run(() => handler(local, new SIPEndPoint(remote), request));
                    }
                }
            }
        }

        private class PendingRequest
        {
            internal PendingRequest(Action<SIPResponse> onProvisional)
            {
                OnProvisional = onProvisional;
            }

            internal TaskCompletionSource<SIPResponse> Response { get; } = new TaskCompletionSource<SIPResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

            internal Action<SIPResponse> OnProvisional { get; }
        }
    }
}
